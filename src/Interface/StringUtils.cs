using System;
using System.Text;

namespace VELSATO.Interface
{
    /// <summary>
    /// Conversions between command strings and the bytes on the line: one byte per character
    /// (Latin-1), so characters such as '§' or 'ö' go out as a single byte.
    /// </summary>
    public static class StringUtils
    {
        #region String to bytes
        /// <summary>
        /// Writes one byte per character into Data, which is enlarged when it is too short.
        /// </summary>
        public static void StringToByteArray(string strData, ref byte[] Data)
        {
            if (Data == null || Data.Length < strData.Length)
                Data = new byte[strData.Length];
            for (int i = 0; i < strData.Length; i++)
                Data[i] = (byte)strData[i];
        }
        #endregion

        #region Bytes to string
        /// <summary>
        /// Count bytes as characters. With bReadable, bytes below 0x20 or above 0x7E are shown as
        /// &lt;XX&gt;; without it, every byte stays the character of its code.
        /// </summary>
        public static string ConvertDataToString(byte[] Data, int Count, bool bReadable)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < Count && i < Data.Length; i++)
            {
                if (bReadable && (Data[i] < 0x20 || Data[i] > 0x7E))
                    sb.Append("<" + Data[i].ToString("X2") + ">");
                else
                    sb.Append((char)Data[i]);
            }
            return sb.ToString();
        }

        public static string ConvertDataToString(byte Data)
        {
            return ((char)Data).ToString();
        }

        /// <summary>
        /// Count bytes as hex pairs separated by blanks, e.g. "1B 41".
        /// </summary>
        public static string ConvertDataToHexString(byte[] Data, int Count)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < Count && i < Data.Length; i++)
            {
                if (i > 0)
                    sb.Append(' ');
                sb.Append(Data[i].ToString("X2"));
            }
            return sb.ToString();
        }

        public static string ConvertDataToHexString(byte Data)
        {
            return Data.ToString("X2");
        }

        /// <summary>
        /// All bytes of Data as characters, unchanged.
        /// </summary>
        public static string ByteArrayToString(byte[] Data)
        {
            return ConvertDataToString(Data, Data.Length, false);
        }
        #endregion

        #region Lists
        /// <summary>
        /// Commas inside double-quoted parts become U+001B, so the string can be split
        /// at the remaining commas, e.g. a,"b,c" gives a,"b\x1Bc".
        /// </summary>
        public static string ReplaceKommaInQuotedString(string strData)
        {
            StringBuilder sb = new StringBuilder(strData);
            bool bInQuotes = false;
            for (int i = 0; i < sb.Length; i++)
            {
                if (sb[i] == '"')
                    bInQuotes = !bInQuotes;
                else if (sb[i] == ',' && bInQuotes)
                    sb[i] = (char)0x1B;
            }
            return sb.ToString();
        }
        #endregion
    }
}
