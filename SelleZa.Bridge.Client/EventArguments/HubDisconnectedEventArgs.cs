/*
 * Event data for HubClient.Disconnected. HubClient uses only the parameterless constructor, so
 * Error is null there.
 */
using System;

namespace SelleZa.Bridge.Client.EventArguments
{
	public class HubDisconnectedEventArgs : EventArgs
	{
		public Exception Error { get; }

		public HubDisconnectedEventArgs()
		{
		}

		public HubDisconnectedEventArgs(Exception error)
		{
			Error = error;
		}
	}
}
