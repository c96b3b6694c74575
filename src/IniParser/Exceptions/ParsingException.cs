using System;

namespace IniParser.Exceptions
{
    /// <summary>
    /// This exceptions occurs when there is an syntax error while parsing
    /// </summary>
    public class ParsingException : Exception
    {
        /// <summary>
        /// Creates a new Parsing exception with specific message
        /// </summary>
        /// <param name="msg">Message for the exception</param>
        public ParsingException(string msg) :base("Parsing Error: " + msg )
        {

        }

        /// <summary>
        /// Creates a new Parsing exception with specific message
        /// </summary>
        /// <param name="msg">Message for the exception</param>
        /// <param name="innerException"> Inner exception</param>
        public ParsingException(string msg, Exception innerException) : base("Parsing Error: " + msg, innerException)
        {

        }
    }
}
