namespace Newtonsoft.Json
{
    
    public interface IJsonLineInfo
    {
        /// <summary>
        /// Callers check this first, since the position properties mean nothing when it returns
        /// false.
        /// </summary>
        bool HasLineInfo();

        /// 
        /// Gets the current line number.
        /// 
        /// The value of the current line number or 0 if no line information is available.
        int LineNumber { get; }

        /// 
        /// Gets the current line position.
        /// 
        /// The value of the current line position or 0 if no line information is available.
        int LinePosition { get; }
    }
}
