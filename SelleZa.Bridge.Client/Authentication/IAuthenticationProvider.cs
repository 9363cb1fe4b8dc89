/*
 * HubClient uses this contract to check a password on token requests, check the token on its other
 * hub requests, and hand out the current token.
 */
namespace SelleZa.Bridge.Client.Authentication
{
	public interface IAuthenticationProvider
	{
		bool CheckPassword(string password);
		bool CheckToken(string accessToken);
		string GetToken();
	}
}
