/*
 * Builds the asyncException event payload for a user, carrying the request number and the error
 * code and text; the three constructors chain, so each longer one first runs the shorter ones.
 */
using System.Runtime.Serialization;
using Microsoft.Rtc.Collaboration;
using System.Runtime.Serialization.Json;

namespace OCSConnector
{
    #region Exception_Async

    [DataContract()]
    internal class JsonEventAsyncException : JsonEventCallback_Base
    {
        [DataMember()]
        public int reqId { get; set; }
        [DataMember()]
        public int errorCode { get; set; }
        [DataMember()]
        public string errorText { get; set; }

        public JsonEventAsyncException(string sipUri)
            : base()
        {
            this.eventName = "asyncException";
            this.sipUri = sipUri;
        }
        public JsonEventAsyncException(string sipUri, int reqId)
            : this(sipUri)
        {
            this.reqId = reqId;
        }
        /// <summary>
        /// Values not passed keep their defaults: reqId and errorCode stay 0 and errorText stays
        /// null.
        /// </summary>
        public JsonEventAsyncException(string sipUri, int reqId, int errorCode, string errorText)
            : this(sipUri, reqId)
        {
            this.errorCode = errorCode;
            this.errorText = errorText;
        }
    }

    #endregion
}
