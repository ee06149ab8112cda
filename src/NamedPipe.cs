using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Threading;

namespace OCSConnector
{
    /// <summary>
    /// Server end of a named pipe that carries one JSON object per UTF-8 line. Several instances of
    /// one name may exist at once, because a restart or a new configuration creates the pipes again
    /// while the old ones may still be open.
    /// </summary>
    internal class NamedPipe
    {
        internal String fullPipeName;
        internal NamedPipeServerStream pipeServer;
        // Set once a client has connected; isHealthy then follows the connection.
        internal bool connectionWithOtherEndInitialized = false;

        private StreamReader reader;
        private StreamWriter writer;

        internal NamedPipe(String name)
            : this(name, PipeDirection.InOut)
        {
        }

        internal NamedPipe(String name, PipeDirection direction)
        {
            fullPipeName = @"\\.\pipe\" + name;
            pipeServer = new NamedPipeServerStream(name, direction, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.None, UcmaProxy.MAX_PIPE_DATA_SIZE, UcmaProxy.MAX_PIPE_DATA_SIZE);
        }

        /// <summary>
        /// Blocks until a whole line has arrived; null once the client has closed its end.
        /// </summary>
        internal String readPipe()
        {
            if (reader == null)
            {
                reader = new StreamReader(pipeServer, new UTF8Encoding(false), false, UcmaProxy.MAX_PIPE_DATA_SIZE);
            }
            return reader.ReadLine();
        }

        internal void writePipe(String msg)
        {
            if (writer == null)
            {
                writer = new StreamWriter(pipeServer, new UTF8Encoding(false), UcmaProxy.MAX_PIPE_DATA_SIZE);
            }
            writer.Write(msg + "\n");
            writer.Flush();
        }
    }

    /// <summary>
    /// The event pipe: the server end that the parent process connects to and reads.
    /// </summary>
    internal class WriteOnlyNamedPipe : NamedPipe
    {
        internal WriteOnlyNamedPipe(String name)
            : base(name, PipeDirection.Out)
        {
            Thread connectThread = new Thread(new ThreadStart(waitForClient));
            connectThread.IsBackground = true;
            connectThread.Name = "Pipe Thread " + fullPipeName;
            connectThread.Start();
        }

        private void waitForClient()
        {
            try
            {
                pipeServer.WaitForConnection();
                connectionWithOtherEndInitialized = true;
                Logger.logDebug(MethodBase.GetCurrentMethod(), "Client connected to {0}", fullPipeName);
            }
            catch (Exception e)
            {
                Logger.logDev(MethodBase.GetCurrentMethod(), "No client connected to {0}: {1}", fullPipeName, e.Message);
            }
        }

        /// <summary>
        /// Writes one event. Writers are serialised; an event written while no client is connected
        /// is dropped, and a failed write closes the pipe so that the manager offers a new one.
        /// </summary>
        internal void write(String msg)
        {
            lock (this)
            {
                if (pipeServer == null || !connectionWithOtherEndInitialized)
                {
                    Logger.logDev(MethodBase.GetCurrentMethod(), "No client on {0}, event dropped", fullPipeName);
                    return;
                }
                try
                {
                    writePipe(msg);
                }
                catch (Exception e)
                {
                    Logger.logDebug(MethodBase.GetCurrentMethod(), "Writing to {0} failed, closing it: {1}", fullPipeName, e.Message);
                    close();
                }
            }
        }

        internal bool isHealthy()
        {
            lock (this)
            {
                return pipeServer != null && (!connectionWithOtherEndInitialized || pipeServer.IsConnected);
            }
        }

        internal void close()
        {
            lock (this)
            {
                if (pipeServer != null)
                {
                    pipeServer.Close();
                    pipeServer.Dispose();
                    pipeServer = null;
                }
            }
        }
    }
}
