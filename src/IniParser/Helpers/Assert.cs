/*
 * Reports whether a string has no space character; tabs pass.
 */
using System;

namespace IniParser.Helpers
{
    static class Assert
    {
        internal static bool StringHasNoBlankSpaces(string s)
        {
            return ! s.Contains(" ");
        }
    }
}
