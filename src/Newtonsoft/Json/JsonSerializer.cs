/*
 * Declares the public option enums of the JSON library, two internal XML node interfaces, and
 * delegate and interface types for building objects, reading and writing values, handling
 * extension data and serialization callbacks. Several enums are [Flags], where a combined member
 * equals the OR of its parts, so they can be combined. Other enums have no explicit values and
 * number from zero in declaration order.
 */
using System;
using System.Collections.Generic;


using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Utilities;
using CultureInfo = System.Globalization.CultureInfo;
using DateTimeZoneHandling = Newtonsoft.Json.DateTimeZoneHandling;
using FormatterConverter = System.Runtime.Serialization.FormatterConverter;
using ISerializable = System.Runtime.Serialization.ISerializable;
using XmlNode = System.Xml.XmlNode;
using StreamingContext = System.Runtime.Serialization.StreamingContext;


namespace Newtonsoft.Json
{
    public enum MetadataPropertyHandling
    {
        Default,
        ReadAhead,
        Ignore
    }

    
    /// <summary>
    /// With no explicit values, None is 0 and so is the default of this enum.
    /// </summary>
    public enum DateParseHandling
    {
        
        None,
        
        DateTime,
        
        DateTimeOffset
    }

    
    /// <summary>
    /// All is 3, the bitwise OR of Objects (1) and Arrays (2).
    /// </summary>
    [Flags]
    public enum PreserveReferencesHandling
    {
        
        None = 0,
        
        Objects = 1,
        
        Arrays = 2,
        
        All = 3
    }

    
    public enum StringEscapeHandling
    {
        
        Default,
        
        EscapeNonAscii,
        
        EscapeHtml
    }

    
    /// <summary>
    /// Double is 0, so default(FloatParseHandling) is Double.
    /// </summary>
    public enum FloatParseHandling
    {
        
        Double,
        
        Decimal
    }

    
    public enum FloatFormatHandling
    {
        
        String,
        
        Symbol,
        
        DefaultValue
    }

    
    public enum DateFormatHandling
    {
        
        IsoDateFormat,
        
        MicrosoftDateFormat
    }

    
    public enum Required
    {
        
        Default,
        
        AllowNull,
        
        Always,
        
        DisallowNull
    }

    
    /// <summary>
    /// IgnoreAndPopulate is 3, equal to Ignore | Populate, so a HasFlag test on it finds both bits
    /// set.
    /// </summary>
    [Flags]
    public enum DefaultValueHandling
    {
        
        Include = 0,
        
        Ignore = 1,
        
        Populate = 2,
        
        IgnoreAndPopulate = 3
    }

    
    public enum NullValueHandling
    {
        
        Include,
        
        Ignore
    }

    
    public enum ObjectCreationHandling
    {
        
        Auto,
        
        Reuse,
        
        Replace
    }

    
    public enum ConstructorHandling
    {
        
        Default,
        
        AllowNonPublicDefaultConstructor
    }

    
    public enum MissingMemberHandling
    {
        
        Ignore,
        
        Error
    }

    
    public enum MemberSerialization
    {
        
        OptOut,
        
        OptIn,
        
        Fields
    }
    
    public enum ReferenceLoopHandling
    {
        
        Error,
        
        Ignore,
        
        Serialize
    }

    
    /// <summary>
    /// All is 3, which is Objects | Arrays. Auto is 4, a separate bit, so All does not include
    /// Auto.
    /// </summary>
    [Flags]
    public enum TypeNameHandling
    {
        
        None = 0,
        
        Objects = 1,
        
        Arrays = 2,
        
        All = 3,
        
        Auto = 4
    }

}

namespace Newtonsoft.Json.Converters
{
    /// <summary>
    /// The declaration's Version is read-only, while Encoding and Standalone can also be set.
    /// </summary>
    internal interface IXmlDeclaration : IXmlNode
    {
        string Version { get; }

        string Encoding { get; set; }

        string Standalone { get; set; }
    }
    internal interface IXmlElement : IXmlNode
    {
        void SetAttributeNode(IXmlNode attribute);
        string GetPrefixOfNamespace(string namespaceUri);

        bool IsEmpty { get; }
    }
}

namespace Newtonsoft.Json.Linq
{
    
    /// <summary>
    /// Values run 0 to 3 and the enum is not marked [Flags].
    /// </summary>
    public enum MergeArrayHandling
    {
        
        Concat = 0,

        
        Union = 1,

        
        Replace = 2,

        
        Merge = 3
    }

    
    public enum CommentHandling
    {
        
        Ignore = 0,
        
        Load = 1
    }

}

namespace Newtonsoft.Json.Serialization
{
    /// <summary>
    /// Builds an object from a variable argument list and returns it typed as object.
    /// </summary>
    public delegate object ObjectConstructor<T>(params object[] args);

    
    /// <summary>
    /// The getter yields an object's extra key/value pairs, and the setter below stores one string
    /// key with its value.
    /// </summary>
    public delegate IEnumerable<KeyValuePair<object, object>> ExtensionDataGetter(object o);

    
    public delegate void ExtensionDataSetter(object o, string key, object value);

    
    /// <summary>
    /// Reads or writes one value on the target object passed in.
    /// </summary>
    public interface IValueProvider
    {
        
        void SetValue(object target, object value);
        
        object GetValue(object target);
    }

    
    /// <summary>
    /// The error form below adds an ErrorContext to the same object and StreamingContext pair.
    /// </summary>
    public delegate void SerializationCallback(object o, StreamingContext context);

    public delegate void SerializationErrorCallback(object o, StreamingContext context, ErrorContext errorContext);
}

namespace Newtonsoft.Json
{
    
    /// <summary>
    /// Explicit values 0 to 3, so default(DateTimeZoneHandling) is Local.
    /// </summary>
    public enum DateTimeZoneHandling
    {
        Local = 0,
        Utc = 1,
        
        Unspecified = 2,
        
        RoundtripKind = 3
    }

    
    /// <summary>
    /// default(Formatting) is None.
    /// </summary>
    public enum Formatting
    {
        None = 0,
        Indented = 1
    }

}
