/*
 * Converts between characters and small numbers for two alphabets, a 32-symbol license alphabet
 * and a 64-symbol one. It validates license strings that end in a checksum character and unpacks a
 * string of 64-symbol characters into bytes. The checksum methods and ReadFile are built on the
 * per-character conversion methods.
 */
using System;
using System.Windows;
using System.Security.Cryptography.X509Certificates;
using jp.co.obronex.clientApp.foundation.logger;

namespace jp.co.obronex.clientApp.presentation.p12Installer
{
    // 暗号化/復号
    public class MyEncode
    {
        // ライセンス 用の 文字→数値
        //  2,3,4,5,6,7,8,9   (2-9)
        //  A,B,C,D,E,F,G,H   (10-17)
        //  J,K,L,M,N   (18-22)
        //  P,Q,R,S,T,U,V,W,X   (23-31)
        //  Y,Z   (0-1)
        //  I と O は使わない
        public static bool NormalizeLicenseText(ref string str)
        {
            // Removes every occurrence of the first character that is not in the license alphabet
            // and returns true at once. Each call therefore drops only one distinct invalid
            // character, so removing all of them takes repeated calls until false comes back.
            // Lowercase letters, 'I', 'O', '0' and '1' all count as invalid.
            int strLen = str.Length;
            for (int i = 0; i < strLen; ++i)
            {
                if (LicenseCharToNum(str[i]) < 0)
                {
                    str = str.Replace(str[i].ToString(), string.Empty);
                    return true;
                }
            }
            return false;
        }

        public static int LicenseCharToNum(char c)
        {
            int C = c;
            // The bounds are character codes: 50–57 for '2'–'9', 65–72 for 'A'–'H', and so on for
            // the other ranges. For example, 'K' (75) gives 75 - 74 + 18 = 19.
            if (50 <= C && C <= 57)
            {
                return (C - '0');
            }
            if (65 <= C && C <= 72)
            {
                return (C - 'A' + 10);
            }
            if (74 <= C && C <= 78) // I抜き
            {
                return (C - 'J' + 18);
            }
            if (80 <= C && C <= 88) // O抜き
            {
                return (C - 'P' + 23);
            }
            if (89 <= C && C <= 90)
            {
                return (C - 'Y');
            }
            return -1;
        }

        public static char NumToLicenseChar(int num)
        {
            if (2 <= num && num <= 9)
            {
                return Convert.ToChar(num + '0');
            }
            if (10 <= num && num <= 17)
            {
                return Convert.ToChar(num + 'A' - 10);
            }
            if (18 <= num && num <= 22) // I抜き
            {
                return Convert.ToChar(num + 'J' - 18);
            }
            if (23 <= num && num <= 31) // O抜き
            {
                return Convert.ToChar(num + 'P' - 23);
            }
            if (0 <= num && num <= 1)
            {
                return Convert.ToChar(num + 'Y');
            }
            // Numbers outside 0–31 map to a space, which is not in the license alphabet.
            return ' ';
        }

        // BASE64（ アルファベット64文字 ）の変換
        public static int Base64CharToNum(char c)
        {
            int C = c;
            if (65 <= C && C <= 90)
            {
                return (C - 'A');
            }
            if (97 <= C && C <= 122)
            {
                return (C - 'a' + 26);
            }
            if (48 <= C && C <= 57)
            {
                return (C - '0' + 52);
            }
            if (40 == C) // (
            {
                return 62;
            }
            // Every character other than 'A'–'Z', 'a'–'z', '0'–'9' and '(' maps to 63, so no input
            // character is rejected.
            return 63;
        }

        public static char NumToBase64Char(int num)
        {
            if (0 <= num && num <= 25)
            {
                return Convert.ToChar(num + 'A');
            }
            if (26 <= num && num <= 51)
            {
                return Convert.ToChar(num + 'a' - 26);
            }
            if (52 <= num && num <= 61)
            {
                return Convert.ToChar(num + '0' - 52);
            }
            if (62 == num)
            {
                return '(';
            }
            return ')';
        }

        public static char LicenseStringToChksum(string licenseStr, int lastOffset = 0/*チェックサムが乗る分*/)
        {
            // Sums each character's value plus its index over all but the last lastOffset
            // characters, then reduces the sum modulo 32. For "23" this gives (2 + 0) + (3 + 1) =
            // 6, which maps to '6'. An invalid character adds -1 plus its index.
            int strLen = licenseStr.Length - lastOffset;
            int strSum = 0;
            for (int i = 0; i < strLen; ++i)
            {
                strSum += (LicenseCharToNum(licenseStr[i]) + i);
            }
            return NumToLicenseChar(strSum % 32);
        }

        // 一つのライセンスの確認
        public static bool ChkLicenseString(string licenseStr)
        {
            if (licenseStr.Length <= 0) return false;
            // For "236" the checksum over "23" is '6', which matches the last character, so the
            // string passes. A one-character string sums nothing, giving 'Y', so "Y" is the only
            // one-character string that passes.
            char checksum = LicenseStringToChksum(licenseStr, 1 /*チェックサムは評価に含めない*/);
            char lastChar = licenseStr[licenseStr.Length - 1];
            if (checksum == lastChar) return true;
            return false;
        }

        public static byte[] ReadFile(
            int size, // 取り出したいキー数
            string encodeStr, // 暗号データ本体
            string offsetStr // 暗号データ方式を表す文字
        )
        {
            // 暗号データ方式（ offsetStr のこと ）の割当法

            int offsetNum = offsetStr.Length;
            // Each character of offsetStr becomes a shift value, and the shifts are reused
            // cyclically by encoded position. An empty offsetStr makes the modulo below throw
            // DivideByZeroException once encodeStr has any characters.
            int[] offset = new int[offsetNum];
            for (int i = 0; i < offsetNum; ++i)
            {
                offset[i] = Base64CharToNum(offsetStr[i]);
            }

            // 解読してみる

            var retArrByte = new byte[size];

            int retIdx = 0;
            int encodeLen = encodeStr.Length;
            int val = 0;
            int tmpBaseVal = 0;
            int tmpVal = 0;
            for (int i = 0; i < encodeLen; ++i)
            {
                val = Base64CharToNum(encodeStr[i]);
                val -= offset[i % offsetNum];
                // Subtracting the shift and wrapping by 64 keeps val within 0–63.
                if (val < 0)
                {
                    val += 64;
                }
                // Every four 6-bit values fill three bytes. With values 19, 22, 5 and 46 the bytes
                // are 19*4 + 22/16 = 77, then (22%16)*16 + 5/4 = 97, then (5%4)*64 + 46 = 110.
                switch (i % 4)
                {
                    case 0:
                        {
                            tmpBaseVal = val;
                        }
                        break;
                    case 1:
                        {
                            tmpVal = tmpBaseVal * 4 + (val / 16);
                            retArrByte[retIdx++] = (byte)tmpVal;
                            tmpBaseVal = val % 16;
                        }
                        break;
                    case 2:
                        {
                            tmpVal = tmpBaseVal * 16 + (val / 4);
                            retArrByte[retIdx++] = (byte)tmpVal;
                            tmpBaseVal = val % 4;
                        }
                        break;
                    case 3:
                        {
                            tmpVal = tmpBaseVal * 64 + val;
                            retArrByte[retIdx++] = (byte)tmpVal;
                        }
                        break;
                }
                // Decoding stops as soon as size bytes are filled. If encodeStr runs out first,
                // the remaining bytes stay zero.
                if (size <= retIdx)
                {
                    break;
                }
            }

            return retArrByte;
        }
    }
}
