// Stand-in for UCMA (see Server.cs): signaling types and the exceptions of the library.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Rtc.Signaling
{
    public class SignalingHeader
    {
        private readonly string value;

        public SignalingHeader(string name, string value)
        {
            Name = name;
            this.value = value;
        }

        public string Name { get; private set; }

        public string GetValue() { return value; }
    }

    /// <summary>A SIP response: its code, reason text and headers.</summary>
    public class SipResponseData
    {
        internal SipResponseData(int responseCode, string responseText, params SignalingHeader[] headers)
        {
            ResponseCode = responseCode;
            ResponseText = responseText;
            SignalingHeaders = new ReadOnlyCollection<SignalingHeader>(headers);
        }

        public int ResponseCode { get; private set; }
        public string ResponseText { get; private set; }
        public ReadOnlyCollection<SignalingHeader> SignalingHeaders { get; private set; }
    }

    public class RealTimeAddress
    {
        public RealTimeAddress(string uri) { Uri = uri; }

        public string Uri { get; private set; }
    }

    /// <summary>
    /// The stub's RegistrationState lists only Registering, Registered and Unregistered, while the
    /// UCMA enum also has Unregistering.
    /// </summary>
    public enum RegistrationState { Registering, Registered, Unregistered }

    public class RegistrationStateChangedEventArgs : EventArgs
    {
        internal RegistrationStateChangedEventArgs(RegistrationState state, string reason)
        {
            State = state;
            Reason = reason;
        }

        public RegistrationState State { get; private set; }
        public string Reason { get; private set; }
    }

    /// <summary>The SIP registration of a user endpoint.</summary>
    public class SipEndpoint
    {
        internal SipEndpoint(string uri)
        {
            Uri = uri;
            Uuid = Guid.NewGuid().ToString().ToUpperInvariant();
            Id = Uuid;
        }

        public string Uri { get; private set; }
        public string Uuid { get; private set; }
        public string Id { get; private set; }
        public bool IsEndpointThrottled { get; set; }

        public event EventHandler<RegistrationStateChangedEventArgs> RegistrationStateChanged;

        internal void SetRegistrationState(RegistrationState state, string reason)
        {
            Microsoft.Rtc.Collaboration.Dispatcher.Raise(() => RegistrationStateChanged, this, new RegistrationStateChangedEventArgs(state, reason));
        }
    }

    public class RealTimeException : Exception
    {
        public RealTimeException(string message) : base(message) { }
    }

    public class OperationFailureException : RealTimeException
    {
        public OperationFailureException(string message, string failureReason) : base(message) { FailureReason = failureReason; }

        public string FailureReason { get; private set; }
    }

    public class DiagnosticInformation
    {
        internal DiagnosticInformation(int errorCode) { ErrorCode = errorCode; }

        public int ErrorCode { get; private set; }
    }

    public class RegisterException : RealTimeException
    {
        public RegisterException(string message, SipResponseData responseData, string deregisterReason, int diagnosticCode)
            : base(message)
        {
            ResponseData = responseData;
            DeregisterReason = deregisterReason;
            DiagnosticInformation = new DiagnosticInformation(diagnosticCode);
        }

        public SipResponseData ResponseData { get; private set; }
        public string DeregisterReason { get; private set; }
        public DiagnosticInformation DiagnosticInformation { get; private set; }
    }

    public enum AuthenticationFailureReason
    {
        None, AuthenticationSchemeDisabled, InvalidCredential, MissingCredential, NoCommonProtocol, NoServiceCertificate, NoServiceIdentity
    }

    public class AuthenticationException : RealTimeException
    {
        public AuthenticationException(string message, AuthenticationFailureReason failureReason) : base(message) { FailureReason = failureReason; }

        public AuthenticationFailureReason FailureReason { get; private set; }
    }

    public class OperationTimeoutException : RealTimeException
    {
        public OperationTimeoutException(string message) : base(message) { }
    }

    /// <summary>A request that the far end or the server answered with a failure response.</summary>
    public class FailureResponseException : RealTimeException
    {
        public FailureResponseException(string message, SipResponseData responseData) : base(message) { ResponseData = responseData; }

        public SipResponseData ResponseData { get; private set; }
    }

    public class PublishSubscribeException : RealTimeException
    {
        public PublishSubscribeException(string message) : base(message) { }
    }

    public class TlsFailureException : RealTimeException
    {
        public TlsFailureException(string message, int errorCode, string failureReason) : base(message)
        {
            ErrorCode = errorCode;
            FailureReason = failureReason;
        }

        public int ErrorCode { get; private set; }
        public string FailureReason { get; private set; }
    }
}
