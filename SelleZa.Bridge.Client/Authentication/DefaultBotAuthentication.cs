/*
 * Holds a value that PasswordManager derives from the password and client id at construction, plus
 * an access token that can be replaced later. Passwords and tokens are checked against these with
 * a comparison whose work depends on the supplied string's length, not on where the first mismatch
 * is.
 */
using SelleZa.Bridge.Domain.Authentication;

namespace SelleZa.Bridge.Client.Authentication
{
	public class DefaultBotAuthentication : IAuthenticationProvider
	{
		private readonly string _passwordHash;
		private string _token;

		public DefaultBotAuthentication(string password, string token, string clientId)
		{
			_token = token;

			var passwordManager = new PasswordManager();
			_passwordHash = passwordManager.HashPassword(password, clientId);
		}

		public bool CheckPassword(string password)
		{
			return FixedTimeEquals(_passwordHash, password);
		}

		public string GetToken()
		{
			return _token;
		}

		/// <summary>
		/// Replaces the token that later CheckToken and GetToken calls use.
		/// </summary>
		public void UpdateToken(string token)
		{
			_token = token;
		}

		public bool CheckToken(string accessToken)
		{
			return FixedTimeEquals(_token, accessToken);
		}

		/// <summary>
		/// Returns true only for equal strings, and with a null on either side only when both are
		/// null. The length XOR seeds diff, and the modulo keeps reads of expected in range; for
		/// example, expected "ab" and actual "abc" start at 2^3=1, so the result is false.
		/// </summary>
		private static bool FixedTimeEquals(string expected, string actual)
		{
			if (expected == null || actual == null)
			{
				return expected == actual;
			}

			int diff = expected.Length ^ actual.Length;
			for (int i = 0; i < actual.Length; i++)
			{
				diff |= actual[i] ^ expected[i % System.Math.Max(expected.Length, 1)];
			}

			return diff == 0 && expected.Length == actual.Length;
		}
	}
}
