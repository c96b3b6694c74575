/*
 * A non-generic IDictionary that also exposes the dictionary it wraps, typed as object.
 */
using System.Collections;
using System.Collections.Generic;




namespace Newtonsoft.Json.Utilities
{
    internal interface IWrappedDictionary : IDictionary
    {
        object UnderlyingDictionary { get; }
    }
}
