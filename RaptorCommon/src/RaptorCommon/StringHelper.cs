/*
 * Turns escaped byte sequences in a string into characters by decoding each escaped byte with code
 * page 932.
 */
using System;
using System.Linq;
using System.Text;

namespace RaptorCommon
{
    public class StringHelper
    {
        /// <summary>
        /// A null string throws. The output keeps every character that is not part of a complete
        /// escape.
        /// </summary>
        public static string ReplaceHexWithUnicode(string str)
        {
            StringBuilder sb = new StringBuilder();
            for ( int i = 0; i < str.Length; i++ )
            {
                // An escape needs a backslash plus three more characters. A backslash among the
                // last three characters is copied as is.
                if ( i + 3 < str.Length && str[i] == '\\' )
                {
                    try
                    {
                        // The character right after the backslash is skipped, and the next two are
                        // read as hex. For example, "\x41" gives the byte 0x41, which decodes to
                        // "A".
                        var hex = str[i + 2].ToString().ToUpper() + str[i + 3].ToString().ToUpper();
                        int NumberChars = hex.Length;
                        byte[] bytes = new byte[NumberChars / 2];
                        for (int j = 0; j < NumberChars; j += 2)
                            bytes[j / 2] = Convert.ToByte(hex.Substring(j, 2), 16);
                        var ToUni = Encoding.GetEncoding(932).GetChars(bytes);
                        sb.Append(ToUni[0].ToString());
                        // Together with the loop's own increment, this moves past all four
                        // characters of the escape.
                        i = i + 3;
                    }
                    catch ( Exception ex )
                    {
                        // Bad hex digits are reported with the whole input string and the inner
                        // exception.
                        throw new Exception("Error converting X-Mode escaped hex values to unicode: " + str, ex);
                    }
                }
                else
                {
                    sb.Append(str[i].ToString());
                }
            }
            return sb.ToString();
        }
       
    }
}
