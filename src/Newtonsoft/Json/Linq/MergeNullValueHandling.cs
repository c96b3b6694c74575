using System;
using System.Dynamic;
using System.Globalization;
using System.Linq.Expressions;
using Newtonsoft.Json.Utilities;
using CultureInfo = System.Globalization.CultureInfo;
using IComparable = System.IComparable;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Converters;




namespace Newtonsoft.Json.Linq
{
    /// 
    /// Specifies how null value properties are merged.
    /// 
    [Flags]
    public enum MergeNullValueHandling
    {
        /// 
        /// The content's null value properties will be ignored during the merge.
        /// 
        Ignore = 0,

        /// 
        /// The content's null value properties will be merged.
        /// 
        Merge = 1
    }
}
