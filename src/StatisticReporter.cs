using System;
using System.Reflection;
using System.Text;
using System.Threading;

namespace OCSConnector
{
    /// <summary>
    /// Counts the Statistics events and logs them, with the number of endpoints and
    /// conversations, once per interval.
    /// </summary>
    internal class StatisticReporter
    {
        private static volatile StatisticReporter instance;
        private static object syncInstance = new Object();

        private int[] counters = new int[Enum.GetValues(typeof(Statistics)).Length];
        private Timer timer;

        private StatisticReporter() { }

        public static StatisticReporter Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncInstance)
                    {
                        if (instance == null)
                        {
                            instance = new StatisticReporter();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Starts (or restarts) the report timer; an interval of 0 or less stops reporting.
        /// </summary>
        public void start(int intervalMs)
        {
            lock (this)
            {
                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }
                if (intervalMs > 0)
                {
                    timer = new Timer(report, null, intervalMs, intervalMs);
                }
            }
        }

        public void incrementStatistic(Statistics statistic)
        {
            Interlocked.Increment(ref counters[(int)statistic]);
        }

        /// <summary>
        /// Logs the counts of the past interval and resets them.
        /// </summary>
        private void report(object state)
        {
            StringBuilder sb = new StringBuilder("Statistics:");
            foreach (Statistics statistic in Enum.GetValues(typeof(Statistics)))
            {
                sb.Append(" " + statistic + "=" + Interlocked.Exchange(ref counters[(int)statistic], 0));
            }
            sb.Append(" USER_ENDPOINTS=" + RtcRequestHandler.Instance.getNumberOfUserEndpoints());
            sb.Append(" CONVERSATIONS=" + RtcRequestHandler.Instance.getNumberOfConversations());
            Logger.logInfo(MethodBase.GetCurrentMethod(), sb.ToString());
        }
    }
}
