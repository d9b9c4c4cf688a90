/*
 * AsGuid returns null instead of throwing on text that is not a GUID. ConvertToString joins with
 * commas by default and turns a null sequence into an empty string.
 */
using System;
using System.Collections.Generic;

namespace VALNEVIK.Huxley.Utilities
{
    public static class StringExtensions
    {
        public static Guid? AsGuid(this string value)
        {
            Guid guid;
            return Guid.TryParse(value, out guid) ? guid : (Guid?)null;
        }

        public static string ConvertToString(this IEnumerable<string> values, string separator = ",")
        {
            return values == null ? string.Empty : string.Join(separator, values);
        }
    }
}
