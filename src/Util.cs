/*
 * Holds a check of the server version reported in a SIP response and a lock-guarded integer
 * counter. The check reads the first SERVER signalling header, logs the outcome and returns
 * whether that version is supported.
 */
using System;
using Microsoft.Rtc.Signaling;
using System.Reflection;
using Microsoft.Win32;
namespace OCSConnector {
    class UcmaUtil
    {
        /// <summary>
        /// Returns true only when the first header named SERVER, compared through ToUpper, contains
        /// RTC/3.5, RTC/4.0 or RTC/5.0. RTC/3.0 and RTC/2.0 are named in the log but return false.
        /// For example, RTC/4.0 sets result, and sets versionMatched when the subtype is
        /// MS_LYNC_2010. With no SERVER header, the error names an unknown version.
        /// </summary>
        internal static bool isCommunicationsServerSupported(SipResponseData responseData)
        {
            bool result = false;
			bool versionMatched = false;		//versionMatched means the specified subtype from installation maches the OCS backend version
			string serverVersion = "an unknown version of Communications Server";
            foreach (SignalingHeader header in responseData.SignalingHeaders)
            {
                if ("SERVER".Equals(header.Name.ToUpper()))
                {
                    if (header.GetValue().Contains("RTC/3.0"))
                    {
                        serverVersion = "OCS 2007 (R1)";
                        if (UcmaProxy.property_imsubtype == subType.OCS_2007_R1)
                        {
                            versionMatched = true;
                        }
                    }
                    else if (header.GetValue().Contains("RTC/3.5"))
                    {
                        serverVersion = "OCS 2007 R2";
                        result = true;
						if (UcmaProxy.property_imsubtype == subType.OCS_2007_R2)
						{
							versionMatched = true;
						}
                    }
					else if (header.GetValue().Contains("RTC/4.0"))
					{
						serverVersion = "OCS 2010";
						result = true;
						if (UcmaProxy.property_imsubtype == subType.MS_LYNC_2010)
						{
							versionMatched = true;
						}
					}
					else if (header.GetValue().Contains("RTC/5.0"))
					{
						serverVersion = "Lync 2013";
						result = true;
						if (UcmaProxy.property_imsubtype == subType.MS_LYNC_2013)
						{
							versionMatched = true;
						}
					}
                    else if (header.GetValue().Contains("RTC/2.0"))
                    {
                        serverVersion = "LCS 2005";
						if (UcmaProxy.property_imsubtype == subType.LCS_2005)
						{
							versionMatched = true;
						}
                    }
                    break;
                }
            }
			// The mismatch warning is logged only when property_version is null.
			if (!versionMatched && UcmaProxy.property_version == null)		//if the specified backend version is 'null' (Not tested yet)
			{
				Logger.logWarning(MethodBase.GetCurrentMethod(), UcmaProxy.property_imdisplayname + " OCSConnector" + " is connected to a different backend server version then what was specified during installation");
			}
			if (result == true)		//if connected to a supported backend version
			{
			Logger.logDev(MethodBase.GetCurrentMethod(), UcmaProxy.property_imdisplayname + " OCSConnector" + " is connected to " + serverVersion);
			}
			else
			{
				Logger.logError(MethodBase.GetCurrentMethod(), UcmaProxy.property_imdisplayname + " OCSConnector" + " is connected to " + serverVersion + " and is not supported");
			}
            return result;
        }
    }

    /// <summary>
    /// Counter whose updates run under a private lock; RtcRequestHandler seeds it with the number
    /// of pending terminations and calls its done handler when a decrement returns 0.
    /// </summary>
    class AtomicInteger
    {
        int counter;
        object syncObject;
        public AtomicInteger()
        {
            counter = 0;
            syncObject = new Object();
        }
        public AtomicInteger(int counter)
        {
            this.counter = counter;
            syncObject = new Object();
        }
        /// <summary>
        /// Returns the new total read inside the lock, so concurrent callers each see a distinct
        /// result; totals can go below zero, e.g. 1 decremented twice returns 0 then -1.
        /// </summary>
        public int decrementAndGet(int value)
        {
            int ret;
            lock (syncObject)
            {
                counter -= value;
                ret = counter;
            }
            return ret;
        }
        public int decrementAndGet()
        {
            return decrementAndGet(1);
        }

        public int incrementAndGet(int value)
        {
            int ret;
            lock (syncObject)
            {
                counter += value;
                ret = counter;
            }
            return ret;
        }
        public int incrementAndGet()
        {
            return incrementAndGet(1);
        }

        public int getValue()
        {
            return counter;
        }
        /// <summary>
        /// Swaps atomically: with counter 5, getAndSet(0) returns 5 and leaves 0.
        /// </summary>
        public int getAndSet(int newValue)
        {
            int oldValue;
            lock (syncObject)
            {
                oldValue = counter;
                counter = newValue;
            }
            return oldValue;
        }
    }
}
