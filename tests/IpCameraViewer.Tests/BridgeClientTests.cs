using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using SelleZa.Bridge.Client.Authentication;
using SelleZa.Bridge.Domain.Authentication;
using Xunit;

namespace IpCameraViewer.Tests
{
    public class BridgeClientTests
    {
        [Fact]
        public void BotAuthenticationAcceptsOnlyTheHashOfItsOwnPassword()
        {
            // The hub's GetToken sends PasswordManager's hash of the password with the instance id as salt.
            var auth = new DefaultBotAuthentication("secret", "token-1", "instance-1");
            var manager = new PasswordManager();

            Assert.True(auth.CheckPassword(manager.HashPassword("secret", "instance-1")));
            Assert.False(auth.CheckPassword(manager.HashPassword("secret", "instance-2")));
            Assert.False(auth.CheckPassword(""));
            Assert.False(auth.CheckPassword(null));
            Assert.True(auth.CheckToken("token-1"));
            auth.UpdateToken("token-2");
            Assert.False(auth.CheckToken("token-1"));
            Assert.Equal("token-2", auth.GetToken());
        }

        [Fact]
        public void TokenFactoryMakesAnHs256JwtSignedWithTheSecret()
        {
            string token = new TokenFactory().Create("instance-secret", new Dictionary<string, string> { ["ClientId"] = "42" });

            string[] parts = token.Split('.');
            Assert.Equal(3, parts.Length);
            JObject payload = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
            Assert.Equal("42", (string)payload["ClientId"]);
            Assert.NotNull(payload["nbf"]);

            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("instance-secret"));
            byte[] signature = hmac.ComputeHash(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
            Assert.Equal(signature, FromBase64Url(parts[2]));
        }

        private static byte[] FromBase64Url(string text)
        {
            string s = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }
    }
}
