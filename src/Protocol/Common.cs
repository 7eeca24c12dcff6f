namespace PelveBex.EvilOfDarkness.Protocol.Common
{
    using PelveBex.EvilOfDarkness.Protocol.Common.Define;

    /// <summary>
    /// The one message that a client posts to /Index and gets back: content holds the JSON of the
    /// request or the response of the service that protocolCode names.
    /// </summary>
    public class ProtocolBase
    {
        public eProtocolCode protocolCode;
        public int resultCode;
        public short version;
        public string content;
    }

    /// <summary>
    /// Base of the requests that carry the authentication key that sign-in handed out.
    /// </summary>
    public class ProtocolAuthRequest
    {
        public ulong authenticationNumber;
    }
}

namespace PelveBex.EvilOfDarkness.Protocol.Common.Define
{
    public enum eProtocolCode
    {
        eProtocolCodePing = 100,
        RequestCheckVersion = 101,
        RequestCreateAccount = 102,
        RequestCheckAccountExistance = 103,
        eProtocolCodeLogin = 104,
        EOD_AUTH_LOGIN = eProtocolCodeLogin,
        RequestLoginUserByAuthNumber = 105,
        eProtocolCodeRelateAccount = 106,
        RequestGetAccountRelation = 107,
        RequestGetRecommendGameServer = 108,
    }
}

namespace PelveBex.EvilOfDarkness.Protocol.Common.Data
{
    public class NetworkAddress
    {
        public string address;
        public int port;
    }

    /// <summary>
    /// One game server as CheckVersion reports it, with the crowd level worked out from its user
    /// count.
    /// </summary>
    public class ServerStatePK
    {
        public string serverName;
        public int userCount;
        public bool open;
        public int crowdLevel;

        public ServerStatePK(string serverName, int userCount, bool open, int crowdLevel)
        {
            this.serverName = serverName;
            this.userCount = userCount;
            this.open = open;
            this.crowdLevel = crowdLevel;
        }
    }
}
