/*
 * Tests MyEncode's static helpers: the 32-character key alphabet and its inverse, the filtering of
 * typed key text, the 64-value record alphabet, the checksum, and ReadFile. ReadFile turns record
 * characters back into bytes by subtracting a cycling password string.
 */
using System.Linq;
using jp.co.obronex.clientApp.presentation.p12Installer;
using Xunit;

namespace Tests
{
    /// <summary>The key alphabet, the record alphabet and the record decoding.</summary>
    public class MyEncodeTests
    {
        [Fact]
        public void TheKeyAlphabetMapsAll32ValuesBothWaysAndNothingElse()
        {
            // Value 0 is 'Y', 1 is 'Z', 2 is '2' and 8 is 'A'; I, O, 0 and 1 are not in the
            // alphabet.
            Assert.Equal("YZ23456789ABCDEFGHJKLMNPQRSTUVWX", new string(Enumerable.Range(0, 32).Select(MyEncode.NumToLicenseChar).ToArray()));
            for (int n = 0; n < 32; n++)
            {
                Assert.Equal(n, MyEncode.LicenseCharToNum(MyEncode.NumToLicenseChar(n)));
            }
            // Values outside 0 to 31 give a space.
            Assert.Equal(' ', MyEncode.NumToLicenseChar(-1));
            Assert.Equal(' ', MyEncode.NumToLicenseChar(32));
            // Lower-case letters are refused as well.
            foreach (char c in "IO01a-[@")
            {
                Assert.Equal(-1, MyEncode.LicenseCharToNum(c));
            }
        }

        [Fact]
        public void NormalizeDropsOneKindOfOutsideCharacterPerPass()
        {
            // First pass removes every '1' and returns true, the second removes the '0', and the
            // third finds nothing and returns false, so a caller repeats until false.
            string s = "A1B1C0";
            Assert.True(MyEncode.NormalizeLicenseText(ref s));
            Assert.Equal("ABC0", s);
            Assert.True(MyEncode.NormalizeLicenseText(ref s));
            Assert.Equal("ABC", s);
            Assert.False(MyEncode.NormalizeLicenseText(ref s));
        }

        [Fact]
        public void TheRecordAlphabetMapsAll64ValuesAndAnyOtherCharacterTo63()
        {
            for (int n = 0; n < 64; n++)
            {
                Assert.Equal(n, MyEncode.Base64CharToNum(MyEncode.NumToBase64Char(n)));
            }
            // Any character outside the alphabet, such as '+', reads as 63, the same as ')'.
            Assert.Equal(62, MyEncode.Base64CharToNum('('));
            Assert.Equal(63, MyEncode.Base64CharToNum(')'));
            Assert.Equal(63, MyEncode.Base64CharToNum('+'));
            Assert.Equal(')', MyEncode.NumToBase64Char(64));
        }

        [Fact]
        public void TheChecksumSumsValuesAndPositionsAndTheCheckRefusesAWrongLastCharacter()
        {
            // '2' and '3' are the values 2 and 3 and '6' is 6, so "237", ending in 7, is refused;
            // so is the empty string.
            Assert.Equal('6', MyEncode.LicenseStringToChksum("23"));
            Assert.False(MyEncode.ChkLicenseString(""));
            Assert.False(MyEncode.ChkLicenseString("237"));
        }

        [Fact]
        public void ReadFileCyclesTheOffsetsWrapsBelowZeroAndStopsAtSize()
        {
            // "BCDE" is 1,2,3,4; less the offsets "AB" (0,1,0,1) it is 1,1,3,3: bytes 4, 16, 195.
            Assert.Equal(new byte[] { 4, 16, 195 }, MyEncode.ReadFile(3, "BCDE", "AB"));
            // 0 - 1 wraps to 63: every bit set.
            Assert.Equal(new byte[] { 255, 255, 255 }, MyEncode.ReadFile(3, "AAAA", "B"));
            // A size of 1 keeps only the first decoded byte, and a size of 4 pads the three
            // decoded bytes with 0.
            Assert.Equal(new byte[] { 4 }, MyEncode.ReadFile(1, "BCDE", "AB"));
            Assert.Equal(new byte[] { 4, 16, 195, 0 }, MyEncode.ReadFile(4, "BCDE", "AB"));
        }
    }
}
