using System;
using System.Reflection;
using System.Runtime.Serialization;
using Microsoft.Rtc.Collaboration;

namespace OCSConnector
{
    /// <summary>
    /// Singleton handler of the logout request. It also serves login, which logs out a stale
    /// endpoint of the same URI before establishing a new one.
    /// </summary>
    class RtcLogoutRequestHandler
    {
        private static object syncRoot = new object();
        private static volatile RtcLogoutRequestHandler instance;

        /// <summary>
        /// Error code of the reply for a URI that is not logged in; login uses the same code for an
        /// invalid operation.
        /// </summary>
        private const int ERROR_NOT_LOGGED_IN = 40;

        [DataContract]
        private class JsonMethodParams_logout : JsonRtcPayload_Base
        {
        }

        private RtcLogoutRequestHandler() { }

        public static RtcLogoutRequestHandler Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new RtcLogoutRequestHandler();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Removes the user's endpoint from the cache before returning, so that a login that
        /// follows finds no stale entry, then terminates it (and first its conversations and
        /// subscriptions when configured so).
        /// </summary>
        public string logout(string jsonParams)
        {
            JsonMethodParams_logout methodParams = (JsonMethodParams_logout)JsonUtil.deserializeFromJsonString(jsonParams, typeof(JsonMethodParams_logout));
            string sipUri = methodParams.sipUri;
            if (Logger.logLevel >= Logger.DEVELOPER_DEBUG_LEVEL)
            {
                Logger.logDev(MethodBase.GetCurrentMethod(), "Received request to logout with parameters sipUri={0}, reqId={1}", sipUri, methodParams.reqId);
            }

            ExtUserEndpoint uep = RtcRequestHandler.Instance.getCachedUserEndpoint(sipUri);
            if (uep == null)
            {
                return new JsonMethodException_Base(sipUri, methodParams.reqId, "InvalidOperationException", ERROR_NOT_LOGGED_IN, "logout attempted for a user that is not logged in").serializeToJsonString();
            }

            // Marked first, so that the endpoint's and its calls' state handlers send no events
            // and do not touch the cache while it is torn down.
            uep.setLoggingOut();
            RtcRequestHandler.Instance.removeCachedUserEndpoint(sipUri);

            foreach (Conversation conversation in uep.GetConversations())
            {
                OcscConversation ocscConversation = RtcRequestHandler.Instance.getCachedOcscConversation(sipUri, conversation.Id);
                if (UcmaProxy.property_terminateConversationsOnLogout && ocscConversation != null)
                {
                    conversation.BeginTerminate(new AsyncCallback(RtcCallConversationRequestHandler.ConversationTerminateCompleted), ocscConversation);
                }
                else
                {
                    // Ends with her endpoint, whose calls' state handler leaves the cache alone.
                    RtcRequestHandler.Instance.removeCachedOcscConversation(sipUri, conversation.Id);
                }
            }

            if (UcmaProxy.property_terminateSubscriptionsOnLogout)
            {
                try
                {
                    uep.RemotePresence.EndRemoveAllTargets(uep.RemotePresence.BeginRemoveAllTargets(null, null));
                    uep.ContactGroupServices.EndUnsubscribe(uep.ContactGroupServices.BeginUnsubscribe(null, null));
                    uep.LocalOwnerPresence.EndUnsubscribe(uep.LocalOwnerPresence.BeginUnsubscribe(null, null));
                }
                catch (Exception e)
                {
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Ending the subscriptions of {0} failed: {1}: {2}", sipUri, e.GetType(), e.Message);
                }
            }

            try
            {
                uep.BeginTerminate(new AsyncCallback(EndpointTerminateCompleted), uep);
            }
            catch (Exception e)
            {
                Logger.logDebug(MethodBase.GetCurrentMethod(), "Terminating the endpoint of {0} failed: {1}: {2}", sipUri, e.GetType(), e.Message);
            }

            StatisticReporter.Instance.incrementStatistic(Statistics.LOGOUT);
            return new JsonMethodReturnValue_Normal(sipUri, methodParams.reqId).serializeToJsonString();
        }

        private void EndpointTerminateCompleted(IAsyncResult result)
        {
            ExtUserEndpoint uep = result.AsyncState as ExtUserEndpoint;
            try
            {
                uep.EndTerminate(result);
                Logger.logDev(MethodBase.GetCurrentMethod(), "The endpoint of {0} has been logged out", uep.OwnerUri);
            }
            catch (Exception e)
            {
                Logger.logDebug(MethodBase.GetCurrentMethod(), "Terminating the endpoint of {0} failed: {1}: {2}", uep.OwnerUri, e.GetType(), e.Message);
            }
        }
    }
}
