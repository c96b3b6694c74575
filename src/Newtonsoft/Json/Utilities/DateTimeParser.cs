/*
 * Two internal enums with explicit values: a parse result code and a four-way time zone kind.
 */
namespace Newtonsoft.Json.Utilities
{
    internal enum ParseResult
    {
        None = 0,
        Success = 1,
        Overflow = 2,
        Invalid = 3
    }

    internal enum ParserTimeZone
    {
        Unspecified = 0,
        Utc = 1,
        LocalWestOfUtc = 2,
        LocalEastOfUtc = 3
    }
}
