/*
 * Drives UserServices.LoginUser against the peer. The request goes out as CREDENTIALS JSON, and
 * the peer's id 129 answer completes the returned task. The tests cover the password and digest
 * forms, a refusal, a timeout, and whether Dispose stops the service from reacting to login
 * answers.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DalreZa.Entities;
using DalreZa.Entities.Enum;
using Xunit;

namespace DalreZa.Common.Tests
{
    public class LoginTests : CcsTest
    {
        [Fact]
        public async Task LoginUser_WithAPassword_ReturnsTheAnswerAndKeepsTheCcsVersion()
        {
            using var users = new UserServices();
            // The task is left unawaited because it only completes once the peer answers.
            var login = users.LoginUser(Ccs, "admin", "secret");
            var sent = await Peer.ReadJson(MessageIDEnum.CREDENTIALS);
            Assert.Equal("admin", (string)sent["username"]);
            Assert.Equal("secret", (string)sent["password"]);

            await Peer.SendJson(129, new { status = true, ccsversion = "3.2" });
            Assert.True((await login).status);
            // A granted answer stores the reported version on the reader and sets a login token.
            Assert.Equal("3.2", Reader.CCSVersionConnected);
            Assert.NotNull(Client.loginAuthToken);

            var permissions = await Raised(nameof(Reader.ClientPermissionsEvent),
                () => Peer.SendJson(127, new { username = "admin", permissions = new[] { "ptz" } }));
            Assert.Contains("ptz", permissions.PayloadContent);
        }

        [Fact]
        public async Task LoginUser_WithADigest_SendsTheDigestFieldsInsteadOfThePassword()
        {
            using var users = new UserServices();
            var login = users.LoginUser(new LoginAuth
            {
                username = "admin", password = "secret", loginmethod = 1, digestresponse = "r", digestrealm = "ccs",
                digestmethod = "CREDENTIALS", digesturi = "/login", digestnonce = "n", digestalgorithm = "SHA-256",
                digestqop = "auth", digestcnonce = "c", digestnc = "00000001"
            });
            var sent = await Peer.ReadJson(MessageIDEnum.CREDENTIALS);
            // loginmethod 1 selects the digest form: method is sent as 1, password is left out,
            // and the nine digest fields are copied as given.
            Assert.Equal(1, (int)sent["method"]);
            Assert.Null(sent["password"]);
            Assert.Equal(new[] { "r", "ccs", "CREDENTIALS", "/login", "n", "SHA-256", "auth", "c", "00000001" },
                new[] { "digestresponse", "digestrealm", "digestmethod", "digesturi", "digestnonce", "digestalgorithm", "digestqop", "digestcnonce", "digestnc" }
                    .Select(field => (string)sent[field]));

            await Peer.SendJson(129, new { status = true, ccsversion = "3.2" });
            Assert.True((await login).status);
        }

        [Fact]
        public async Task LoginUser_Refused_ClearsTheToken()
        {
            using var users = new UserServices();
            var login = users.LoginUser(Ccs, "admin", "wrong");
            await Peer.Read();
            await Peer.SendJson(129, new { status = false });

            Assert.False((await login).status);
            // An answer with status false leaves no token.
            Assert.Null(Client.loginAuthToken);
        }

        [Fact]
        public async Task LoginUser_WithNoAnswer_ThrowsIOException()
        {
            using var users = new UserServices();
            // With a 200 ms timeout and no answer, LoginUser fails with IOException instead of
            // waiting on.
            await Assert.ThrowsAsync<IOException>(() => users.LoginUser(Ccs, "admin", "secret", TimeSpan.FromMilliseconds(200)));
        }

        [Fact]
        public async Task Dispose_UnhooksTheLoginHandler()
        {
            new UserServices().Dispose();
            Reader.CCSVersionConnected = "before";
            await Raised(nameof(Reader.ClientLoginResponseEvent), () => Peer.SendJson(129, new { status = true, ccsversion = "after" }));
            // The event is still raised but the version stays the same, which shows the update
            // comes from the handler that Dispose removes.
            Assert.Equal("before", Reader.CCSVersionConnected);
        }
    }
}
