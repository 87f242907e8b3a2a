/*
 * Extension wrappers around string.Format, so that "{0}-{1}".DoFormat(1, 2) returns "1-2";
 * FormatEx just forwards to DoFormat.
 */
using System;

namespace DaldeLia.Core
{
    public static class StringUtil
    {
        public static string DoFormat(this string str, params object[] args)
        {
            return string.Format(str, args);
        }

        [Obsolete("Use DoFormat -- more descriptive and implies an action")]
        public static string FormatEx(this string str, params object[] args)
        {
            return DoFormat(str, args);
        }
    }
}
