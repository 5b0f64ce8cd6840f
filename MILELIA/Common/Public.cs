/*
 * Static helpers for digit and CJK checks, percent and JavaScript-style escaping, Base64, MD5 hex
 * digests, random integers and epoch timestamps. The methods share no state, so they can be called
 * in any order. GetTime writes milliseconds since 1970-01-01 with no offset, while
 * GetTimeByTimestamp reads them back from a base shifted forward eight hours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace MILELIA.Common
{
    public class Public
    {
        public static bool IsInt(string str)
        {
            if (str == null)
                return false;

            // With ECMAScript matching, \d is only ASCII 0-9, so full-width digits fail. Signs,
            // spaces and the empty string fail too, while digit runs of any length pass.
            string pattern = @"^\d+$";
            return System.Text.RegularExpressions.Regex.IsMatch(str, pattern, RegexOptions.ECMAScript);
        }

        public static bool IsChinese(string strInputString, int intIndexNumber)
        {
            Int32 unicodeIndex = 0;
            // The range is the block from U+4E00 to U+9FFF, both ends included.
            int startIndex = Convert.ToInt32("4e00", 16);
            int endIndex = Convert.ToInt32("9fff", 16);
            if (strInputString != "")
            {
                // An index past the end throws. A surrogate pair gives a code point above 0x9FFF,
                // so it returns false.
                unicodeIndex = char.ConvertToUtf32(strInputString, intIndexNumber);
                if (unicodeIndex >= startIndex && unicodeIndex <= endIndex)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// 编码为url
        /// </summary>
        /// <param name="str">字符串</param>
        public static string UrlEncodeAll(string str)
        {

            StringBuilder sb = new StringBuilder();
            foreach (byte c in Encoding.UTF8.GetBytes(str))
            {
                // Every UTF-8 byte is encoded, letters included, as two lowercase hex digits. For
                // example 'A' becomes "%41", a newline becomes "%0a" and U+4E2D becomes "%e4%b8%ad".
                sb.Append("%" + c.ToString("x2"));
            }
            return sb.ToString();
        }
        /// <summary>
        /// 取指定范围内的数
        /// </summary>
        /// <param name="min">最小值</param>
        /// <param name="max">最大值</param>
        public static int GetRndNumber(int min, int max)
        {
            // Seeding each new Random from a fresh Guid hash keeps calls made close together from
            // sharing a seed. The upper bound is exclusive: GetRndNumber(1, 10) yields 1 through
            // 9.
            Random rnd = new Random(Guid.NewGuid().GetHashCode());
            return rnd.Next(min, max);
        }
        /// <summary>
        /// 时间戳转时间
        /// </summary>
        /// <param name="milliseconds">毫秒级</param>
        public static DateTime GetTimeByTimestamp(double milliseconds)
        {
            // The eight-hour shift makes a timestamp of 0 give 1970-01-01 08:00.
            DateTime time = new DateTime(1970, 1, 1).AddHours(8);
            return time.AddMilliseconds(milliseconds);
        }
        /// <summary>
        /// 获取当前时间戳
        /// </summary>
        public static string GetTime()
        {
            return GetTime(DateTime.Now);
        }
        /// <summary>
        /// 获取时间戳
        /// </summary>
        /// <param name="dt">时间</param>
        public static string GetTime(DateTime dt)
        {
            DateTime dt1970 = new DateTime(1970, 1, 1);
            // The "f0" format rounds to whole milliseconds. TrimStart drops the minus sign, so
            // dates before 1970 give the size of the gap without its sign.
            return (dt - dt1970).TotalMilliseconds.ToString("f0").TrimStart('-');
        }
        /// <summary>
        /// 获取当前时间戳秒
        /// </summary>
        public static string GetTimeSec()
        {
            DateTime dt1970 = new DateTime(1970, 1, 1);
            return (DateTime.Now - dt1970).TotalSeconds.ToString("f0").TrimStart('-');
        }
        /// <summary>
        /// 获取时间戳秒
        /// </summary>
        /// <param name="dt">时间</param>
        public static string GetTimeSec(DateTime dt)
        {
            DateTime dt1970 = new DateTime(1970, 1, 1);
            return (dt - dt1970).TotalSeconds.ToString("f0").TrimStart('-');
        }
        /// <summary>  
        /// 编码为Base64  
        /// </summary>  
        public static string EncodeBase64(string source)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(source);
            return Convert.ToBase64String(bytes);
        }


        /// <summary>  
        /// 解码Base64为UTF8字符串  
        /// </summary>  
        public static string DecodeBase64(string code)
        {
            
            string decode = "";
            // Invalid Base64 throws here, before the try, so the fallback below covers only a
            // failure to decode the bytes.
            byte[] bytes = Convert.FromBase64String(code);
            try
            {
                decode = Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                decode = code;
            }
            return decode;
        }



        public static string MD5(string str)
        {
            Byte[] clearBytes = new UTF8Encoding().GetBytes(str);
            System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] hashedBytes = md5.ComputeHash(clearBytes);
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < hashedBytes.Length; i++)
            {
                // Produces 32 lowercase hex digits.
                builder.Append(hashedBytes[i].ToString("x2"));
            }
            return builder.ToString();
        } 

        /// <summary>
        /// 对文件流生成相应的MD5串
        /// </summary>
        /// <param name="pathName">文件路径</param>
        public static string GetFileMd5(string pathName)
        {
            // FileShare.ReadWrite lets other handles keep the file open for reading or writing
            // while it is hashed.
            FileStream fileStream = new FileStream(pathName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            string md5 = GetMd5ByStream(fileStream);
            fileStream.Close();
            return md5;
        }
        /// <summary>
        /// 根据数据流得到Md5字符串
        /// </summary>
        /// <param name="stream">数据流</param>
        public static string GetMd5ByStream(Stream stream)
        {
            MD5CryptoServiceProvider md5CryptoServiceProvider = new MD5CryptoServiceProvider();
            // Hashes from the stream's current position to its end.
            byte[] md5Bytes = md5CryptoServiceProvider.ComputeHash(stream);
            string md5 = BitConverter.ToString(md5Bytes);
            // Produces 32 uppercase hex digits, which differs in case from MD5().
            return md5.Replace("-", "");
        }



        #region Unicode编码处理



        /// <summary>
        /// Javascript 的 escape 函数，为了和 js 走，非标准编码
        /// </summary>
        public static string Escape(string s)
        {
            StringBuilder sb = new StringBuilder();
            // Encoding.Unicode gives little-endian UTF-16, so ba[i] is the low byte and ba[i + 1]
            // the high byte of each code unit.
            Byte[] ba = Encoding.Unicode.GetBytes(s);
            for (int i = 0; i < ba.Length; i += 2)
            {
                if (ba[i + 1] == 0)
                {
                    // Kept as they are: digits, '@', A-Z, a-z, and * + - . / _. Other code units
                    // below 256 become %XX, so a space becomes %20 and 'é' becomes %E9.
                    if (ba[i] >= 48 && ba[i] <= 57 ||
                        ba[i] >= 64 && ba[i] <= 90 ||
                        ba[i] >= 97 && ba[i] <= 122 ||
                        ba[i] == 42 || ba[i] == 43 || ba[i] == 45 || ba[i] == 46 || ba[i] == 47 || ba[i] == 95)
                    {
                        sb.Append(Encoding.Unicode.GetString(ba, i, 2));
                    }
                    else
                    {
                        sb.Append("%");
                        sb.Append(ba[i].ToString("X2"));
                    }
                }
                else
                {
                    // The high byte is written first: U+4E2D becomes %u4E2D, and a surrogate pair
                    // becomes two %u groups.
                    sb.Append("%u");
                    sb.Append(ba[i + 1].ToString("X2"));
                    sb.Append(ba[i].ToString("X2"));
                }
            }
            return sb.ToString();
        }




        /// <summary>
        /// Javascript 的 unescape 函数，为了和 js 走，非标准解码
        /// </summary>
        public static string Unescape(string s)
        {
            // Input must consist only of %uXXXX groups. The leading "%u" is cut here so that
            // splitting leaves one piece per group, so "%u4E2D%u6587" gives "4E2D" and "6587".
            string tmp = s.Remove(0, 2);
            string[] strArray = tmp.Split(new string[] { "%u" }, StringSplitOptions.None);

            var buffer = new byte[strArray.Length * 2];
            for (int i = 0, j = 0; i < strArray.Length; i++, j += 2)
            {
                // The first two hex digits form the high byte, stored at the odd index to match
                // little-endian UTF-16. Anything after the fourth digit in a piece is ignored.
                buffer[j + 1] = Convert.ToByte(strArray[i].Substring(0, 2), 16);
                buffer[j] = Convert.ToByte(strArray[i].Substring(2, 2), 16);
            }
            return Encoding.Unicode.GetString(buffer);
        }
        #endregion










    }


}
