/*
 * Keeps small pools of named pipes alive for the connector's event and configuration channels.
 * WriteOnlyPipeManager and DuplexPipeManager each fill a synchronized Hashtable with pipes named
 * from a base name plus a 1-based index. Each manager then runs a background thread that, every
 * five seconds, closes and drops unhealthy pipes and re-creates missing ones. Initialize must run
 * first, because it assigns the pool that Write, Stop and closePipes use. Stop ends the loop,
 * closes every pooled pipe under the pool's lock and aborts the thread. EventPipeManager and
 * ConfigPipeManager only fix the base name and, for the duplex case, the handler given to each
 * ServerNamedPipe.
 */
namespace OCSConnector
{
    using System;
    using System.Collections;
    using System.Threading;
    using System.Reflection;

    internal class WriteOnlyPipeManager
    {
        /// <summary>
        /// Only one pipe is created at start-up, because createPipes loops to this constant rather
        /// than to numberPipes.
        /// </summary>
        private const int NUMBER_PIPES = 1;

        private string basePipeName;
        /// <summary>
        /// Synchronized wrapper over _pipePool, keyed by pipe name; it is null until Initialize
        /// assigns it.
        /// </summary>
        private Hashtable pipePool;
        private Thread mainThread;
        /// <summary>
        /// Underlying table; the code reaches it only through the pipePool wrapper, whose SyncRoot
        /// is the object Stop locks.
        /// </summary>
        private Hashtable _pipePool = new Hashtable();

        /// <summary>
        /// Number of indices the monitor loop checks; the constructor sets it to NUMBER_PIPES and
        /// nothing in this class changes it.
        /// </summary>
        public int numberPipes { get; internal set; }
        public bool listen { get; set; }

        public WriteOnlyPipeManager(string pipeName)
        {
            basePipeName = pipeName;
            numberPipes = NUMBER_PIPES;
        }

		public void Initialize()
		{
			// listen is set before the thread starts, so the first loop test in start passes.
			listen = true;
            this.pipePool = Hashtable.Synchronized(_pipePool);
			// The first pool is filled on the caller's thread, so the pipe exists before
			// Initialize returns and before the monitor's first pass.
			createPipes();
			//start main loop for pipe manager which creates pipes when needed
			mainThread = new Thread(new ThreadStart(start));
			// A background thread does not keep the process alive when it exits.
			mainThread.IsBackground = true;
			mainThread.Name = basePipeName + " WriteOnlyPipeManager Thread";
			mainThread.Start();

            // Blocks the caller for one second after the thread starts, before the start is
            // logged.
            Thread.Sleep(1000);
            Logger.logInfo(System.Reflection.MethodBase.GetCurrentMethod(), mainThread.Name + " started");
		}

		private void createPipes() 
		{
            for (int i = 0; i < NUMBER_PIPES; i++) {
                // Names are the base plus a 1-based index, e.g. OCSConnectorEventPipe1 for
                // EventPipeManager; Write and start rebuild the same keys.
                string pipeName = basePipeName + (i+1);

                WriteOnlyNamedPipe wPipe = new WriteOnlyNamedPipe(pipeName);
                Logger.logInfo(MethodBase.GetCurrentMethod(), "New pipe " + wPipe.fullPipeName + " created");
				// Hashtable.Add throws ArgumentException for a name already present, so calling
				// createPipes again on the same pool would fail.
				pipePool.Add(pipeName, wPipe);
            }
        }

        /// <summary>
        /// Write to all the created write-only named pipes
        /// </summary>
        /// <param name="msg"></param>
        public void Write(string msg)
        {
			//The JBoss event channel could not handle some weird character like ""e280a8". Need to escape these charactres!
			string newMsg = "";
			// Escapes each character in the ranges below as a backslash, u and four hex digits,
			// and copies every other character unchanged; an empty message yields an empty string,
			// and a null one throws on msg.Length.
			for(int i = 0; i < msg.Length; i++) {
				char ch = msg[i];
				// Escaped ranges are characters below 32, code points 128 to 159, and 0x2000 to
				// 0x20FF; everything else passes through, including 160 to 0x1FFF.
				if((ch < 32) || ((ch >= 128) && (ch < 160)) || ((ch >= 0x2000) && (ch < 0x2100))) {
					int code = System.Convert.ToInt32(ch);
					string hex = "000" + string.Format("{0:X}", code);
					newMsg += "\\u" + hex.Substring(hex.Length - 4);
				}
				else {
					newMsg += ch;
				}
			}

            //Only write to the first pipe. While the pool is recycling it, there is no client to write to.
            WriteOnlyNamedPipe wPipe = (WriteOnlyNamedPipe)pipePool[basePipeName + 1];
            // The Hashtable indexer returns null for a missing key instead of throwing. The
            // message is therefore dropped here between the monitor removing an unhealthy pipe and
            // adding its replacement on its next pass.
            if (wPipe == null)
            {
                Logger.logDev(MethodBase.GetCurrentMethod(), "No pipe {0} in the pool, event dropped", basePipeName + 1);
                return;
            }
            wPipe.write(newMsg);
        }

        /// <summary>
        /// Monitor loop run on mainThread: each pass visits every index up to numberPipes, then
        /// sleeps five seconds. An unhealthy pipe is removed and closed on one pass, and its name
        /// is re-created only on the following pass, about five seconds later. Any exception ends
        /// the loop for good; the finally block logs the exit, and nothing restarts the thread.
        /// </summary>
        private void start()
        {
            try
            {
                while (listen)
                {
                    for (int i = 0; i < numberPipes; i++)
                    {
                        String pipeName = basePipeName + (i + 1);
                        // If pool still contains a pipe that is done (because of client quitting), recycle it
                        if (pipePool.ContainsKey(pipeName))
                        {
                            WriteOnlyNamedPipe wPipe = ((WriteOnlyNamedPipe)pipePool[pipeName]);
                            if (!wPipe.isHealthy())
                            {
                                // Removing before closing means later Write calls no longer find
                                // the pipe.
                                pipePool.Remove(pipeName);
                                wPipe.close();
								Logger.logDebug(MethodBase.GetCurrentMethod(), "Closed pipe instance " + pipeName + " removed from pipe pool");
                            }
                        }
                        else
                        {
                            WriteOnlyNamedPipe wPipe = new WriteOnlyNamedPipe(pipeName);
                            pipePool.Add(pipeName, wPipe);
							Logger.logInfo(System.Reflection.MethodBase.GetCurrentMethod(), "New pipe {0} created", wPipe.fullPipeName);
						}
                    }
                    Thread.Sleep(5000);
                }
            }
            catch (Exception e)
            {
				Logger.logError(System.Reflection.MethodBase.GetCurrentMethod(), "Write-only pipe manager unexpected exception: " + e.Message);
            }
            finally
            {
				Logger.logError(System.Reflection.MethodBase.GetCurrentMethod(), "Write-only pipe manager exited");
            }
        }

		/// <summary>
		/// Closes every pooled pipe but leaves them in the pool and the monitor thread running. It
		/// walks the pool without taking SyncRoot, and an exception from any pipe stops the walk,
		/// leaving later pipes open, and is only logged at debug level.
		/// </summary>
		public void closePipes()
		{
			Logger.logInfo(System.Reflection.MethodBase.GetCurrentMethod(), "Write-only pipe manager is closing pipes ...");
			try
			{
				foreach (DictionaryEntry de in pipePool)
				{
					WriteOnlyNamedPipe wPipe = (WriteOnlyNamedPipe)de.Value;
					Logger.logDebug(MethodBase.GetCurrentMethod(), "Closing pipe " + wPipe.fullPipeName);
					wPipe.close();
				}
			}
			catch (Exception e)
			{
				Logger.logDebug(MethodBase.GetCurrentMethod(), "Exception when closing pipe - " + e);
			}
		}

        /// <summary>
        /// Shutdown order: clear listen, close and drop every pooled pipe while holding the pool's
        /// lock, then abort mainThread. Aborting raises ThreadAbortException inside start, where it
        /// reaches the catch and finally blocks. Errors, including a null pool when Initialize
        /// never ran, are caught and logged at dev level.
        /// </summary>
        public void Stop ()
        {
			Logger.logInfo(System.Reflection.MethodBase.GetCurrentMethod(), "Write-only pipe manager is shutting down ...");
            listen = false;
			try
			{
				// The monitor thread may still add or remove a pipe; the lock keeps it out while the pool is walked.
				lock (pipePool.SyncRoot)
				{
					foreach (DictionaryEntry de in pipePool)
					{
						WriteOnlyNamedPipe wPipe = (WriteOnlyNamedPipe)de.Value;
						Logger.logDebug(MethodBase.GetCurrentMethod(), "Stopping/closing pipe " + wPipe.fullPipeName);
						wPipe.close();
					}
					// Clearing inside the lock leaves the pool empty, so a later Write logs a
					// dropped event and does not use a closed pipe.
					pipePool.Clear();
				}
				Logger.logDev(MethodBase.GetCurrentMethod(), "Aborting " + mainThread.Name);
				mainThread.Abort();
			}
			catch (Exception e)
			{
				Logger.logDev(MethodBase.GetCurrentMethod(), "Write-only pipe manager exception during shutdown: " + e);
			}
		}
    }

    /// <summary>
    /// This class specializes a WriteOnlyPipeManager for the OCSConnector event channel.    /// </summary>
    internal class EventPipeManager: WriteOnlyPipeManager 
    {
        public EventPipeManager() : base("OCSConnectorEventPipe") 
        {
        }
    }

    /// <summary>
    /// This class handles communications between the messages bridge and its client thread.
    /// In design pattern terms, this is the "data" object, via the singleton object "handling" object.
    /// </summary>
    internal class DuplexPipeManager
    {
        /// <summary>
        /// Default pool size; unlike the write-only manager, both createPipes and start use
        /// numberPipes, which setNumberOfPipes can change.
        /// </summary>
        private const int NUMBER_PIPES = 1;

        private string basePipeName;
        /// <summary>
        /// Shared by every ServerNamedPipe this manager creates, including the replacements made by
        /// start.
        /// </summary>
        private ServerPipeRequestHandler requestHandler;

        /// <summary>
        /// Public synchronized wrapper over _pipePool, assigned in Initialize.
        /// </summary>
        public Hashtable pipePool;
        private int numberPipes;
        private Thread mainThread;

        public bool listen { get; set; }
        private Hashtable _pipePool = new Hashtable();


        public DuplexPipeManager(string pipeName, ServerPipeRequestHandler requestHandler)
        {
            basePipeName = pipeName;
            this.requestHandler = requestHandler;
            numberPipes = NUMBER_PIPES;
        }

        /// <summary>
        /// Affects the initial pool only if called before Initialize; a later call changes how many
        /// indices the monitor checks on its next pass. Lowering it leaves pipes with higher
        /// indices in the pool, unchecked by the loop, until Stop closes them.
        /// </summary>
        public void setNumberOfPipes(int numberPipes)
        {
            this.numberPipes = numberPipes;
        }

        public void Initialize()
        {
            listen = true;
            this.pipePool = Hashtable.Synchronized(_pipePool);
            createPipes();
            //start main loop for pipe manager which creates pipes when needed
            mainThread = new Thread(new ThreadStart(start));
            mainThread.IsBackground = true;
            mainThread.Name = basePipeName + " DuplexPipeManager Thread";
            mainThread.Start();
            // Same one-second pause as the write-only manager; the start is then logged at debug
            // level only.
            Thread.Sleep(1000);
            if (Logger.logLevel >= Logger.DEBUG_LEVEL)
            {
                Logger.logDebug(System.Reflection.MethodBase.GetCurrentMethod(), "{0} started", mainThread.Name);
            }
        }

        private void createPipes()
        {
            // With numberPipes of 3 and ConfigPipeManager's base name, this creates
            // OCSConnectorConfigPipe1 to OCSConnectorConfigPipe3, each with the shared handler.
            for (int i = 0; i < numberPipes; i++)
            {
                string pipeName = basePipeName + (i + 1);
                ServerNamedPipe sPipe = new ServerNamedPipe(pipeName, requestHandler);
                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                {
                    Logger.logDebug(System.Reflection.MethodBase.GetCurrentMethod(), "New pipe {0} created", pipeName);
                }               
                pipePool.Add(pipeName, sPipe);
            }
        }

        /// <summary>
        /// Same recycling loop as WriteOnlyPipeManager.start over ServerNamedPipe instances: a dead
        /// pipe is removed and closed on one pass and re-created with requestHandler on the next.
        /// On an exception the message is logged at debug level, the stack trace goes to the
        /// console, and the loop does not restart.
        /// </summary>
        private void start()
        {
            try
            {
                while (listen)
                {
                    for (int i = 0; i < numberPipes; i++)
                    {
                        String pipeName = basePipeName + (i + 1);
                        // If pool still contains a pipe that is done (because of oneConn
                        // disabled or if the pool algorithm changes), remove it and recycle it
                        if (pipePool.ContainsKey(pipeName))
                        {
                            ServerNamedPipe sPipe = ((ServerNamedPipe)pipePool[pipeName]);
                            if (!sPipe.isHealthy())
                            {
                                pipePool.Remove(pipeName);
                                sPipe.close();
                                if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                                {
                                    Logger.logDebug(System.Reflection.MethodBase.GetCurrentMethod(), "Closed pipe instance {0} removed from pipe pool", pipeName);
                                }
                            }
                        }
                        else
                        {
                            ServerNamedPipe sPipe = new ServerNamedPipe(pipeName, requestHandler);
                            pipePool.Add(pipeName, sPipe);
                            if (Logger.logLevel >= Logger.DEBUG_LEVEL)
                            {
                                Logger.logDebug(System.Reflection.MethodBase.GetCurrentMethod(), "New pipe {0} created", pipeName);
                            }
                        }
                    }
                    Thread.Sleep(5000);
                }
            }
            catch (Exception e)
            {
                Logger.logDebug(System.Reflection.MethodBase.GetCurrentMethod(), "Duplex pipe manager unexpected exception: " + e.Message);
                Console.WriteLine(e.StackTrace);
            }
            finally
            {
                Logger.logError(MethodBase.GetCurrentMethod(), "Duplex pipe manager exited");
            }
        }

        /// <summary>
        /// Mirrors WriteOnlyPipeManager.Stop: it ends the loop, closes and clears every server pipe
        /// under the pool's lock, then aborts the monitor thread; exceptions are only logged.
        /// </summary>
        public void Stop()
        {
			Logger.logInfo(MethodBase.GetCurrentMethod(), "Duplex pipe manager is shutting down ...");
            listen = false;
			try
			{
				// The monitor thread may still add or remove a pipe; the lock keeps it out while the pool is walked.
				lock (pipePool.SyncRoot)
				{
					foreach (DictionaryEntry de in pipePool)
					{
						ServerNamedPipe sPipe = (ServerNamedPipe)de.Value;
						Logger.logDebug(MethodBase.GetCurrentMethod(), "Stopping/closing server pipe " + sPipe.fullPipeName);
						sPipe.close();
					}
					pipePool.Clear();
				}
				Logger.logDev(MethodBase.GetCurrentMethod(), "Aborting " + mainThread.Name);
				mainThread.Abort();
			}
			catch (Exception e)
			{
				Logger.logDev(MethodBase.GetCurrentMethod(), "Duplex pipe manager exception during shutdown" + e);
			}
        }
    }

    /// <summary>
    /// This class specializes a DuplexPipeManager for the OCSConnector configuration channel.    /// </summary>
    internal class ConfigPipeManager : DuplexPipeManager 
    {        
        /// <summary>
        /// Every config pipe dispatches its requests to the single handler returned by
        /// ConfigRequestHandler.getInstance().
        /// </summary>
        public ConfigPipeManager() : base("OCSConnectorConfigPipe", ConfigRequestHandler.getInstance())
        {
        }
    }
    
}
