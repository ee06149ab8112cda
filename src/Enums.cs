namespace OCSConnector
{
	internal enum Command
	{
		RESTART = 0,
		SERVICE_SHUTDOWN = 1,
		HA_SHUTDOWN = 2,
		BCS_SHUTDOWN_HOOK = 3,
		HEARTBEAT_RELATED_SHUTDOWN = 4,
	}

	public enum ContactChangedEventType
	{
		ContactAdded = 0,
		ContactRemoved = 1,
		ContactModified = 2,
	}

	/// <summary>
	/// Counters passed to StatisticReporter; MESSAGE_RECEIVED and MESSAGE_SENT are raised in the
	/// messaging handlers.
	/// </summary>
	internal enum Statistics
	{
		MESSAGE_RECEIVED = 0,
		MESSAGE_SENT = 1,
		PRESENCE_UPDATE = 2,
		PRESENCE_NOTIF = 3,
		SUCCESSFUL_LOGIN = 4,
		LOGOUT = 5,
		FAILED_LOGIN = 6,
	}

	public enum TrustedServiceChangedEventType
	{
		TrustedServiceAdded = 0,
		TrustedServiceRemoved = 1,
		ApplicationPoolRemoved = 2,
	}

	/// <summary>
	/// Error code of the send-message handler's exception replies; the other handlers use 2 for
	/// the same InvalidConversationException.
	/// </summary>
	internal enum TargetThread
	{
		MAIN = 2,
	}
}
