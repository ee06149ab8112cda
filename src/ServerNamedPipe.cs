using System;
using System.Threading;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;
using System.IO.Pipes;

namespace OCSConnector
{
    /**
     * Eventpipe used for sending events (e.g. instant message notifications) and responses to methodpipe requests to the ocsconnector(java).
     */
    class ServerNamedPipe : NamedPipe
    {
        // if true, the pipe will continue to listen for requests, if false, it stops and can be reclaimed by the clean-up service
        internal bool listen = true;

        // separate thread where the pipe is constantly checking for incoming text
        internal Thread pipeThread;

        // the handler which will take care of incoming json payload and select the proper action
        private ServerPipeRequestHandler requestHandler;




        /**
         * Initialize the named pipe with a name and a handler
         */
        internal ServerNamedPipe(String name, ServerPipeRequestHandler requestHandler)
            : base(name)
        {
            this.requestHandler = requestHandler;

            pipeThread = new Thread(new ThreadStart(PipeListener));
            pipeThread.IsBackground = true;
            pipeThread.Name = "Pipe Thread " + fullPipeName;

            // spin up the thread that listens for requests and responds to each method
            pipeThread.Start();


        }

        /**
         * Function running in a separate thread and listens for requests
         */
        private void PipeListener()
        {
            // Counts consecutive empty reads so a closed or broken peer does not make the loop
            // spin forever.
            int emptyCount = 0;
            try
            {
                // Blocks this thread until a client connects; nothing is read before that.
                pipeServer.WaitForConnection();
                // After this, isHealthy follows the live connection state instead of reporting
                // healthy for a pipe that is still waiting.
                connectionWithOtherEndInitialized = pipeServer.IsConnected;

                listen = true;
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                {
                    Logger.logDebug(System.Reflection.MethodBase.GetCurrentMethod(), "New {0} started", fullPipeName);
                }


                while (listen)
                {
                    // read request
                    String requestJson = readPipe();

                    if (requestJson == null || requestJson.Length <= 0)
                    {
                        // Eleven empty reads in a row end the loop; any non-empty read resets the
                        // count.
                        if (++emptyCount > 10)
                        {

                            if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                            {
                                Logger.logDebug(System.Reflection.MethodBase.GetCurrentMethod(), "Pipe " + fullPipeName + ": Null spin loop detected");
                            }

                            break;

                        }
                        continue;
                    }

                    emptyCount = 0;

                    // hand the request to the request handler, which invokes the method it names
                    String responseJson = requestHandler.HandleRequest(requestJson);

                    // return the response
                    writePipe(responseJson);
                }
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                {
                    Logger.logDebug(System.Reflection.MethodBase.GetCurrentMethod(), "Pipe {0}: terminated listening", fullPipeName);
                }
            }
            catch (ThreadAbortException tae)
            {
                Logger.logDev(System.Reflection.MethodBase.GetCurrentMethod(), "ThreadAbortException for " + fullPipeName + " - " + tae.Message);

            }
            catch (System.Threading.ThreadStateException tse)
            {
                Logger.logDev(System.Reflection.MethodBase.GetCurrentMethod(), "ThreadStateException for " + fullPipeName + " - " + tse.Message);

            }
            catch( Exception e)
            {
                Logger.logError(System.Reflection.MethodBase.GetCurrentMethod(), "Exception for " + fullPipeName + " - " + e.GetType() + ": " + e.Message);
                Console.WriteLine(e.StackTrace);
            }
            finally
            {
                Logger.logDebug(System.Reflection.MethodBase.GetCurrentMethod(), "Closing ServerNamedPipe " + fullPipeName);
                // Runs on every exit path, so the pipe is released even after an exception.
                this.close();
            }
        }

        
        /**
         * Cleanup stream and thread
         */
        internal void close()
        {
            // Cleared first so a loop that is still running stops at its next check.
            listen = false;

            // A null check makes repeated close calls harmless; the listener's finally block calls
            // close as well.
            // The manager's Stop and the listener's finally may close at once, so the check and
            // the release are locked; the Abort below stays outside the lock.
            lock (this)
            {
                if (pipeServer != null)
                {
                    pipeServer.Close();
                    pipeServer.Dispose();
                    pipeServer = null;
                }
            }

            // double-up on interrupting the thread (listener blocks on readPipe if no (new) data, so "Listen" may not be checked)
            pipeThread.Abort();
        }

        /**
         * Is this pipe in a status where we should use it, or is it dysfunctional?
         */
        internal bool isHealthy()
        {
            // A pipe that has not been connected yet counts as healthy; once it has been
            // connected, it is healthy only while the client stays connected.
            bool isHealthy = true;
            if (pipeServer == null)
            {
                isHealthy = false;
            }
            else if (connectionWithOtherEndInitialized)
            {
                isHealthy = pipeServer.IsConnected;
            }

            return isHealthy;
        }



    }
}
