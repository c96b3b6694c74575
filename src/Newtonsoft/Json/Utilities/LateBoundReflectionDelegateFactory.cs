using System.Linq.Expressions;
#if !PORTABLE40
using System.Collections.Concurrent;
#endif
using Newtonsoft.Json.Serialization;


namespace Newtonsoft.Json.Utilities
{
    internal delegate T Creator<T>();

    internal delegate TResult MethodCall<T, TResult>(T target, params object[] args);

}
