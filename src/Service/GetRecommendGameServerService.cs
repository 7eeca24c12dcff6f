/*
 * Returns the game servers the session's player may use and the index of the recommended one. It
 * relies on a PlayerData stored in the session by CreateAccountService or
 * LoginUserByAuthNumberService. Without one, it answers FailedPlayerDataCreate. Which servers are
 * listed and which one is recommended is decided inside PlayerData.GetEnableGameServers.
 */
namespace PelveBex.EvilOfDarkness.Server.Authentication.Service
{
	using System.Diagnostics;
    using System.Net.Http.Headers;
    using System.Web;

    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json;
    using NLog;

    using PelveBex;
    using PelveBex.EvilOfDarkness.Define;
    using PelveBex.EvilOfDarkness.Protocol;
    using PelveBex.EvilOfDarkness.Protocol.Common.Data;
    using PelveBex.EvilOfDarkness.Protocol.Common.Define;
    using PelveBex.EvilOfDarkness.Protocol.Authentication.GetRecommendGameServer;
    using PelveBex.EvilOfDarkness.Redis;
    using PelveBex.EvilOfDarkness.Server.Core;
    using PelveBex.EvilOfDarkness.Server.Authentication.Core;

    sealed class GetRecommendGameServerService : Service<Request>
    {
        public override eProtocolCode ProtocolCode
        {
            get { return eProtocolCode.RequestGetRecommendGameServer; }
        }

        public override short ProtocolVersion
        {
            get { return 1; }
        }

        internal override IResponseContent Process(GameSession session, Request request)
        {
            int result = Successful;

            PlayerData player = session.GetData<PlayerData>("PlayerData");

            // The assert only fires in debug builds; release builds return the error code below.
            Debug.Assert(player != null);
            if (player == null)
                return ResponseError(ePlayerResult.FailedPlayerDataCreate);
            
            int recommendGameServerIndex;
            // The index is filled by the same call that builds the array and is passed to the
            // response unchanged.
            NetworkAddress[] enableGameServers = player.GetEnableGameServers(out recommendGameServerIndex);

            Response response;
            result = MakeResponse(enableGameServers, recommendGameServerIndex, out response);
            if (result != Successful)
                return ResponseError(result);

            return this.ResponseSuccess(response);
        }
        

        /// <summary>
        /// Always returns Successful.
        /// </summary>
        private int MakeResponse(NetworkAddress[] gameServers, int recommendGameServerIndex, out Response response)
        {
            response = new Response(gameServers, recommendGameServerIndex);

            return Successful;
        }
    }
}
