/*
 * Public enum with Ignore as 0 and Load as 1.
 */
using Newtonsoft.Json.Utilities;




namespace Newtonsoft.Json.Linq
{
    public enum LineInfoHandling
    {
        Ignore = 0,
        
        Load = 1
    }
}
