/*
 * Declares the data contracts for JSON calls: a method name with its parameters held as one
 * string, and replies that carry the user and request number, either plain or with an exception
 * name, code and text.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace OCSConnector
{
    [DataContract()]
    internal class JsonMethod
    {
        [DataMember()]
        public string method { get; set; }
        /// <summary>
        /// The parameters are held as a single string rather than as a typed object.
        /// </summary>
        [DataMember()]
        public string methodParams { get; set; }
    }

    /// <summary>
    /// Base of every request parameter and reply payload of the RTC pipe: the user and the request
    /// number that a reply or event is matched by.
    /// </summary>
    [DataContract()]
    internal class JsonRtcPayload_Base
    {
        [DataMember()]
        public string sipUri { get; set; }
        [DataMember()]
        public int reqId { get; set; }
    }

    /// <summary>
    /// Adds no members, so it serializes only sipUri and reqId from the base.
    /// </summary>
    [DataContract()]
    internal class JsonMethodReturnValue_Normal : JsonRtcPayload_Base
    {
        public JsonMethodReturnValue_Normal(string sipUri, int reqId)
        {
            this.sipUri = sipUri;
            this.reqId = reqId;
        }
    }

    [DataContract()]
    internal class JsonMethodException_Base : JsonRtcPayload_Base
    {
        /// <summary>
        /// These are public fields rather than properties; DataMember marks fields for
        /// serialization just as it does properties.
        /// </summary>
        [DataMember()]
        public string exceptionName;
        [DataMember()]
        public int errorCode;
        [DataMember()]
        public string errorText;

        public JsonMethodException_Base(string sipUri, int reqId, string exceptionName, int errorCode, string errorText)
        {
            this.sipUri = sipUri;
            this.reqId = reqId;
            this.exceptionName = exceptionName;
            this.errorCode = errorCode;
            this.errorText = errorText;
        }
    }
}
