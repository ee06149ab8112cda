/*
 * Serves two client requests, sending an instant message and setting the local typing state. Each
 * request is parsed from JSON and answered with a JSON reply string. A send with no conversation
 * id opens a new conversation on the sender's cached endpoint, caches its OcscConversation, dials
 * the first recipient with the text as a toast and keeps the text on the call;
 * CallEstablishCompleted then sends it over the flow. A send with an id reuses the cached
 * conversation. Replies return before the UCMA async work ends, so late failures reach the client
 * as callFailed events on UcmaProxy.eventChannel, and SendMessageCompleted raises the MESSAGE_SENT
 * count for each successful send.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.ComponentModel;
using Microsoft.Rtc.Signaling;

namespace OCSConnector
{
	/// <summary>
	/// Singleton class that handles send message and composing notification requests.
	/// </summary>
	class RtcSendMessageRequestHandler
	{
		/// <summary>
		/// Guards creation of the singleton; instance is volatile so the unlocked first check in
		/// Instance reads a fully published reference.
		/// </summary>
		private static object syncRoot = new object();
		private static volatile RtcSendMessageRequestHandler instance;

		//json inward classes
		[DataContract]
		private class JsonMethodParams_sendMessage : JsonRtcPayload_Base
		{
			/// <summary>
			/// Only recipients[0] is dialled when a new conversation starts; when conversationId is
			/// set, the list appears only in log lines.
			/// </summary>
			[DataMember]
			public string[] recipients { get; set; }
			/// <summary>
			/// Null starts a new conversation; any other value selects a cached one for the sender.
			/// </summary>
			[DataMember]
			public string conversationId { get; set; }
			[DataMember]
			public string message { get; set; }
		}

		[DataContract]
		private class JsonMethodParams_notifyComposing : JsonRtcPayload_Base
		{
			[DataMember]
			public string conversationId { get; set; }
			[DataMember]
			public bool typing { get; set; }
		}

		//json outward classes
		[DataContract]
		private class JsonMethodReturnValue_sendMessage : JsonRtcPayload_Base
		{
			/// <summary>
			/// Id of a newly started conversation, or an empty string when an existing conversation
			/// was used or the new call could not be started.
			/// </summary>
			[DataMember]
			public string conversationId { get; set; }
			public JsonMethodReturnValue_sendMessage(string sipUri, int reqId, string conversationId)
			{
				this.sipUri = sipUri;
				this.reqId = reqId;
				this.conversationId = conversationId;
			}
		}

		/// <summary>
		/// Returned to the client when its message arrives while the call is still Establishing;
		/// the message is echoed back rather than sent.
		/// </summary>
		[DataContract]
		private class JsonEvent_pendingSendMessage : JsonEventCallback_Base
		{
			[DataMember]
			public string conversationId { get; set; }
			[DataMember]
			public string message { get; set; }
			public JsonEvent_pendingSendMessage(string sipUri, string conversationId, string message)
			{
				this.eventName = "pendingSendMessage";
				this.sipUri = sipUri;
				this.conversationId = conversationId;
				this.message = message;
			}
		}

		[DataContract]
		private class JsonEvent_callAccepted : JsonEventCallback_Base
		{
			[DataMember]
			public int reqId { get; set; }
			[DataMember]
			public string conversationId { get; set; }
			public JsonEvent_callAccepted(string sipUri, int reqId, string conversationId)
			{
				this.eventName = "callAccepted";
				this.sipUri = sipUri;
				this.reqId = reqId;
				this.conversationId = conversationId;
			}
		}

		/// <summary>
		/// Carries the reqId stored on the wrapper and the remote participant URI, which is null
		/// when the call has no remote endpoint.
		/// </summary>
		[DataContract]
		private class JsonEvent_callFailed : JsonEventAsyncException
		{
			[DataMember]
			public string conversationId { get; set; }
			[DataMember]
			public string participantUri { get; set; }
			public JsonEvent_callFailed(string sipUri, int reqId, string conversationId, string participantUri) : base(sipUri, reqId)
			{
				this.eventName = "callFailed";
				this.conversationId = conversationId;
				this.participantUri = participantUri;
			}
		}

		//
		// initialization
		//
		private RtcSendMessageRequestHandler() { }
		public static RtcSendMessageRequestHandler Instance
		{
			get
			{
				// Double-checked locking. Allows multiple simultaneous method calls to the named pipe service.
				if (instance == null)
				{
					lock (RtcSendMessageRequestHandler.syncRoot)
					{
						if (instance == null)
						{
							instance = new RtcSendMessageRequestHandler();
						}
					}
				}

				return instance;
			}
		}

		//
		// main handler methods
		//
		public string sendMessage(string jsonParams)
		{
			// The JSON must map onto the sendMessage parameter contract, which also supplies
			// sipUri and reqId.
			JsonMethodParams_sendMessage iJson = (JsonMethodParams_sendMessage)JsonUtil.deserializeFromJsonString(jsonParams, typeof(JsonMethodParams_sendMessage));

			Logger.logDev(MethodInfo.GetCurrentMethod(), "Received request to send message with parameters sipUri={0}, reqId={1}, recipients={2}, conversationId={3}, message={4}",
				iJson.sipUri, iJson.reqId, RtcRequestHandler.formatForConsoleWrite(iJson.recipients), Logger.scrubID(iJson.conversationId), Logger.scrubMsg(iJson.message));

			string returnValueJson;
			string newConversationId;
			// Null and empty sender URIs both get an exception reply that echoes reqId, and no
			// UCMA work is started.
			if ((iJson.sipUri == null) || (iJson.sipUri.Equals("")))
			{       // no empty sender sip URI allowed... interferes with mapping
				JsonMethodException_Base oJson = new JsonMethodException_Base(iJson.sipUri, iJson.reqId, "NotSupportedException", (int)TargetThread.MAIN, "sipUri is null; broadcast not supported");
				returnValueJson = JsonUtil.serializeToJsonString(oJson);
			}
			else
			{
				// The reply is built once the call or send has only been started, so it reports
				// success even if the async work later fails; that outcome arrives as a callFailed
				// event.
				ucmaSendMessage(iJson.sipUri, iJson.reqId, iJson.recipients, iJson.message, iJson.conversationId, out newConversationId);
				JsonMethodReturnValue_sendMessage oJson = new JsonMethodReturnValue_sendMessage(iJson.sipUri, iJson.reqId, newConversationId);
				returnValueJson = JsonUtil.serializeToJsonString(oJson);
			}
			return returnValueJson;
		}

		//
		// ucma methods
		//
		public void ucmaSendMessage(string sipUri, int reqId, string[] recipients, string msg, string conversationId, out string newConversationId) {
			// Stays empty on the existing-conversation path and on failure, so only a newly
			// started call gives the client an id.
			newConversationId = "";
			if (conversationId == null)
			{
				ConversationSettings conversationSettings = new ConversationSettings();
				conversationSettings.Priority = "Normal";
				conversationSettings.Subject = "";

				// The new conversation runs on the sender's cached user endpoint, looked up by
				// sipUri.
				Conversation conversation = new Conversation(RtcRequestHandler.Instance.getCachedUserEndpoint(sipUri), conversationSettings);
				InstantMessagingCall instantMessagingCall = new InstantMessagingCall(conversation);

				OcscConversation ocscConversation = new OcscConversation(conversation, instantMessagingCall);
				ocscConversation.reqId = reqId;
				// Cached before establishing, so the state-change handler and follow-up sends can
				// find it by sender URI and conversation id while the call is still connecting.
				RtcRequestHandler.Instance.addCachedOcscConversation(ocscConversation);
				newConversationId = conversation.Id;

				// The text is kept on the call so that CallEstablishCompleted can send it once the
				// call is up.
				instantMessagingCall.ApplicationContext = msg;

				// The handlers are attached before BeginEstablish, so the state changes and flow
				// setup raised during establishment reach the wrapper.
				instantMessagingCall.StateChanged += ocscConversation.InstantMessagingCall_StateChanged;
				instantMessagingCall.InstantMessagingFlowConfigurationRequested += ocscConversation.instantMessagingCall_FlowConfigurationRequested;
				try
				{
					// The message also travels with the invitation as a toast.
					ToastMessage toastMessage = new ToastMessage(msg);
                    // Only the first recipient is called; the rest of the array is ignored. An
                    // empty array throws here; the conversation is then dropped and the reply
                    // carries no new conversation id.
                    instantMessagingCall.BeginEstablish(recipients[0], toastMessage, null, new AsyncCallback(CallEstablishCompleted), ocscConversation);
					// These conversation handlers are attached only after BeginEstablish returns
					// without throwing.
					conversation.RemoteParticipantAttendanceChanged += new EventHandler<ParticipantAttendanceChangedEventArgs>(RtcCallConversationRequestHandler.Conversation_RemoteParticipantAttendanceChanged);
					conversation.EscalateToConferenceRequested += new EventHandler<EscalateToConferenceRequestedEventArgs>(RtcCallConversationRequestHandler.Conversation_EscalateToConferenceRequested);
				}
				catch (Exception e)
				{
					Logger.logDebug(MethodInfo.GetCurrentMethod(), "Send message for {0} failed: {1}: {2}, inner exception: {3}", sipUri, e.GetType(), e.Message, e.InnerException == null ? "none" : e.InnerException.Message);
					// Undoes the cache entry added above and clears the id, so the reply reports
					// no conversation.
					RtcRequestHandler.Instance.removeCachedOcscConversation(sipUri, conversation.Id);
					newConversationId = "";
				}
			}
			else
			{
				// Existing conversations are looked up per sender; a miss is only logged, and the
				// reply still reports success with an empty id.
				OcscConversation ocscConversation = RtcRequestHandler.Instance.getCachedOcscConversation(sipUri, conversationId);
				if (ocscConversation == null)
				{
					Logger.logWarning(MethodInfo.GetCurrentMethod(), "Attempt to send message from {0} to {1} FAILED because conversation/call {2} could not be found: {3}", sipUri, RtcRequestHandler.formatForConsoleWrite(recipients), Logger.scrubID(conversationId), Logger.scrubMsg(msg));
				}
				else
				{
					InstantMessagingCall instantMessagingCall = ocscConversation.instantMessagingCall;
					// The check avoids building the participant list string unless debug logging
					// at medium verbosity is on.
					if (Logger.isLogEnabled(Logger.DEBUG_LEVEL) && Logger.isVerboseEnabled(Logger.VERBOSE_MEDIUM))
					{
						Logger.logDebug(MethodInfo.GetCurrentMethod(), "Sending message in conversation {0} from {1} to {2}: {3}", Logger.scrubID(instantMessagingCall.Conversation.Id), instantMessagingCall.Conversation.LocalParticipant, RtcRequestHandler.formatForConsoleWrite(instantMessagingCall.Conversation.RemoteParticipants), Logger.scrubMsg(msg));
					}
					try
					{
						// While the call is still Establishing, the message is not sent; the
						// client gets it back as a pendingSendMessage event.
						if (instantMessagingCall.State == CallState.Establishing)
						{
							JsonEvent_pendingSendMessage jsonPendingSendMessage = new JsonEvent_pendingSendMessage(sipUri, conversationId, msg);
							string eventString = JsonUtil.serializeToJsonString(jsonPendingSendMessage);
							UcmaProxy.eventChannel.Write(eventString);
						}
						else
						{
							// In any other state the text goes straight onto the flow; an
							// exception thrown while starting the send is only logged, and the
							// reply still reports success.
							instantMessagingCall.Flow.BeginSendMessage(msg, new AsyncCallback(SendMessageCompleted), ocscConversation);
						}
					}
					catch (Exception e)
					{
						Logger.logDebug(MethodInfo.GetCurrentMethod(), "Sending message in conversation {0} from {1} failed: {2}: {3}, inner exception: {4}", Logger.scrubID(instantMessagingCall.Conversation.Id), instantMessagingCall.Conversation.LocalParticipant, e.GetType(), e.Message, e.InnerException == null ? "none" : e.InnerException.Message);
					}
				}
			}
		}
		/// <summary>
		/// Completes the establish started by ucmaSendMessage. On success with an Active flow it
		/// sends the text kept in ApplicationContext; any failure becomes a callFailed event in the
		/// finally block.
		/// </summary>
		private void CallEstablishCompleted(System.IAsyncResult result)
		{
			OcscConversation ocscConversation = result.AsyncState as OcscConversation;
			InstantMessagingCall instantMessagingCall = ocscConversation.instantMessagingCall;
			Exception exception = null;
			string errorText = null;
			// errorCode and errorText keep these values on every path, so a callFailed event here
			// always carries code 0 and the exception message.
			int errorCode = 0;
			try
			{
				instantMessagingCall.EndEstablish(result);
				Logger.logDebug(MethodInfo.GetCurrentMethod(), "The call in conversation {0} to {1} is now in the Established state", Logger.scrubID(instantMessagingCall.Conversation.Id), instantMessagingCall.OriginalDestinationUri);
				// If the flow is not Active, the kept message is not sent; only the log line
				// records it and no event reports it.
				if (instantMessagingCall.Flow.State == MediaFlowState.Active)
				{
                    string message = instantMessagingCall.ApplicationContext as string;
					Logger.logDebug(MethodInfo.GetCurrentMethod(), "Sending message in conversation {0} from {1} to {2}: {3}", Logger.scrubID(instantMessagingCall.Conversation.Id), instantMessagingCall.Conversation.LocalParticipant, RtcRequestHandler.formatForConsoleWrite(instantMessagingCall.Conversation.RemoteParticipants), Logger.scrubMsg(message));
					instantMessagingCall.Flow.BeginSendMessage(message, SendMessageCompleted, ocscConversation);
				}
				else
				{
					Logger.logDev(MethodInfo.GetCurrentMethod(), "Can't send message. InstantMessagingFlow not in expected Active state; state={0}", instantMessagingCall.Flow.State);
				}
			}
			catch (FailureResponseException e)
			{
				exception = e;
                string responseCode = "n/a";
                string responseText = "n/a";
                // ResponseData can be absent, in which case the code and text are logged as n/a.
                if (e.ResponseData != null)
                {
                    responseCode = "" + e.ResponseData.ResponseCode;
                    responseText = e.ResponseData.ResponseText;
                }
				Logger.logDebug(MethodInfo.GetCurrentMethod(), "Call in conversation {0} to {1} failed: FailureResponseException: {2}, responseCode={3}, responseText={4}", Logger.scrubID(instantMessagingCall.Conversation.Id), instantMessagingCall.OriginalDestinationUri, e.Message, responseCode, responseText);
			}
			catch (Exception e)
			{
				// trap all exceptions to detect sip response errors
				exception = e;
				Logger.logDebug(MethodInfo.GetCurrentMethod(), "Call in conversation {0} to {1} failed: {2}: {3}, inner exception: {4}", Logger.scrubID(instantMessagingCall.Conversation.Id), instantMessagingCall.OriginalDestinationUri, e.GetType(), e.Message, e.InnerException == null ? "none" : e.InnerException.Message);
			}
			finally
			{
				// exception is set only by the catch blocks, so success paths send nothing here.
				if (exception != null)
				{         // failed to establish call so send json failed notification
					// The local participant URI, not the request's sipUri string, identifies the
					// user in the event.
					JsonEvent_callFailed jsonCallFailed = new JsonEvent_callFailed(instantMessagingCall.Conversation.LocalParticipant.Uri, ocscConversation.reqId, ocscConversation.id, instantMessagingCall.RemoteEndpoint == null ? null : instantMessagingCall.RemoteEndpoint.Participant.Uri);
					jsonCallFailed.errorCode = errorCode;
					jsonCallFailed.errorText = errorText == null ? exception.Message : errorText;
					string eventString = JsonUtil.serializeToJsonString(jsonCallFailed);
					UcmaProxy.eventChannel.Write(eventString);
				}
			}
		}

		/// <summary>
		/// Ends an async send. Success counts toward MESSAGE_SENT; a failure is logged and sent to
		/// the client as callFailed, since its reply has already reported success.
		/// </summary>
		private void SendMessageCompleted(System.IAsyncResult result)
		{
			OcscConversation ocscConversation = result.AsyncState as OcscConversation;
			try
			{
				// EndSendMessage rethrows a failure of the async send, which leads to the catch
				// below.
				ocscConversation.instantMessagingCall.Flow.EndSendMessage(result);
                StatisticReporter.Instance.incrementStatistic(Statistics.MESSAGE_SENT);
				Logger.logDev(MethodInfo.GetCurrentMethod(), "Conversation {0}, message has been sent - {1} -> {2}", Logger.scrubID(ocscConversation.id), ocscConversation.conversation.LocalParticipant, RtcRequestHandler.formatForConsoleWrite(ocscConversation.conversation.RemoteParticipants));
			}
			catch (Exception e)
			{
				Logger.logDebug(MethodInfo.GetCurrentMethod(), "Conversation {0}, message send by {1} failed: {2}: {3}, inner exception: {4}", Logger.scrubID(ocscConversation.id), ocscConversation.conversation.LocalParticipant, e.GetType(), e.Message, e.InnerException == null ? "none" : e.InnerException.Message);
				InstantMessagingCall instantMessagingCall = ocscConversation.instantMessagingCall;
				// Same event shape as a failed establish, but errorText comes straight from the
				// send exception.
				JsonEvent_callFailed jsonCallFailed = new JsonEvent_callFailed(ocscConversation.conversation.LocalParticipant.Uri, ocscConversation.reqId, ocscConversation.id, instantMessagingCall.RemoteEndpoint == null ? null : instantMessagingCall.RemoteEndpoint.Participant.Uri);
				jsonCallFailed.errorText = e.Message;
				UcmaProxy.eventChannel.Write(JsonUtil.serializeToJsonString(jsonCallFailed));
			}
		}

		/// <summary>
		/// Builds a success reply first and replaces it only when the conversation is not cached; a
		/// conversation without an IM flow is logged and still answered with success.
		/// </summary>
		public string notifyComposing(string jsonParams)
		{
			JsonMethodParams_notifyComposing iJson = (JsonMethodParams_notifyComposing)JsonUtil.deserializeFromJsonString(jsonParams, typeof(JsonMethodParams_notifyComposing));
			Logger.logDev(MethodInfo.GetCurrentMethod(), "Received request to notify composing with parameters sipUri={0}, reqId={1}, conversationId={2}, typing={3}", iJson.sipUri, iJson.reqId, Logger.scrubID(iJson.conversationId), iJson.typing);
			JsonMethodReturnValue_Normal oJson = new JsonMethodReturnValue_Normal(iJson.sipUri, iJson.reqId);
			string returnValueJson = JsonUtil.serializeToJsonString(oJson);

			RtcRequestHandler.Instance.getCachedUserEndpoint(iJson.sipUri);
			// The lookup uses the sender URI with the conversation id, as in the send path.
			OcscConversation ocscConversation = RtcRequestHandler.Instance.getCachedOcscConversation(iJson.sipUri, iJson.conversationId);
			if (ocscConversation == null)
			{
				Logger.logWarning(MethodInfo.GetCurrentMethod(), "Notify composing call for {0} failed because conversation {1} could not be found", iJson.sipUri, Logger.scrubID(iJson.conversationId));
				JsonMethodException_Base jsonException = new JsonMethodException_Base(iJson.sipUri, iJson.reqId, "InvalidConversationException", (int)TargetThread.MAIN, "conversationId not found");
				returnValueJson = JsonUtil.serializeToJsonString(jsonException);
			}
			else
			{
				InstantMessagingFlow flow = ocscConversation.instantMessagingCall.Flow;
				if (flow == null)
				{
					Logger.logWarning(MethodInfo.GetCurrentMethod(), "Notify composing call for {0} failed because conversation {1} does not have an IM flow", iJson.sipUri, Logger.scrubID(iJson.conversationId));
				}
				else
				{
					// true maps to Composing and false to Idle, which the flow then reports to the
					// remote side.
					flow.LocalComposingState = iJson.typing ? ComposingState.Composing : ComposingState.Idle;
				}
			}

			return returnValueJson;
		}

	}
}
