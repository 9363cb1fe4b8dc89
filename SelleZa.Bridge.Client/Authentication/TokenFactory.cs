/*
 * Builds an HMAC-SHA256-signed JWT that always carries an nbf claim set to DateTime.UtcNow.Ticks,
 * then any string claims the caller supplies.
 */
using System.Collections.Generic;
using System;
using JWT.Algorithms;
using JWT.Builder;

namespace SelleZa.Bridge.Client.Authentication
{
	public class TokenFactory
	{
		public string Create(string secret, Dictionary<string, string> claims = null)
		{
			var builder = JwtBuilder.Create()
									.WithAlgorithm(new HMACSHA256Algorithm())
									.AddClaim("nbf", DateTime.UtcNow.Ticks);

			// A null dictionary yields a token with only the nbf claim.
			if (claims != null)
			{
				foreach (var claim in claims)
				{
					builder.AddClaim(claim.Key, claim.Value);
				}
			}


			return builder.WithSecret(secret)
						  .Encode();
		}
	}
}
