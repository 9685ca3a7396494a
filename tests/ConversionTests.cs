using Sony.PelraVia.DWX.Updater;
using Xunit;

namespace Tests
{
    /// <summary>The array conversions: CSub.convert (the package key is made with it) and the
    /// transposing ArrayExtension methods.</summary>
    public class ConversionTests
    {
        [Theory]
        [InlineData("0123456789", 4)]   // a remainder of 2
        [InlineData("012", 4)]          // shorter than the split count
        [InlineData("012345678", 5)]    // a remainder of 4
        public void ConvertKeepsEveryByteWhateverTheLength(string data, int separate)
        {
            byte[,] result = CSub.convert(data, separate);
            for (int j = 0; j < data.Length; j++) Assert.Equal((byte)data[j], result[j % separate, j / separate]);
        }

        [Fact]
        public void TransposedConversionsTakeArraysThatAreNotSquare()
        {
            int[,] array = { { 1, 2, 3 }, { 4, 5, 6 } };
            Assert.Equal(new[] { 1, 4, 2, 5, 3, 6 }, array.ToOneDimensionalInv());
            Assert.Equal(array, new[] { 1, 4, 2, 5, 3, 6 }.ToTwoDimensionalInv(3, 2));
        }
    }
}
