/*
 * Request and response shapes for the authentication messages, one namespace per message, each
 * travelling as the JSON content of a ProtocolBase whose protocolCode names it. Requests that need
 * an earlier sign-in derive from ProtocolAuthRequest and carry its authenticationNumber. Three
 * responses reuse another's fields by inheritance: LoginUserByAuthNumber reuses LoginUserByInput,
 * and RelateAccount reuses CreateAccount.
 */
namespace PelveBex.EvilOfDarkness.Protocol.Authentication.CheckVersion
{
    using System;
    using PelveBex.EvilOfDarkness.Define;
    using PelveBex.EvilOfDarkness.Protocol.Common.Data;

    public class Request
    {
        /// <summary>
        /// Matched, together with marketType, against the game_service rows the tests insert. In
        /// RuleTests, a market with no row for the code gets result 1001.
        /// </summary>
        public int serviceCode;
        public int marketType;
        /// <summary>
        /// Built with Version.ToCode(major, minor, patch). In RuleTests, against a 2.5 row, 2.6.0
        /// gets the stage address with state 0, while 2.4.99 gets result 1002.
        /// </summary>
        public uint appVersionCode;
    }

    public class Response
    {
        /// <summary>
        /// The row's version with patch 0, so a client sending 1.4.31 gets back ToCode(1, 4, 0).
        /// </summary>
        public uint appVersionCode;
        public int dataVersion;
        /// <summary>
        /// One of the row's two addresses: the tests get 'live' for 1.4.31 against a 1.4 row, and
        /// 'stage' for 2.6.0 against a 2.5 row.
        /// </summary>
        public string accessAddress;
        public eServiceState serviceState;
        public DateTime startDatetime;
        public DateTime endDatetime;
        /// <summary>
        /// Each entry's crowdLevel follows userCount as RuleTests checks it: up to 300 gives 1, up
        /// to 700 gives 2, up to 1100 gives 3, up to 5000 gives 4, and more gives 5, while -1 stays
        /// -1.
        /// </summary>
        public ServerStatePK[] serverStates;

        public Response(uint appVersionCode, int dataVersion, string accessAddress, eServiceState serviceState, DateTime startDatetime, DateTime endDatetime, ServerStatePK[] serverStates)
        {
            this.appVersionCode = appVersionCode;
            this.dataVersion = dataVersion;
            this.accessAddress = accessAddress;
            this.serviceState = serviceState;
            this.startDatetime = startDatetime;
            this.endDatetime = endDatetime;
            this.serverStates = serverStates;
        }
    }
}

namespace PelveBex.EvilOfDarkness.Protocol.Authentication.CreateAccount
{
    public class Request
    {
        /// <summary>
        /// In the tests, 0 goes with an empty account. With 1 or 2, the name is pattern-checked
        /// (result 1021 on a mismatch) and stored in account_relationship, and a second use of the
        /// same name gets 1003.
        /// </summary>
        public int relationType;
        public string account;
        /// <summary>
        /// Stored as application_version on the account_user row, where the CreateAccount test
        /// reads it back.
        /// </summary>
        public uint applicationVersion;
        public uint gameDataVersion;
    }

    public class Response
    {
        /// <summary>
        /// Sixteen upper-case letters or digits; the new player's nickname starts as "[empty]"
        /// followed by this code.
        /// </summary>
        public string serialCode;
        /// <summary>
        /// The key that later requests carry; every sign-in and every RelateAccount call answers
        /// with a new one.
        /// </summary>
        public ulong authenticationNumber;

        public Response(string serialCode, ulong authenticationNumber)
        {
            this.serialCode = serialCode;
            this.authenticationNumber = authenticationNumber;
        }
    }
}

namespace PelveBex.EvilOfDarkness.Protocol.Authentication.CheckAccountExistance
{
    public class Request
    {
        public string account;
        /// <summary>
        /// With 0 the account is looked up as a serial code, otherwise as a name of that type; an
        /// empty name gets result 1021 instead of false.
        /// </summary>
        public int relationType;
    }

    public class Response
    {
        public bool existance;

        public Response(bool existance)
        {
            this.existance = existance;
        }
    }
}

namespace PelveBex.EvilOfDarkness.Protocol.Authentication.GetAccountRelation
{
    public class Request
    {
        public string account;
        public int relationType;
    }

    public class Response
    {
        /// <summary>
        /// The serial code of the account the name belongs to; asking with relationType 0 gets
        /// result 1021 in the tests.
        /// </summary>
        public string serialCode;

        public Response(string serialCode)
        {
            this.serialCode = serialCode;
        }
    }
}

namespace PelveBex.EvilOfDarkness.Protocol.Authentication.GetRecommendGameServer
{
    using PelveBex.EvilOfDarkness.Protocol.Common.Data;

    public class Request
    {
    }

    public class Response
    {
        public NetworkAddress[] gameServers;
        /// <summary>
        /// Index into gameServers. For servers a, b, c set up with third values 5, 3, 3, the test
        /// expects 1, which is b rather than c.
        /// </summary>
        public int recommendGameServerIndex;

        public Response(NetworkAddress[] gameServers, int recommendGameServerIndex)
        {
            this.gameServers = gameServers;
            this.recommendGameServerIndex = recommendGameServerIndex;
        }
    }
}

namespace PelveBex.EvilOfDarkness.Protocol.Authentication.LoginUserByInput
{
    using System;
    using PelveBex.EvilOfDarkness.Protocol.Common.Data;

    public class Request
    {
        public string account;
        /// <summary>
        /// 0 reads account as a serial code. In the tests, a name tried under another type gets
        /// 1016, an unknown one gets 1011, and one whose relation was cleared gets 1017.
        /// </summary>
        public int accountRelation;
        public sbyte platformType;
        /// <summary>
        /// Written to account_user.device_model on the row of the new authentication number.
        /// </summary>
        public string deviceModel;
        public string deviceOs;
    }

    /// <summary>
    /// The sign-in answer; a sanctioned account gets only playerState and SanctionEndDatetime.
    /// </summary>
    public class Response
    {
        public string serialCode;
        public ulong authenticationNumber;
        public string nickname;
        /// <summary>
        /// In the tests, server types 1 to 5 fill gameServers, chattingServers, partyServers,
        /// occupationWarServers and rankingServers, in that order.
        /// </summary>
        public NetworkAddress[] gameServers;
        public int recommendGameServerIndex;
        public NetworkAddress[] chattingServers;
        public NetworkAddress[] partyServers;
        public NetworkAddress[] occupationWarServers;
        public NetworkAddress[] rankingServers;
        /// <summary>
        /// The tests expect it to arrive with DateTimeKind.Local.
        /// </summary>
        public DateTime serverDatetime;
        /// <summary>
        /// For a sanctioned account, the tests see result 1026 with state 3 here. Once the sanction
        /// end has passed, sign-in succeeds and the stored state returns to 0.
        /// </summary>
        public byte playerState;
        public DateTime SanctionEndDatetime;

        public Response()
        {
        }

        public Response(string serialCode, ulong authenticationNumber, string nickname, NetworkAddress[] gameServers, int recommendGameServerIndex
            , NetworkAddress[] chattingServers, NetworkAddress[] partyServers, NetworkAddress[] occupationWarServers, NetworkAddress[] rankingServers, DateTime serverDatetime)
        {
            this.serialCode = serialCode;
            this.authenticationNumber = authenticationNumber;
            this.nickname = nickname;
            this.gameServers = gameServers;
            this.recommendGameServerIndex = recommendGameServerIndex;
            this.chattingServers = chattingServers;
            this.partyServers = partyServers;
            this.occupationWarServers = occupationWarServers;
            this.rankingServers = rankingServers;
            this.serverDatetime = serverDatetime;
        }
    }
}

namespace PelveBex.EvilOfDarkness.Protocol.Authentication.LoginUserByAuthNumber
{
    using System;
    using PelveBex.EvilOfDarkness.Protocol.Common;
    using PelveBex.EvilOfDarkness.Protocol.Common.Data;

    /// <summary>
    /// An unknown number gets 1011; a sanctioned account gets 1008, with SanctionEndDatetime
    /// filled.
    /// </summary>
    public class Request : ProtocolAuthRequest
    {
        public sbyte platformType;
        public string deviceModel;
        public string deviceOs;
    }

    /// <summary>
    /// The same answer as a sign-in by input.
    /// </summary>
    public class Response : LoginUserByInput.Response
    {
        public Response(string serialCode, ulong authenticationNumber, string nickname, NetworkAddress[] gameServers, int recommendGameServerIndex
            , NetworkAddress[] chattingServers, NetworkAddress[] partyServers, NetworkAddress[] occupationWarServers, NetworkAddress[] rankingServers, DateTime serverDatetime)
            : base(serialCode, authenticationNumber, nickname, gameServers, recommendGameServerIndex, chattingServers, partyServers, occupationWarServers, rankingServers, serverDatetime)
        {
        }
    }
}

namespace PelveBex.EvilOfDarkness.Protocol.Authentication.RelateAccount
{
    using PelveBex.EvilOfDarkness.Protocol.Common;

    /// <summary>
    /// 인증키 필수: relate links the account name to the signed-in account, false unlinks it.
    /// </summary>
    public class Request : ProtocolAuthRequest
    {
        /// <summary>
        /// With relate true, account_relationship.related is set and the name is written to the
        /// player row; relate false leaves an empty string there. A request with relationType 0
        /// gets 1016.
        /// </summary>
        public int relationType;
        public string account;
        public bool relate;
    }

    /// <summary>
    /// The serial code and the new authentication number, as account creation answers.
    /// </summary>
    public class Response : CreateAccount.Response
    {
        public Response(string serialCode, ulong authenticationNumber) : base(serialCode, authenticationNumber)
        {
        }
    }
}
