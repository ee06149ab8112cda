using System;
using System.Diagnostics;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.Management;
using System.ServiceModel.Web;
using System.Threading;

namespace OCSConnector {

/// <summary>
/// Monitors the parent process for changes and heartbeats the back channel to the master.
/// </summary>
internal class MasterSlaveHandler {
    #region Singleton
    /// <summary>
    /// volatile plus the second null check inside the lock ensure a single instance even when
    /// threads race on first access.
    /// </summary>
    private static volatile MasterSlaveHandler instance;
    private static object syncInstance = new Object();
    private MasterSlaveHandler() {}

    /// <summary>
    /// Singleton: user Singleton
    /// </summary>
    public static MasterSlaveHandler Instance {
        get {
            if (instance == null) {
                lock(syncInstance) {
                    if(instance == null) {
                        instance = new MasterSlaveHandler();
                    }
                }
            }
            return instance;
        }
    }
    #endregion Singleton endregion

    [DataContract]
    internal class JsonEvent_heartbeat: JsonEventCallback_Base {
        public JsonEvent_heartbeat() {
            this.eventName = "";
            this.sipUri = "heartbeat";
        }
    }

    #region members
    private Process parentProcess;
    private int parentMonitorIntervalMs;
    private string heartbeatEventValue;
    private string heartbeatReturnValue;
    private bool parentProcessAlive = true;
    #endregion

    /// <summary>
    /// Looks up the id of the parent process via WMI
    /// </summary>
    /// <returns>the parent process id, or 0 if it cannot be determined</returns>
    private int getParentProcessId() {
       // 0 doubles as "not found", and monitorParentProcess then skips monitoring.
       int parentProcessId = 0;
       Process currentProcess = Process.GetCurrentProcess();
       ManagementObject mo = null;
       try {
          mo = new ManagementObject("win32_process.handle='" + currentProcess.Id.ToString() + "'");
          mo.Get();
          parentProcessId = System.Convert.ToInt32(mo["ParentProcessId"]);
          Logger.logInfo("Parent process id=" + parentProcessId);
       } catch(Exception e) {
          Logger.logWarning("Cannot get parent process id " + e.Message);
       } finally {
          if (mo != null) mo.Dispose();
       }
       return parentProcessId;
    }

    #region process monitoring
    /// <summary>
    /// thread body to monitor parent process
    /// </summary>
    private void monitorParent() {
        // The first check comes only after a full sleep. An exit is seen at most one interval
        // after it happens.
        do {
            Thread.Sleep(parentMonitorIntervalMs);
        } while (!this.parentProcess.HasExited);

        // Cleared before cleanup, so isParentProcessAlive already reports false while shutdown
        // runs.
        parentProcessAlive = false;
        RtcShutdownHandler.Instance.cleanup(RtcShutdownHandler.STATUS_SELF_KILLED);
    }
    /// <summary>
    /// Starts the monitor in the background
    /// </summary>
    /// <param name="monitorIntervalMs">sleep time between checks</param>
    public void monitorParentProcess(int monitorIntervalMs)
    {
        int parentProcessId = getParentProcessId();
        if (parentProcessId != 0) {
            try {
                // GetProcessById throws if that process has already exited. The catch below leaves
                // monitoring off in that case.
                parentProcess = Process.GetProcessById(parentProcessId);
                if (parentProcess != null) {
                    parentMonitorIntervalMs = monitorIntervalMs;
                    Thread monitorThread = new Thread(monitorParent);
                    monitorThread.IsBackground = true;
                    monitorThread.Start();
                }
            } catch(Exception ex) {
                Logger.logWarning("Cannot start monitoring parent process " + ex.Message);
            }
        }

        // Built whether or not monitoring started. receivedHeartbeat sends these values, and both
        // are null until this method has run.
        heartbeatEventValue = JsonUtil.serializeToJsonString(new JsonEvent_heartbeat());
        heartbeatReturnValue = JsonUtil.serializeToJsonString(new JsonMethodReturnValue_Normal("echo", 0));
    }
    #endregion

    #region json operations
    /// <summary>
    /// Checks if the monitored parent process is alive.
    /// </summary>
    /// <returns>true or false</returns>
    public bool isParentProcessAlive() {
        return parentProcessAlive;
    }

    /// <summary>
    /// backchannel to JBOSS
    ///       public method called via reflection with json format parameter
    /// </summary>
    /// <param name="jsonParams">empty json object</param>
    /// <returns>json object indicating success</returns>
    public string receivedHeartbeat(string jsonParams)
    {
        if (Logger.isLogEnabled(Logger.DEBUG_LEVEL) && Logger.isVerboseEnabled(Logger.VERBOSE_ULTRA)) {
            Logger.logDebug("Heartbeat sent back");
        }
        // The heartbeat is answered twice: once as an event on the event pipe and once as this
        // method's return value.
        UcmaProxy.eventChannel.Write(heartbeatEventValue);

        return heartbeatReturnValue;
    }
    #endregion
}
}
