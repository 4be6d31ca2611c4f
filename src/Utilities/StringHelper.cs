using System;
using System.Text.RegularExpressions;
using System.Web;

namespace Migration.Core.Utilities
{
    public static class StringHelper
    {
        /// <summary>
        /// Get a string between two string.
        /// </summary>
        public static string[] GetStringInBetween(string strBegin, string strEnd, string strSource, bool includeBegin, bool includeEnd)
        {
            string[] result = { string.Empty, string.Empty };
            int iIndexOfBegin = strSource.IndexOf(strBegin);
            if (iIndexOfBegin != -1)
            {

                if (includeBegin)
                {
                    // Moves the start back by the begin length so the Substring below keeps the
                    // begin marker. If the match is at an index shorter than the marker, the start
                    // goes negative and Substring throws.
                    iIndexOfBegin -= strBegin.Length;
                }

                strSource = strSource.Substring(iIndexOfBegin
                    + strBegin.Length);
                int iEnd = strSource.IndexOf(strEnd);
                int iRest = iEnd + strEnd.Length;
                if (iEnd != -1)
                {
                    if (includeEnd)
                    {
                        iEnd += strEnd.Length;
                    }

                    result[0] = strSource.Substring(0, iEnd);
                    // Handles the else case for the rest of the string. 
                    if (iRest < strSource.Length)
                        result[1] = strSource.Substring(iRest);
                }
            }
            else
                // stores the rest of the string if there is no match. 
                result[1] = strSource;
            return result;
        }

        /// <summary>
        /// Remove string between two string.
        /// </summary>
        public static string RemoveStringInBetween(string strBegin, string strEnd, string strSource, bool removeBegin, bool removeEnd)
        {
            // Passes removeBegin and removeEnd through as the include flags, so the markers are
            // removed only when those flags are set. Only the found text at the first begin marker
            // is removed.
            string[] strings = GetStringInBetween(strBegin, strEnd, strSource, removeBegin, removeEnd);
            if (strings[0] != string.Empty)
                return strSource.Remove(strSource.IndexOf(strBegin) + (removeBegin ? 0 : strBegin.Length), strings[0].Length);
            return strSource;
        }

        /// <summary>
        /// Remove whitespaces
        /// </summary>
        public static string RemoveWhitespaces(this string source)
        {
            var str = source.Trim();
            // Removes only space characters; tabs and line breaks inside the string stay.
            return str.Replace(" ", string.Empty);
        }

        /// <summary>
        /// Remove extra whitespaces
        /// </summary>
        public static string RemoveWhitespacesExtra(this string source)
        {
            var str = source.Trim();
            // Collapses any run of whitespace, including line breaks, into one space.
            return Regex.Replace(str, @"\s+", " ");
        }

        /// <summary>
        /// Remove the source string's line breaks.
        /// </summary>
        public static string RemoveBreaks(this string source)
        {
            // Line breaks are removed, not replaced with a space, so the words on either side of a
            // break run together in the log.
            return source.Replace("\r", string.Empty).Replace("\n", string.Empty);
        }

        /// <summary>
        /// Remove all HTML tags.
        /// </summary>
        public static string StripHtml(string source)
        {
            // The lazy match ends each tag at the first '>', so a '>' inside an attribute value
            // ends the tag early.
            return Regex.Replace(source, "<(.|\\n)*?>", string.Empty);
        }
    }
}
