/*
 * Converts between flat and two-dimensional arrays, in row order or, in the Inv variants, column
 * order, and adds null-or-empty and per-element helpers for arrays. Dimension 0 is always taken as
 * the height and dimension 1 as the width. The flat-to-2D methods allocate [height, width] and
 * copy only as many elements as both sides hold, leaving the remaining cells at their default.
 */
using System;

namespace Sony.PelraVia.DWX.Updater
{
    /// <summary>
    /// 配列変換メソッドおよび拡張メソッドを提供するクラス
    /// </summary>
    internal static class ArrayUtility
    {
        public static T[] ToOneDimensional<T>(T[,] src)
        {
            int height = src.GetLength(0); // (行)高さ
            int width = src.GetLength(1); // (列)幅

            // 変換後の配列
            T[] result = new T[height * width];

            // 2次元配列から1次元ベクタへの変換(単純なコピー)
            int count = 0;
            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    result[count] = src[i, j];
                    count++;
                }
            }

            return result;
        }

        /// <summary>
        /// 特殊規則用の2次元配列から1次元配列への変換メソッドです。
        /// </summary>
        public static T[] ToOneDimensionalInv<T>(T[,] src)
        {
            int height = src.GetLength(0); // (行)高さ
            int width = src.GetLength(1); // (列)幅

            // 変換後の配列
            T[] result = new T[height * width];

            // 2次元配列から1次元ベクタへの変換(単純なコピー)
            int count = 0;
            // The outer loop walks columns and the inner loop walks rows, so src[j, i] is read top
            // to bottom within each column before moving right.
            for (int i = 0; i < width; i++)
            {
                for (int j = 0; j < height; j++)
                {
                    result[count] = src[j, i];
                    count++;
                }
            }

            return result;
        }

        public static T[,] ToTwoDimensional<T>(T[] src, int width, int height)
        {
            T[,] result = new T[height, width];

            int totalLength = width * height;
            // Caps the copy at the shorter of source and target: with width 3, height 2 and a
            // 4-element source, only 4 cells are filled and the last two keep default(T).
            totalLength = (src.Length < totalLength) ? src.Length : totalLength;

            // 1次元ベクタから2次元配列へのコピー変換(単純なコピー)
            int canceler = 0;
            for (int yy = 0; yy < height; yy++)
            {
                for (int xx = 0; xx < width; xx++)
                {
                    // Returning here ends both loops as soon as the source runs out.
                    if (canceler >= totalLength)
                    {
                        return result;
                    }
                    result[yy, xx] = src[canceler];
                    canceler++;
                }
            }

            return result;
        }

        public static T[,] ToTwoDimensionalInv<T>(T[] src, int width, int height)
        {
            T[,] result = new T[height, width];

            int totalLength = width * height;
            totalLength = (src.Length < totalLength) ? src.Length : totalLength;

            // 1次元ベクタから2次元配列へのコピー変換(単純なコピー)
            int canceler = 0;
            // Fills column by column: for width 2, height 2 and a,b,c,d the result is
            // [[a,c],[b,d]].
            for (int xx = 0; xx < width; xx++)
            {
                for (int yy = 0; yy < height; yy++)
                {
                    if (canceler >= totalLength)
                    {
                        return result;
                    }
                    result[yy, xx] = src[canceler];
                    canceler++;
                }
            }

            return result;
        }

        /// <summary>
        /// True for a null array as well as for one with no elements; null is tested first so
        /// Length is never read on null.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this T[] array)
        {
            return (array == null || array.Length == 0);
        }

        /// <summary>
        /// 指定された Action デリゲートを、配列の各要素に対して実行します。
        /// </summary>
        /// <param name="action"></param>
        public static void ForEach<T>(this T[] array, Action<T> action)
        {
            Array.ForEach(array, action);
        }
    }
}
