using System;
using System.Diagnostics;
using System.Reflection;
namespace OCSConnector
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Runtime.Serialization.Json;
    using Microsoft.Rtc.Collaboration;
    using OCSConnector.Properties;

   
    /// <summary>
    /// Logic for handling json requests and responses
    /// </summary>
	public class ServerPipeRequestHandler
	{
	    /// <summary>
	    /// Handles the request.
	    /// </summary>
	    /// <returns>The request.</returns>
	    /// <param name="request">Request.</param>
		public string HandleRequest(string request)
		{
			string returnValue;
			JsonMethod jsonMethodObj = null;
			try
			{
				jsonMethodObj = (JsonMethod)JsonUtil.deserializeFromJsonString(request, typeof(JsonMethod));
				// The method name comes from the request and is resolved on the runtime type, so
				// string-in, string-out methods of a subclass, such as login, are the dispatch
				// targets. An exception thrown inside the target arrives wrapped in
				// TargetInvocationException. A result that is not a string fails the cast, and
				// both cases land in the catch.
				returnValue = (string)GetType().InvokeMember(jsonMethodObj.method, System.Reflection.BindingFlags.InvokeMethod, null, this, new object[] { jsonMethodObj.methodParams });
	        }

		    catch (Exception ex)
		    {
		        if (Logger.logLevel >= Logger.ERROR_LEVEL)
		        {
		            MethodBase me = System.Reflection.MethodBase.GetCurrentMethod();
		            // The inner exception is appended because, for an invoked method, the outer
		            // message only says that the target threw.
		            Logger.logError(me, "Dispatch of '" + Logger.scrubRequest(request) + "' failed with exception: " + ex.Message + " - " + (ex.InnerException != null ? ex.InnerException.Message + ex.InnerException.StackTrace : "no further information on cause"));
		        }

		        string sipUri = null;
		        int reqId = 0;

		        // When deserialization itself failed, jsonMethodObj is null and the error reply
		        // carries a null sipUri and request id 0.
		        if (jsonMethodObj != null) JsonUtil.extractIds(jsonMethodObj.methodParams, out sipUri, out reqId);
				JsonMethodException_Base exception = new JsonMethodException_Base(
                        sipUri, reqId,
					"MethodInvocationException", 1,
					ex.Message + " - " + (ex.InnerException != null ? ex.InnerException.Message : "no further information on cause"));
				returnValue = JsonUtil.serializeToJsonString(exception);
			}
			return returnValue;
		}

	}

    /// <summary>
    /// Handler for UCMA requests, designed to be the Singleton handler object for the 
    /// shared global Duplex Pipe.
    /// </summary>
    internal sealed class RtcRequestHandler : ServerPipeRequestHandler
    {
        private RtcRequestHandler() 
        {
            // Each table gets a synchronized wrapper for writes. Reads lock the raw table's
            // SyncRoot, which is the same lock the wrapper takes, so both paths exclude each
            // other.
            userEndpointsTable = new Hashtable();
            userEndpointsTableSynced = Hashtable.Synchronized(userEndpointsTable);

            ocscConversationsTable = new Hashtable();
            ocscConversationsTableSynced = Hashtable.Synchronized(ocscConversationsTable);

            mostRecentlyActiveTable = new Hashtable();
            mostRecentlyActiveTableSynced = Hashtable.Synchronized(mostRecentlyActiveTable);
        }

        /// <summary>
        /// Singleton: Use Singleton instance to interact with RTC APIs
        /// </summary>
        public static RtcRequestHandler Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new RtcRequestHandler();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Method to Login.
        /// </summary>
        /// <param name="jsonParams"></param>
        /// <returns></returns>
        public string login(string jsonParams)
        {
            return RtcLoginRequestHandler.Instance.login(jsonParams);
        }

        /// <summary>
        /// Method to return self presence of the endpoint logged in MEC.
        /// </summary>
        public string getSelfPresence(string jsonParams)
        {
            return RtcLoginRequestHandler.Instance.getSelfPresence(jsonParams);
        }


        /// <summary>
        /// Method to Logout.
        /// </summary>
        /// <param name="jsonParams"></param>
        /// <returns></returns>
        public string logout(string jsonParams)
        {
            return RtcLogoutRequestHandler.Instance.logout(jsonParams);
        }

        /// <summary>
        /// Method to send a message
        /// </summary>
        public string sendMessage(string jsonParams)
        {
            return RtcSendMessageRequestHandler.Instance.sendMessage(jsonParams);
        }

        /// <summary>
        /// Method to notify a state of composing
        /// </summary>
        public string notifyComposing(string jsonParams)
        {
            return RtcSendMessageRequestHandler.Instance.notifyComposing(jsonParams);
        }

        /// <summary>
        /// Method to invite other participants to a conversation.
        /// </summary>
        public string inviteParticipants(string jsonParams)
        {
            return RtcCallConversationRequestHandler.Instance.inviteParticipants(jsonParams);
        }

        /// <summary>
        /// Method to accept an incoming im call.
        /// </summary>
        public string acceptImCall(string jsonParams)
        {
            return RtcCallConversationRequestHandler.Instance.acceptImCall(jsonParams);
        }

        /// <summary>
        /// Method to end a conversation.
        /// </summary>
        public string endConversation(string jsonParams)
        {
            return RtcCallConversationRequestHandler.Instance.endConversation(jsonParams);        
        }

        /// <summary>
        /// Method to add a contact.
        /// </summary>
        public string addContact(string jsonParams)
        {
            return RtcContactGroupRequestHandler.Instance.addContact(jsonParams);   
        }

        /// <summary>
        /// Method to update a contact
        /// </summary>
        public string updateContact(string jsonParams)
        {
            return RtcContactGroupRequestHandler.Instance.updateContact(jsonParams);
        }

        /// <summary>
        /// Method to change access level.
        /// </summary>
        public string changeAccessLevel(string jsonParams)
        {
            return RtcPresenceRequestHandler.Instance.changeAccessLevel(jsonParams);                   
        }

        /// <summary>
        /// Method to acknowledge a subscriber.
        /// </summary>
        public string acknowledgeSubscriber(string jsonParams)
        {
            return RtcPresenceRequestHandler.Instance.acknowledgeSubscriber(jsonParams);
        }

        /// <summary>
        /// Method to publish presence with userActivity and device Info
        /// </summary>
        public string publishMachineState(string jsonParams)
        {
            return RtcPresenceRequestHandler.Instance.publishMachineState(jsonParams);
        }


        /// <summary>
        /// Method to publish basic self presence
        /// </summary>
        public string publishBasicSelfPresence(string jsonParams)
        {
           return RtcPresenceRequestHandler.Instance.publishBasicSelfPresence(jsonParams);
        }

        /// <summary>
        /// Method to remove a contact.
        /// </summary>
        public string removeContact(string jsonParams)
        {
            return RtcContactGroupRequestHandler.Instance.removeContact(jsonParams);
        }


        /// <summary>
        /// Method to add a group.
        /// </summary>
        public string addGroup(string jsonParams)
        {
            return RtcContactGroupRequestHandler.Instance.addGroup(jsonParams);
        }

        /// <summary>
        /// Method to remove a group.
        /// </summary>
        public string removeGroup(string jsonParams)
        {
            return RtcContactGroupRequestHandler.Instance.removeGroup(jsonParams);           
        }

        /// <summary>
        /// Method to rename a group.
        /// </summary>
        public string renameGroup(string jsonParams)
        {
            return RtcContactGroupRequestHandler.Instance.renameGroup(jsonParams);
        }

        /// <summary>
        /// Method to Subscribe to list of users.
        /// </summary>
        public string subscribePresence(string jsonParams)
        {
            return RtcContactGroupRequestHandler.Instance.subscribePresence(jsonParams);
        }

        /// <summary>
        /// Method to UnSubscribe to list of users.
        /// </summary>
        public string unsubscribePresence(string jsonParams)
        {
            return RtcContactGroupRequestHandler.Instance.unsubscribePresence(jsonParams);
        }

        #region methods called internally
        /// <summary>
        /// Reached through HandleRequest when the request names the method "heartbeat".
        /// </summary>
        public string heartbeat(string jsonParams)
        {
            return MasterSlaveHandler.Instance.receivedHeartbeat(jsonParams);
        }
        #endregion methods called internally


        /// <summary>
        /// Helper method to format array of string for the console.
        /// </summary>
        public static string formatForConsoleWrite(string[] array)
        {
            string strResult = "";
            // A null array yields an empty string. {"a","b","c"} gives "a, b, c".
            for (int i = 0; array != null && i < array.Length; i++)
            {
                strResult += array[i];
                if (i < array.Length - 1)
                    strResult += ", ";
            }
            return strResult;
        }

        /// <summary>
        /// Helper method to format array of ints for the console
        /// </summary>
        public static string formatForConsoleWrite(int[] array)
        {
            string strResult = "";

            if (array != null)
            {
                // {1, 2, 3} gives "1, 2, 3".
                for (int i = 0; i < array.Length; i++)
                {
                    strResult += array[i];
                    if (i < array.Length - 1)
                        strResult += ", ";
                }
            }
            return strResult;
        }

        /// <summary>
        /// Helper method to format conversation participants for the console
        /// </summary>
        /// <param name="coll"></param>
        /// <returns></returns>
        public static string formatForConsoleWrite(Collection<ConversationParticipant> coll)
        {
            string strResult = "";
            if (coll != null)
            {
                for (int i = 0; i < coll.Count; i++)
                {
                    strResult += coll[i];
                    if (i < coll.Count - 1)
                        strResult += ", ";
                }
            }
            return strResult;
        }

        /// <summary>
        /// Use to cache the UserEndpoint instance.
        /// </summary>
        internal void addCachedUserEndPoint(string uri, ExtUserEndpoint userEndpoint)
        {
            // Add throws on a uri that is already cached or on a null uri. Remove the old endpoint
            // before caching a new one for the same uri.
            userEndpointsTableSynced.Add(uri, userEndpoint);
        }

        /// <summary>
        /// Use to retrieve the cached UserEndpoint instance.
        /// </summary>
        internal ExtUserEndpoint getCachedUserEndpoint(string uri)
        {
            ExtUserEndpoint localUserEndpoint = null;
            // A null uri returns null, since a Hashtable lookup with a null key throws.
            if (uri != null)
            {
                lock (userEndpointsTable.SyncRoot)
                {
                    localUserEndpoint = userEndpointsTable[uri] as ExtUserEndpoint;
                }
            }
            return localUserEndpoint;
        }

        /// <summary>
        /// Use to remove the cached UserEndpoint instance.
        /// </summary>
        internal void removeCachedUserEndpoint(string uri)
        {
            lock (userEndpointsTable.SyncRoot)
            {
                userEndpointsTable.Remove(uri);
            }
            // Dropping an endpoint also forgets its most-recently-active state.
            removeMostRecentlyActive(uri);
        }

        /// <summary>
        /// Use to cache an OcscConversation
        /// </summary>
        internal void addCachedOcscConversation(OcscConversation ocscConversation)
        {
            // The key is LocalParticipant and the conversation id joined as strings. The get and
            // remove methods find the entry only if sipUri + convId builds the same string.
            ocscConversationsTableSynced.Add(ocscConversation.conversation.LocalParticipant + ocscConversation.id, ocscConversation);
        }

        /// <summary>
        /// Use to retrieve a cached OcscConversation
        /// </summary>
        internal OcscConversation getCachedOcscConversation(string sipUri, string convId)
        {
            OcscConversation localOcscConversation = null;
            lock (ocscConversationsTable.SyncRoot)
            {
                localOcscConversation = ocscConversationsTable[sipUri + convId] as OcscConversation;
            }
            return localOcscConversation;
        }

        internal void setMostRecentlyActiveTable(string uri, string state)
        {
            lock (mostRecentlyActiveTable.SyncRoot)
            {
                // The indexer inserts or overwrites, so repeated calls for one uri keep only the
                // latest state.
                mostRecentlyActiveTableSynced[uri] = state;
            }
        }

        internal string getMostRecentlyActiveTable(string uri)
        {
            string state = null;
            lock (mostRecentlyActiveTable.SyncRoot)
            {
                state = mostRecentlyActiveTable[uri] as string;
            }
            return state;
        }

        /// <summary>
        /// Use to remove the cached OcscConversation
        /// </summary>
        internal void removeCachedOcscConversation(string sipUri, string convId)
        {
            lock (ocscConversationsTable.SyncRoot)
            {
                ocscConversationsTable.Remove(sipUri + convId);
            }
        }

        internal void removeMostRecentlyActive(string uri)
        {
            lock (mostRecentlyActiveTable.SyncRoot)
            {
                mostRecentlyActiveTable.Remove(uri);
            }
        }

        /// <summary>
        /// Use to release all cached UserEndpoint.
        /// </summary>
        public void releaseAllUserEndpoints()
        {
            // With nothing cached, no callback would ever count down, so completion is signalled
            // directly.
            if (userEndpointsTable.Count == 0)
            {
                RtcShutdownHandler.Instance.releaseAllUserEndpointsDone();
            }
            else
            {
                // Seeded with the full count before any BeginTerminate, so a callback that
                // finishes early cannot reach zero first. Each endpoint decrements exactly once:
                // in the catch if BeginTerminate throws, otherwise in the callback. With 3
                // endpoints and one synchronous failure the counter goes from 3 to 2, then two
                // callbacks take it to 0, and the done signal fires once.
                userEndpointsCleanupCounter = new AtomicInteger(userEndpointsTable.Count);
                // Entries are not removed here, and the table keeps them after termination.
                foreach (DictionaryEntry dictionaryEntry in userEndpointsTable)
                {
                    try
                    {
                     ((ExtUserEndpoint)dictionaryEntry.Value).BeginTerminate(releaseCachedUserEndpointCompleted, dictionaryEntry.Value);
                    }
                    catch (Exception)
                    {
                        // if there's an exception, counting down for release
                        if (userEndpointsCleanupCounter.decrementAndGet() == 0)
                        {
                            RtcShutdownHandler.Instance.releaseAllUserEndpointsDone();
                        }
                    }
                } 
            }
        }

        /// <summary>
        /// Async endpoint terminate request callback
        /// </summary>
        private void releaseCachedUserEndpointCompleted(IAsyncResult result)
        {
            try
            {
               ((ExtUserEndpoint)result.AsyncState).EndTerminate(result);
            }
            catch (Exception)
            {
                // do nothing
            }
            finally
            {
                // Placed in finally so a failed EndTerminate still counts. Without this the done
                // signal would never fire.
                if (userEndpointsCleanupCounter.decrementAndGet() == 0)
                {
                    RtcShutdownHandler.Instance.releaseAllUserEndpointsDone();
                }
            }
        }

        /// <summary>
        /// Use to release all cached OcscConversations.
        /// </summary>
        public void releaseAllOcscConversations()
        {
            if (ocscConversationsTable.Count == 0)
            {
                RtcShutdownHandler.Instance.releaseAllOcscConversationsDone();
            }
            else
            {
                // Same once-per-entry counting as for endpoints.
                ocscConversationsCleanupCounter = new AtomicInteger(ocscConversationsTable.Count);
                foreach (DictionaryEntry dictionaryEntry in ocscConversationsTable)
                {
                    try
                    {
                        Conversation conversation = ((OcscConversation)dictionaryEntry.Value).conversation;
                        // The conversation is passed as the async state so the callback can call
                        // EndTerminate on it.
                        conversation.BeginTerminate(releaseCachedOcscConversationCompleted, conversation);
                    }
                    catch (Exception)
                    {
                        // if there's an exception, counting down for release
                        if (ocscConversationsCleanupCounter.decrementAndGet() == 0)
                        {
                            RtcShutdownHandler.Instance.releaseAllOcscConversationsDone();
                        }
                    }
                } 
            }
        }

        /// <summary>
        /// Async conversation terminate request callback.
        /// </summary>
        private void releaseCachedOcscConversationCompleted(IAsyncResult result)
        {
            try
            {
                ((Conversation)result.AsyncState).EndTerminate(result);
            }
            catch (Exception)
            {
                // do nothing
            }
            finally
            {
                if (ocscConversationsCleanupCounter.decrementAndGet() == 0)
                {
                    RtcShutdownHandler.Instance.releaseAllOcscConversationsDone();
                }
            }
        }

        /// <summary>
        /// Use to get the number of cached Conversations
        /// </summary>
        /// <returns>The number of cached Conversations</returns>
        public int getNumberOfConversations()
        {
            // Integer division: 5 cached entries report 2.
            return (ocscConversationsTableSynced.Count / 2);
        }

        /// <summary>
        /// Use to get the number of endpoints in use
        /// </summary>
        /// <returns>The number of endpoints in use</returns>
        public int getNumberOfUserEndpoints()
        {
            return (userEndpointsTableSynced.Count);
        }


        private static volatile RtcRequestHandler instance;

        private static Object syncRoot = new Object();

        private Hashtable userEndpointsTable;
        private Hashtable userEndpointsTableSynced;

        private Hashtable ocscConversationsTable;
        private Hashtable ocscConversationsTableSynced;

        private Hashtable mostRecentlyActiveTable;
        private Hashtable mostRecentlyActiveTableSynced;

        private AtomicInteger userEndpointsCleanupCounter;
        private AtomicInteger ocscConversationsCleanupCounter;
    }
}
