/*
 * Client-side connection state reported by HubClient; Disconnected has the implicit value 1.
 */
namespace SelleZa.Bridge.Client
{
	public enum ClientState
	{
		Connected = 0,
		Disconnected
	}
}
