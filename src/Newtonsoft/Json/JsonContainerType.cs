/*
 * Internal enum of container kinds: none, object, array and constructor.
 */
using Newtonsoft.Json.Utilities;
using System;


namespace Newtonsoft.Json
{
    internal enum JsonContainerType
    {
        None,

        Object,

        Array,

        Constructor
    }
}
