// Stand-in for the Agatha request/response library (Agatha.Common), which no package registry serves.
// Only the members this project calls: the request/response base types carried by the DataContractSerializer.
using System;
using System.Runtime.Serialization;

namespace Agatha.Common
{
    /// <summary>Base of every request; subclasses travel as known types (see KnownTypeProvider).</summary>
    [DataContract]
    public abstract class Request
    {
    }

    /// <summary>A request for which no response comes back.</summary>
    [DataContract]
    public abstract class OneWayRequest : Request
    {
    }

    /// <summary>Base of every response; a failed request comes back with Exception set.</summary>
    [DataContract]
    public abstract class Response
    {
        [DataMember]
        public ExceptionInfo Exception { get; set; }

        [DataMember]
        public ExceptionType ExceptionType { get; set; }

        public bool HasError { get { return Exception != null; } }
    }

    public enum ExceptionType
    {
        None,
        Business,
        Security,
        EarlierRequestAlreadyFailed,
        Unknown
    }

    /// <summary>The serializable description of an exception raised while processing a request.</summary>
    [DataContract]
    public class ExceptionInfo
    {
        public ExceptionInfo()
        {
        }

        public ExceptionInfo(Exception exception)
        {
            Type = exception.GetType().FullName;
            Message = exception.Message;
            StackTrace = exception.StackTrace;
            if (exception.InnerException != null)
            {
                InnerException = new ExceptionInfo(exception.InnerException);
            }
        }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string StackTrace { get; set; }

        [DataMember]
        public ExceptionInfo InnerException { get; set; }
    }
}
