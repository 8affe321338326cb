/*
 * Checks that ProductInfo parses and reproduces its semicolon-separated text form, and that
 * Embedded.StringTable.GetString reads one-, two- and four-byte length prefixes. The string table
 * test writes prefixes and UTF-16 text into the last 64 bytes of the static resource array, reads
 * them back by reflection, and zeroes that area again in finally.
 */
using System;
using System.Text;
using Xunit;

namespace DatabaseSynchronizer.Tests
{
    public class FormatTests
    {
        [Fact]
        public void ProductInfoReadsAndWritesItsTextForm()
        {
            // Fields in order are Product_, EngName, Level, FaName, Checksum, Key and UseDongle,
            // and ToString must rebuild the same text.
            ProductInfo product = new ProductInfo("13;Gold;3;طلا;c1a5;key-13;True");
            Assert.Equal(13, product.Product_);
            Assert.Equal("Gold", product.EngName);
            Assert.Equal(3, product.Level);
            Assert.Equal("طلا", product.FaName);
            Assert.Equal("c1a5", product.Checksum);
            Assert.Equal("key-13", product.Key);
            Assert.True(product.UseDongle);
            Assert.Equal("13;Gold;3;طلا;c1a5;key-13;True", product.ToString());
            // A non-numeric first field cannot become Product_ and throws FormatException.
            Assert.Throws<FormatException>(() => new ProductInfo("x;Gold;3;طلا;c1a5;key-13;True"));
        }

        [Fact]
        public void StringTableReadsOneTwoAndFourByteLengthPrefixes()
        {
            Type table = typeof(Lib).Assembly.GetType("Embedded.StringTable");
            byte[] bytes = (byte[])table.GetField("ResourceBytes", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
            Func<int, string> read = offset => (string)TestSupport.Call(table, "GetString", offset);
            // "ok" in UTF-16 is 4 bytes, so each prefix below encodes a length of 4.
            byte[] text = Encoding.Unicode.GetBytes("ok");
            int start = bytes.Length - 64;
            byte[][] prefixes = { new byte[] { 4 }, new byte[] { 0x80, 4 }, new byte[] { 0xC0, 0, 0, 4 } };
            try
            {
                // The zeroed tail reads as an empty string, which is why this offset is usable.
                Assert.Equal("", read(start));
                foreach (byte[] prefix in prefixes)
                {
                    prefix.CopyTo(bytes, start);
                    text.CopyTo(bytes, start + prefix.Length);
                    Assert.Equal("ok", read(start));
                    // Clears the prefix and text so the next, longer prefix starts from zeros.
                    Array.Clear(bytes, start, 16);
                }
            }
            finally
            {
                // The array is static and shared within the process, so its tail is zeroed again
                // even when an assertion fails.
                Array.Clear(bytes, start, 64);
            }
        }
    }
}
