/*
 * Logs a client in by authentication number. It first resolves the account, preferring the
 * session's copy over a fresh lookup. A sanctioned account is refused until its sanction ends;
 * after that the player is resolved and the servers of each kind the player may use are collected.
 * The client's platform and device are recorded, and the response carries the serial code,
 * authentication number, nickname, the server lists and the server's current time. Session entries
 * under "AccountData" and "PlayerData" are reused when they match and replaced otherwise, so
 * repeat logins in one session skip lookups.
 */
namespace PelveBex.EvilOfDarkness.Server.Authentication.Service
{
    using System;
	using System.Diagnostics;
    using System.Net.Http.Headers;
    using System.Web;

    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json;
    using NLog;

    using PelveBex.EvilOfDarkness.Define;
    using PelveBex.EvilOfDarkness.Protocol;
    using PelveBex.EvilOfDarkness.Protocol.Common.Data;
    using PelveBex.EvilOfDarkness.Protocol.Common.Define;
    using PelveBex.EvilOfDarkness.Protocol.Authentication.LoginUserByAuthNumber;
    using PelveBex.EvilOfDarkness.Redis;
    using PelveBex.EvilOfDarkness.Server.Core;
    using PelveBex.EvilOfDarkness.Server.Authentication.Core;

    sealed class LoginUserByAuthNumberService : Service<Request>
    {
        public override eProtocolCode ProtocolCode
        {
            get { return eProtocolCode.RequestLoginUserByAuthNumber; }
        }

        public override short ProtocolVersion
        {
            get { return 1; }
        }
        
        internal override IResponseContent Process(GameSession session, Request request)
        {
            int result = Successful;

            if (!Identifier.IsValidAuthenticationNumber(request.authenticationNumber))
                return ResponseError(eAuthenticationResult.InvalidAuthenticationNumber);

            AccountData account = session.GetData<AccountData>("AccountData");
            // The session's account is reused only when its number matches the request. Otherwise
            // the stored account is looked up, and an unknown number ends with NoSerialCode.
            if (account == null || account.AuthenticationNumber != request.authenticationNumber)
            {
                account = AccountData.GetByAuthenticationNumber(request.authenticationNumber);

                if (account == null)
                    return ResponseError(eAuthenticationResult.NoSerialCode);

                session.SetData<AccountData>("AccountData", account);
            }

            // Update sanctions
            if (account.State != ePlayerState.eNormal)
            {
                // An active sanction returns WrongLoginApproach with a LoginUserByInput response
                // carrying the state and end time, and nothing else changes. For example, a login
                // one minute before the end time is refused, while one a minute after calls
                // UpdateSanctions and continues.
                if (DateTime.Now < account.SanctionEndDatetime)
                {
                    Protocol.Authentication.LoginUserByInput.Response sanctionResponse = new Protocol.Authentication.LoginUserByInput.Response();
                    sanctionResponse.playerState = (byte)account.State;
                    sanctionResponse.SanctionEndDatetime = account.SanctionEndDatetime;

                    return this.ResponseError(eAuthenticationResult.WrongLoginApproach, sanctionResponse);
                }

                account.UpdateSanctions();
            }

            PlayerData player = session.GetData<PlayerData>("PlayerData");
            // A session player that is missing or belongs to another user is replaced by
            // account.Player. Only a player rebuilt through GetFilledPlayer is written back to the
            // session.
            if (player == null || player.UserId != account.UserId)
            {
                player = account.Player;
                if (player == null)
                {
                    player = account.GetFilledPlayer(account.UserId);
                    Debug.Assert(player != null);
                    Debug.Assert(account.UserId == player.UserId);

                    session.SetData<PlayerData>("PlayerData", player);
                }
            }

            // Only checks the account for null and has no other effect.
            CheckDataConsistency(account);

            int recommendGameServerIndex;
            // The recommended index refers to this gameServers array only.
            NetworkAddress[] gameServers = player.GetEnableGameServers(out recommendGameServerIndex);
            NetworkAddress[] chattingServers = player.GetEnableChattingServers();
            NetworkAddress[] partyServers = player.GetEnablePartyServers();
            NetworkAddress[] occupationServers = player.GetEnableOccupationWarServers();
            NetworkAddress[] rankingServers = player.GetEnableRankingServers();

            // Platform and device details are recorded before the response is built. MakeResponse
            // fails only on a null account, which cannot reach this point.
            account.UpdateByAuthNumber(request.platformType, request.deviceModel, request.deviceOs);
            
            Response response;
            result = MakeResponse(account, gameServers, recommendGameServerIndex, chattingServers, partyServers, occupationServers, rankingServers, out response);
            if (Successful != result)
                return ResponseError(result);

            return this.ResponseSuccess(response);
        }

        private int MakeResponse(AccountData account, NetworkAddress[] gameServers, int recommendGameServerIndex
            , NetworkAddress[] chattingServers, NetworkAddress[] partyServers, NetworkAddress[] occupationServers
            , NetworkAddress[] rankingServers, out Response response)
        {
            response = null;
            Debug.Assert(account != null);
            if (account == null)
                return eAuthenticationResult.NoSerialCode;

            // DateTime.Now sends the server's local time to the client.
            response = new Response(account.SerialCode, account.AuthenticationNumber, account.Nickname
                , gameServers, recommendGameServerIndex, chattingServers, partyServers, occupationServers, rankingServers, DateTime.Now);

            return Successful;
        }
        

        /// <summary>
        /// Checks only for null, and asserts in debug builds; it neither modifies nor reports
        /// anything.
        /// </summary>
        private void CheckDataConsistency(AccountData account)
        {
            Debug.Assert(account != null);
            if (account == null)
                return;
        }
    }
}
