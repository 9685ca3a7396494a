/*
 * Exposes the array reshaping routines as extension methods on one- and two-dimensional arrays.
 * Each one forwards to the matching ArrayUtility method unchanged, and the square overloads pass
 * the same size as both width and height.
 */
namespace Sony.PelraVia.DWX.Updater
{
    /// <summary>
    /// 配列拡張クラス
    /// </summary>
    public static class ArrayExtension
    {
        /// <summary>
        /// 二次元配列⇒一次元配列に変換します。
        /// </summary>
        public static T[] ToOneDimensional<T>(this T[,] array)
        {
            // Reads row by row, so a 2x3 array [[a,b,c],[d,e,f]] becomes a,b,c,d,e,f.
            return ArrayUtility.ToOneDimensional(array);
        }
        /// <summary>
        /// 二次元配列⇒一次元配列に変換します。
        /// ここでは、横の要素数 = 縦の要素数⇒を想定しない流し込み（転置して流し込みたい時に）
        /// </summary>
        public static T[] ToOneDimensionalInv<T>(this T[,] array)
        {
            // Reads column by column instead, so the same 2x3 array becomes a,d,b,e,c,f.
            return ArrayUtility.ToOneDimensionalInv(array);
        }
        /// <summary>
        /// 一次元配列⇒二次元配列に変換します。
        /// </summary>
        public static T[,] ToTwoDimensional<T>(this T[] array, int width, int height)
        {
            return ArrayUtility.ToTwoDimensional<T>(array, width, height);
        }
        /// <summary>
        /// 一次元配列⇒二次元配列に変換します。
        /// ここでは、横の要素数 = 縦の要素数⇒を想定しない流し込み（転置して流し込みたい時に）
        /// </summary>
        public static T[,] ToTwoDimensionalInv<T>(this T[] array, int width, int height)
        {
            return ArrayUtility.ToTwoDimensionalInv<T>(array, width, height);
        }
        /// <summary>
        /// 一次元配列⇒正方配列に変換する
        /// </summary>
        public static T[,] ToTwoDimensional<T>(this T[] array, int size)
        {
            // A size of 3 yields a 3x3 array filled from the first nine elements.
            return ArrayUtility.ToTwoDimensional<T>(array, size, size);
        }
        /// <summary>
        /// 一次元配列⇒正方配列に変換する
        /// </summary>
        public static T[,] ToTwoDimensionalInv<T>(this T[] array, int size)
        {
            return ArrayUtility.ToTwoDimensionalInv<T>(array, size, size);
        }
    }
}
