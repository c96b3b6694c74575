/*
 * Single-method interface that maps a Type to its JsonContract.
 */
using System;

namespace Newtonsoft.Json.Serialization
{
    
    public interface IContractResolver
    {
        JsonContract ResolveContract(Type type);
    }
}
