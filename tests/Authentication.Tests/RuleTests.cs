/*
 * xUnit tests of the rules the authentication jobs rest on: errors shared by every message,
 * version and market choice, crowd levels, name patterns and uniqueness, sign-in by related name,
 * sanctions, and distinct serial codes and user ids under concurrent calls. Each test posts
 * through the Server helper and compares result codes, answer content and database rows.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PelveBex.EvilOfDarkness.Protocol.Common;
using PelveBex.EvilOfDarkness.Protocol.Common.Define;
using PelveBex.EvilOfDarkness.Server.Authentication.Core;
using Xunit;
using Version = PelveBex.EvilOfDarkness.Define.Version;

namespace Authentication.Tests
{
    /// <summary>
    /// The rules, branches and errors that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void ErrorsCommonToAllMessages()
        {
            var session = Server.NewSession();

            // A null body still gets an answer, with 611 and protocolCode EOD_AUTH_LOGIN, the
            // alias of eProtocolCodeLogin (104).
            var noBody = Server.Post(session, null);
            Assert.Equal(611, noBody.resultCode);
            Assert.Equal(eProtocolCode.EOD_AUTH_LOGIN, noBody.protocolCode);
            // An empty content string gets the same 611 as no body at all.
            Assert.Equal(611, Server.Post(session, new ProtocolBase { protocolCode = eProtocolCode.eProtocolCodePing, version = 1, content = "" }).resultCode);
            // Content that is not JSON gets 606.
            Assert.Equal(606, Server.Post(session, eProtocolCode.eProtocolCodePing, "{not json").resultCode);
            // Version 2 gets 603, while the other calls use the helper's version.
            Assert.Equal(603, Server.Post(session, eProtocolCode.eProtocolCodePing, new { }, version: 2).resultCode);
            // A protocol code with no job behind it gets 10301.
            Assert.Equal(10301, Server.Post(session, (eProtocolCode)9999, new { }).resultCode);
        }

        [Fact]
        public void CheckVersionByClientVersionAndRowTestDates()
        {
            int location = new Random().Next(1000, int.MaxValue);
            // A market 0 row dated around now and a market 1 row dated 2000, both at version 2.5
            // with state 1.
            Server.Scalar("INSERT INTO game_service VALUES (@l, 0, 2, 5, 'live', 'stage', 1, @start, @end), (@l, 1, 2, 5, 'live', 'stage', 1, '2000-01-01', '2000-01-02')",
                "@l", location, "@start", DateTime.Now.AddDays(-1), "@end", DateTime.Now.AddDays(1));
            Func<int, uint, ProtocolBase> check = (market, version) => Server.Post(Server.NewSession(), eProtocolCode.RequestCheckVersion,
                new { serviceCode = location, marketType = market, appVersionCode = version });

            var newer = Server.Content(check(0, Version.ToCode(2, 6, 0)));
            Assert.Equal("stage", (string)newer["accessAddress"]);
            Assert.Equal(0, (int)newer["serviceState"]);

            // The older client gets 1002 but still receives content, with state 1 and an
            // accessAddress that differs from both of the row's addresses.
            var older = check(0, Version.ToCode(2, 4, 99));
            Assert.Equal(1002, older.resultCode);
            Assert.Equal("https://onesto.re/0000746295", (string)Server.Content(older)["accessAddress"]);
            Assert.Equal(1, (int)Server.Content(older)["serviceState"]);

            // For 2.5.0 itself, the market 0 row gives state 1 and the market 1 row gives 0.
            Assert.Equal(1, (int)Server.Content(check(0, Version.ToCode(2, 5, 0)))["serviceState"]);
            Assert.Equal(0, (int)Server.Content(check(1, Version.ToCode(2, 5, 0)))["serviceState"]);
            // Market 2 has no row for this code, so the answer is 1001.
            Assert.Equal(1001, check(2, Version.ToCode(2, 5, 0)).resultCode);
        }

        [Fact]
        public void CrowdLevelsByUserCount()
        {
            // Each count sits on a boundary or one past it (300, 700, 1100, 5000); -1 checks a
            // value below them all.
            var counts = new[] { -1, 300, 301, 700, 701, 1100, 1101, 5000, 5001 };
            foreach (var count in counts)
                Server.SetServerState("test_crowd_" + count, count, false);
            // REPLACE keeps service code 1 to a single row across runs.
            Server.Scalar("REPLACE INTO game_service VALUES (1, 1, 1, 0, 'live', 'stage', 0, '2000-01-01', '2000-01-02')");

            var states = Server.Ok(Server.NewSession(), eProtocolCode.RequestCheckVersion, new { serviceCode = 1, marketType = 1, appVersionCode = Version.ToCode(1, 0, 0) })["serverStates"];

            Assert.Equal(new[] { -1, 1, 2, 2, 3, 3, 4, 4, 5 },
                counts.Select(count => (int)states.Single(s => (string)s["serverName"] == "test_crowd_" + count)["crowdLevel"]));
        }

        [Fact]
        public void OutsideNamesArePatternCheckedAndTakenOnce()
        {
            Func<int, string, int> create = (relationType, account) => Server.Post(Server.NewSession(), eProtocolCode.RequestCreateAccount, new { relationType, account }).resultCode;
            var email = Server.UniqueName("mail.") + "@example.com";
            var name = Server.UniqueName();

            // Type 2 takes an address form: both .com and .kr pass, and a domain without a dot
            // fails.
            Assert.Equal(0, create(2, email));
            Assert.Equal(2, Server.Scalar("SELECT relation_type FROM account_relationship WHERE account = @a", "@a", email));
            Assert.Equal(1021, create(2, "not-an-email"));
            Assert.Equal(0, create(2, Server.UniqueName("mail.") + "@example.kr"));
            Assert.Equal(1021, create(2, Server.UniqueName("mail.") + "@examplecom"));
            // Type 1 has its own pattern: 'not-a-name' fails it, while UniqueName's output passes.
            Assert.Equal(1021, create(1, "not-a-name"));
            Assert.Equal(0, create(1, name));
            // A taken name of either type gets 1003.
            Assert.Equal(1003, create(1, name));
            Assert.Equal(1003, create(2, email));
        }

        [Fact]
        public void LoginByOutsideName()
        {
            var name = Server.UniqueName();
            var serialCode = (string)Server.Ok(Server.NewSession(), eProtocolCode.RequestCreateAccount, new { relationType = 1, account = name })["serialCode"];
            Func<string, int, ProtocolBase> login = (account, accountRelation) => Server.Post(Server.NewSession(), eProtocolCode.eProtocolCodeLogin, new { account, accountRelation });

            Assert.Equal(serialCode, (string)Server.Content(login(name, 1))["serialCode"]);
            // The same name under the other type gets 1016.
            Assert.Equal(1016, login(name, 2).resultCode);
            // An unknown name or serial code gets 1011.
            Assert.Equal(1011, login(Server.UniqueName(), 1).resultCode);
            Assert.Equal(1011, login("NOSUCHSERIALCODE", 0).resultCode);
            Assert.Equal(1021, login("", 1).resultCode);
            // Clearing related leaves the name known but unlinked, which gets 1017.
            Server.Scalar("UPDATE account_relationship SET related = FALSE WHERE account = @a", "@a", name);
            Assert.Equal(1017, login(name, 1).resultCode);
        }

        [Fact]
        public void SanctionsRefuseSignInUntilTheyEnd()
        {
            var created = Server.Ok(Server.NewSession(), eProtocolCode.RequestCreateAccount, new { relationType = 0 });
            var serialCode = (string)created["serialCode"];
            var end = new DateTime(2100, 1, 2, 3, 4, 5);
            Server.Scalar("UPDATE account_user SET state = 3, sanctions_end_datetime = @end WHERE serial_code = @s", "@s", serialCode, "@end", end);

            var byInput = Server.Post(Server.NewSession(), eProtocolCode.eProtocolCodeLogin, new { account = serialCode, accountRelation = 0 });
            // Sign-in by input answers 1026 but still fills playerState and SanctionEndDatetime.
            Assert.Equal(1026, byInput.resultCode);
            Assert.Equal(3, (int)Server.Content(byInput)["playerState"]);
            Assert.Equal(end, (DateTime)Server.Content(byInput)["SanctionEndDatetime"]);
            var byNumber = Server.Post(Server.NewSession(), eProtocolCode.RequestLoginUserByAuthNumber, new { authenticationNumber = (ulong)created["authenticationNumber"] });
            // Sign-in by number uses a different code, 1008, and also carries the end time.
            Assert.Equal(1008, byNumber.resultCode);
            Assert.Equal(end, (DateTime)Server.Content(byNumber)["SanctionEndDatetime"]);

            // Moving the end into the past lets the next sign-in through, and that sign-in resets
            // the state to 0.
            Server.Scalar("UPDATE account_user SET sanctions_end_datetime = @end WHERE serial_code = @s", "@s", serialCode, "@end", DateTime.Now.AddMinutes(-1));
            Server.Ok(Server.NewSession(), eProtocolCode.eProtocolCodeLogin, new { account = serialCode, accountRelation = 0 });
            Assert.Equal((sbyte)0, Server.Scalar("SELECT state FROM account_user WHERE serial_code = @s", "@s", serialCode));
        }

        [Fact]
        public void ConcurrentCallsGetDistinctSerialCodesAndUserIds()
        {
            // Creating a session starts the managers, so the generators can be called directly
            // afterwards.
            Server.NewSession(); // starts the managers
            // Eight tasks each draw count values; Distinct over all of them must keep every one.
            Func<Func<object>, int, int> distinct = (next, count) => Enumerable.Range(0, 8)
                .Select(t => Task.Run(() => Enumerable.Range(0, count).Select(i => next()).ToList())).ToArray()
                .SelectMany(task => task.Result).Distinct().Count();

            // 8 × 1000 serial codes, all of them different.
            Assert.Equal(8000, distinct(() => SerialCodeGenerator.Instance.Next(), 1000));
            // 8 × 10000 user ids for argument 0, all of them different.
            Assert.Equal(80000, distinct(() => UserIDGenerator.Instance.Next(0), 10000));
        }
    }
}
