/*
 * xUnit tests that post one message per job through the Server helper, then check the answer
 * content and the database rows it leaves. Server.Ok yields the content for indexing, Server.Post
 * yields the whole ProtocolBase so that result codes can be checked, and Server.Scalar runs SQL
 * for setup and checks. Most tests use fresh sessions, random service codes or UniqueName so their
 * rows don't clash, while SetServers and SetServerState write shared server data.
 */
using System;
using System.Linq;
using PelveBex.EvilOfDarkness.Protocol.Common.Define;
using PelveBex.EvilOfDarkness.Server.Authentication;
using PelveBex.EvilOfDarkness.Server.Authentication.Core;
using PelveBex.EvilOfDarkness.Server.Authentication.Scheduler;
using PelveBex.EvilOfDarkness.Server.Configuration;
using PelveBex.EvilOfDarkness.Server.Core;
using Xunit;
using Version = PelveBex.EvilOfDarkness.Define.Version;

namespace Authentication.Tests
{
    /// <summary>
    /// One test a job, each posted to IndexController as a client posts it.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Ping()
        {
            // Even an empty object as content gets alive true.
            var content = Server.Ok(Server.NewSession(), eProtocolCode.eProtocolCodePing, new { });

            Assert.True((bool)content["alive"]);
        }

        [Fact]
        public void CheckVersion()
        {
            // A random code from 1000 up keeps this row apart from other runs and from code 1,
            // which CrowdLevelsByUserCount replaces.
            int location = new Random().Next(1000, int.MaxValue);
            // The row's 1 and 4 come back as version 1.4.0 and its 7 as serviceState, even though
            // its dates lie in 2000.
            Server.Scalar("INSERT INTO game_service VALUES (@l, 2, 1, 4, 'live', 'stage', 7, '2000-01-01', '2000-01-02')", "@l", location);
            // 250 users is within the first level, which reaches up to 300.
            Server.SetServerState("test_check_version", 250, true);

            var content = Server.Ok(Server.NewSession(), eProtocolCode.RequestCheckVersion,
                new { serviceCode = location, marketType = 2, appVersionCode = Version.ToCode(1, 4, 31) });

            Assert.Equal("live", (string)content["accessAddress"]);
            Assert.Equal(7, (int)content["serviceState"]);
            Assert.Equal(Version.ToCode(1, 4, 0), (uint)content["appVersionCode"]);
            // Single also checks that the name appears only once among the returned states.
            var server = content["serverStates"].Single(s => (string)s["serverName"] == "test_check_version");
            Assert.Equal(250, (int)server["userCount"]);
            Assert.True((bool)server["open"]);
            Assert.Equal(1, (int)server["crowdLevel"]);
        }

        [Fact]
        public void CreateAccount()
        {
            var content = Server.Ok(Server.NewSession(), eProtocolCode.RequestCreateAccount,
                new { relationType = 0, account = "", applicationVersion = 3, gameDataVersion = 4 });

            var serialCode = (string)content["serialCode"];
            Assert.Matches("^[A-Z0-9]{16}$", serialCode);
            var userId = Server.Scalar("SELECT user_id FROM account_user WHERE serial_code = @s AND authentication_number = @a AND application_version = 3",
                "@s", serialCode, "@a", (ulong)content["authenticationNumber"]);
            Assert.NotNull(userId);
            // Creating the account also creates a player row, named after the serial code.
            Assert.Equal("[empty]" + serialCode, Server.Scalar("SELECT nickname FROM player WHERE user_id = @u", "@u", userId));
        }

        [Fact]
        public void CheckAccountExistance()
        {
            var name = Server.UniqueName();
            // Registers the name under type 1, so the lookups below can find it either by name or
            // by serial code.
            var serialCode = (string)Server.Ok(Server.NewSession(), eProtocolCode.RequestCreateAccount, new { relationType = 1, account = name })["serialCode"];

            Func<string, int, bool> exists = (account, relationType) => (bool)Server.Ok(Server.NewSession(),
                eProtocolCode.RequestCheckAccountExistance, new { account, relationType })["existance"];

            Assert.True(exists(name, 1));
            Assert.False(exists(Server.UniqueName(), 1));
            // Type 0 looks up serial codes, so the same name is not found under it.
            Assert.True(exists(serialCode, 0));
            Assert.False(exists(name, 0));
            // An empty name fails the name check with 1021 instead of answering false.
            Assert.Equal(1021, Server.Post(Server.NewSession(), eProtocolCode.RequestCheckAccountExistance, new { account = "", relationType = 1 }).resultCode);
        }

        [Fact]
        public void LoginUserByInput()
        {
            var created = Server.Ok(Server.NewSession(), eProtocolCode.RequestCreateAccount, new { relationType = 0 });
            // Types 1 to 5 map to the five address lists asserted at the end.
            Server.SetServers((1, "game", 0), (2, "chat", 0), (3, "party", 0), (4, "war", 0), (5, "rank", 0));

            var content = Server.Ok(Server.NewSession(), eProtocolCode.eProtocolCodeLogin,
                new { account = (string)created["serialCode"], accountRelation = 0, platformType = 2, deviceModel = "phone", deviceOs = "os" });

            var authenticationNumber = (ulong)content["authenticationNumber"];
            // Sign-in replaces the number that creation handed out.
            Assert.NotEqual((ulong)created["authenticationNumber"], authenticationNumber);
            Assert.Equal((string)created["serialCode"], (string)content["serialCode"]);
            Assert.Equal("phone", Server.Scalar("SELECT device_model FROM account_user WHERE authentication_number = @a", "@a", authenticationNumber));
            // The player row is found by the new number too.
            Assert.NotNull(Server.Scalar("SELECT 1 FROM player WHERE authentication_number = @a", "@a", authenticationNumber));
            Assert.Equal(new[] { "game", "chat", "party", "war", "rank" },
                new[] { "gameServers", "chattingServers", "partyServers", "occupationWarServers", "rankingServers" }.Select(list => (string)content[list].Single()["address"]));
        }

        [Fact]
        public void LoginUserByAuthNumber()
        {
            var created = Server.Ok(Server.NewSession(), eProtocolCode.RequestCreateAccount, new { relationType = 0 });

            // deviceOs is left out, and sign-in still succeeds.
            var content = Server.Ok(Server.NewSession(), eProtocolCode.RequestLoginUserByAuthNumber,
                new { authenticationNumber = (ulong)created["authenticationNumber"], platformType = 1, deviceModel = "tablet" });

            Assert.Equal((string)created["serialCode"], (string)content["serialCode"]);
            Assert.Equal("tablet", Server.Scalar("SELECT device_model FROM account_user WHERE serial_code = @s", "@s", (string)created["serialCode"]));
            Assert.Equal(DateTimeKind.Local, ((DateTime)content["serverDatetime"]).Kind);
            // A number that no call issued gets 1011.
            Assert.Equal(1011, Server.Post(Server.NewSession(), eProtocolCode.RequestLoginUserByAuthNumber, new { authenticationNumber = 1 }).resultCode);
        }

        [Fact]
        public void RelateAccount()
        {
            // One session for the whole test, because relating needs the created account's number.
            var session = Server.NewSession();
            var created = Server.Ok(session, eProtocolCode.RequestCreateAccount, new { relationType = 0 });
            var name = Server.UniqueName();

            var related = Server.Ok(session, eProtocolCode.eProtocolCodeRelateAccount,
                new { authenticationNumber = (ulong)created["authenticationNumber"], relationType = 1, account = name, relate = true });

            // Relating keeps the serial code but issues a new number.
            Assert.Equal((string)created["serialCode"], (string)related["serialCode"]);
            var authenticationNumber = (ulong)related["authenticationNumber"];
            Assert.NotEqual((ulong)created["authenticationNumber"], authenticationNumber);
            Assert.Equal((string)created["serialCode"], Server.Scalar("SELECT serial_code FROM account_user WHERE authentication_number = @a", "@a", authenticationNumber));
            // The relation is marked true, and the player row holds the name.
            Assert.Equal(true, Server.Scalar("SELECT related FROM account_relationship WHERE account = @n", "@n", name));
            Assert.Equal(name, Server.Scalar("SELECT related_account_facebook FROM player WHERE authentication_number = @a", "@a", authenticationNumber));

            // Unlinking has to use the latest number, the one from the relate answer.
            var unrelated = Server.Ok(session, eProtocolCode.eProtocolCodeRelateAccount,
                new { authenticationNumber, relationType = 1, account = name, relate = false });

            Assert.NotEqual(authenticationNumber, (ulong)unrelated["authenticationNumber"]);
            Assert.Equal(false, Server.Scalar("SELECT related FROM account_relationship WHERE account = @n", "@n", name));
            // Unlinking leaves an empty string, not null, on the player row.
            Assert.Equal("", Server.Scalar("SELECT related_account_facebook FROM player WHERE authentication_number = @a", "@a", (ulong)unrelated["authenticationNumber"]));
            // Without a number and with relationType 0, the call gets 1016.
            Assert.Equal(1016, Server.Post(session, eProtocolCode.eProtocolCodeRelateAccount, new { relationType = 0, account = name, relate = true }).resultCode);
            Assert.Equal(1011, Server.Post(Server.NewSession(), eProtocolCode.eProtocolCodeRelateAccount, new { authenticationNumber = 1, relationType = 1, account = name, relate = true }).resultCode);
        }

        [Fact]
        public void GetAccountRelation()
        {
            var session = Server.NewSession();
            var name = Server.UniqueName();
            var serialCode = (string)Server.Ok(session, eProtocolCode.RequestCreateAccount, new { relationType = 1, account = name })["serialCode"];

            var content = Server.Ok(session, eProtocolCode.RequestGetAccountRelation, new { account = name, relationType = 1 });

            Assert.Equal(serialCode, (string)content["serialCode"]);
            // Type 0 is not accepted for this lookup: 1021.
            Assert.Equal(1021, Server.Post(session, eProtocolCode.RequestGetAccountRelation, new { account = serialCode, relationType = 0 }).resultCode);
        }

        [Fact]
        public void GetRecommendGameServer()
        {
            var session = Server.NewSession();
            Server.Ok(session, eProtocolCode.RequestCreateAccount, new { relationType = 0 });
            // Three game servers of type 1, with third values 5, 3, 3.
            Server.SetServers((1, "a", 5), (1, "b", 3), (1, "c", 3));

            var content = Server.Ok(session, eProtocolCode.RequestGetRecommendGameServer, new { });

            Assert.Equal(new[] { "a", "b", "c" }, content["gameServers"].Select(s => (string)s["address"]));
            Assert.Equal(1, (int)content["recommendGameServerIndex"]);
        }

        [Fact]
        public void ReloadServerConfigurationsJob()
        {
            // Seeds one game server, then changes its url directly in the table, so only a reload
            // can show the change.
            Server.SetServers((1, "old", 0));
            Server.Scalar("UPDATE server SET url = 'new'");

            // Run with a null context and waited on synchronously.
            new ReloadServerConfigurationsJob().Execute(null).Wait();

            Assert.Equal("new", ServerConfigurationManager.Instance.GameServers.Datas.Single().url);
        }

        [Fact]
        public void SessionEndRemovesTheGameSession()
        {
            var session = Server.NewSession();
            var created = Server.Ok(session, eProtocolCode.RequestCreateAccount, new { relationType = 0 });
            Server.Ok(session, eProtocolCode.RequestLoginUserByAuthNumber, new { authenticationNumber = (ulong)created["authenticationNumber"] });
            var serialCode = (string)created["serialCode"];
            // The session's "session" item and the manager's entry for the serial code are the
            // same object.
            Assert.Same(session["session"], GameSessionManager.Get(serialCode));

            // Mono hands the ending session to Session_End through this field of the application.
            var application = new WebApiApplication();
            var container = Server.Context(session).Session;
            // Both members are non-public, so reflection sets the field and invokes the handler.
            typeof(System.Web.HttpApplication).GetField("session", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(application, container);
            typeof(WebApiApplication).GetMethod("Session_End", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(application, null);

            // After Session_End, the manager no longer knows the serial code.
            Assert.Null(GameSessionManager.Get(serialCode));
        }
    }
}
