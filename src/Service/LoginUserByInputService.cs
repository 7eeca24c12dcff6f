/*
 * Handles the login request. It resolves the account either directly by serial code or through a
 * linked external account, rejects accounts whose sanction is still active, and puts the player
 * into the session. It then issues a fresh authentication number and returns it together with the
 * lists of enabled game, chatting, party, occupation war and ranking servers. Each rejection
 * returns an error response early, before any authentication number is issued. On success the
 * session holds the account under "AccountData" and the authentication number under the user id
 * string.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Transactions;
using System.Web.Http;

using NLog;
using Newtonsoft.Json;

using PelveBex;
using PelveBex.EvilOfDarkness.Database;
using PelveBex.EvilOfDarkness.Server.Core;

using PelveBex.EvilOfDarkness.Define;
using PelveBex.EvilOfDarkness.Protocol.Common.Define;
using PelveBex.EvilOfDarkness.Protocol.Common;
using PelveBex.EvilOfDarkness.Protocol.Common.Data;

using PelveBex.EvilOfDarkness.Protocol.Authentication.LoginUserByInput;
using PelveBex.EvilOfDarkness.Server.Authentication.Core;

namespace PelveBex.EvilOfDarkness.Server.Authentication.Service
{       
	/// <summary>
    /// 계정의 시리얼 코드나 소셜 인증 ID로 로그인합니다.<br/>
    ///
    ///
    /// 연동 데이터<br/>
    /// ------------------<br/>
    /// ▷ 인증키<br/>
    /// ▷ 서버 리스트<br/>
    ///
    ///
    /// Prerequisite<br/>
    /// ------------------<br/>
    /// 계정이 존재해야 합니다.<br/>
    ///
    /// 
    /// Error Code<br/>
    /// ------------------<br/>
    /// ▷ 1021 : 요청 데이터에 유효하지 않은 값이 있습니다.<br/>
    /// ▷ 1011 : 유효하지 않은 계정입니다.<br/>
    /// ▷ 1016 : 계정 연동 타입이 일치하지 않습니다.<br/>
    /// ▷ 1017 : 연동되지 않은 계정입니다.<br/>
    /// ▷ 1026 : 제재 중인 계정입니다.<br/>
    /// ▷ 1024 : 인증 번호 생성에 실패했습니다.<br/>
    /// 
    /// </summary>
	internal sealed class LoginUserByInputService : Service<Request>
    {
        public override eProtocolCode ProtocolCode { get { return eProtocolCode.eProtocolCodeLogin; } }
        public override short ProtocolVersion { get { return 1; } }
        
        internal override IResponseContent Process(GameSession session, Request request)
        {
            int errorCode = Successful;

            // The assert only fires in debug builds; in release builds, the check below is what
            // rejects an empty account.
            Debug.Assert(!string.IsNullOrEmpty(request.account));
			if (string.IsNullOrEmpty(request.account))
				return ResponseError(eGeneralResult.InvalidParameters);

            AccountData account = null;

            // The raw accountRelation value is cast without a range check; any value other than
            // None takes the linked-account path below.
            eAccountRelation targetServerRelationType = (eAccountRelation)request.accountRelation;

            switch (targetServerRelationType)
            {
                // With no relation, request.account is treated as the account's serial code.
                case eAccountRelation.eAccountRelationNone:
                    {
                        account = AccountData.GetBySerialCode(request.account);
                        if (account == null)
                            return ResponseError(eAuthenticationResult.NoSerialCode);
                    }
                    break;
                default:
                    {
                        // For linked logins, request.account is the external identity, and the
                        // relationship record maps it to a user id.
                        var accountRelationship = AccountData.GetAccountRelationship(request.account);
                        if (accountRelationship == null)
                            return ResponseError(eAuthenticationResult.NoSerialCode);

                        // The requested relation type must equal the stored one; for example,
                        // asking for Facebook against a record of another type yields 1016.
                        if ((int)targetServerRelationType != accountRelationship.relationType)
                            return ResponseError(1016);

						// A record with an invalid user id, or one flagged as not related, yields
						// 1017.
						if (!Player.IsValidID(accountRelationship.userId) || !accountRelationship.related)
							return ResponseError(1017);

                        account = AccountData.GetByUserId(accountRelationship.userId);
                        if (account == null)
                            return ResponseError(eAuthenticationResult.NoSerialCode);
                    }
                    break;
            }

            // sanction check
            if (account.State != ePlayerState.eNormal)
            {
                // The sanction is still active, so the state and end time are sent with error
                // 1026; ResponseContent deliberately skips error logging for this code.
                if (DateTime.Now < account.SanctionEndDatetime)
                {
                    Response tmpResponse = new Response();
                    tmpResponse.playerState = (byte)account.State;
                    tmpResponse.SanctionEndDatetime = account.SanctionEndDatetime;

                    return ResponseError(1026, tmpResponse);
                }
                else
                {
                    // The sanction has expired, so UpdateSanctions is called and the login
                    // continues in this same request.
                    account.UpdateSanctions();
                }
            }

            // The player cached in the session is reused only if it belongs to this account.
            // Otherwise the account's Player is used, and when that is null a filled player is
            // loaded and cached in the session.
            PlayerData playerData = session.GetData<PlayerData>("PlayerData");
            if (playerData == null ||
                playerData.UserId != account.UserId)
            {
                playerData = account.Player;
                if (playerData == null)
                {
                    playerData = account.GetFilledPlayer(account.UserId);
                    session.SetData("PlayerData", playerData);
                }
            }

            // 계정과 유저 데이터 정합성 체크
            CheckDataConsistency(account, playerData);

            int recommendServerIndex = 0;
            // recommendServerIndex is filled in by GetEnableGameServers and passed unchanged into
            // the response.
            var gameServers = playerData.GetEnableGameServers(out recommendServerIndex);
            var chattingServers = playerData.GetEnableChattingServers();
            var partyServers = playerData.GetEnablePartyServers();
            var occupationWarServers = playerData.GetEnableOccupationWarServers();
            var rankingServers = playerData.GetEnableRankingServers();

            // 인증 번호 생성하고 중복되지 않을 때 까지 시도
            System.UInt64 authenticationNumber = 0;
            // Up to 10 attempts are made. Each attempt generates a number, writes it to the
            // account (with platform and device info) and to the player, and stops once the number
            // is valid. An exception in any step resets the number to 0 and moves on to the next
            // attempt. After the loop, an invalid number produces error 1024.
            for (int i=0; i < 10; i++)
            {
                try 
                {
                    // 인증 번호 생성
                    authenticationNumber = AccountData.GenerateAuthenticationNumber();

                    // 데이터 베이스 반영
                    account.UpdateByInput(authenticationNumber, request.platformType, request.deviceModel, request.deviceOs);
                    playerData.UpdateAuthenticationNumber(authenticationNumber);                    

                    // validate
                    if (Identifier.IsValidAuthenticationNumber(authenticationNumber))
                    {
                        break;
                    }
                }
                catch 
                {
                    authenticationNumber = 0;
                }
            }
            
            Debug.Assert(Identifier.IsValidAuthenticationNumber(authenticationNumber));
            if (Identifier.IsValidAuthenticationNumber(authenticationNumber) == false)
            {
                return ResponseError(1024);
            }
            
            // Session 셋업
            session.SetData("AccountData", account);
            // The number is stored as a string keyed by the user id; for example, user 42 with
            // number 123 becomes session["42"] = "123".
            session.SetData(account.UserId.ToString(), authenticationNumber.ToString());

            Response response;
            // MakeResponse reads AuthenticationNumber back from the account object, not from the
            // local variable, so the response carries whatever the account object holds after
            // UpdateByInput.
            errorCode = MakeResponse(account, gameServers, recommendServerIndex, chattingServers, partyServers, occupationWarServers, rankingServers, out response);
            if (errorCode != Successful)
                return ResponseError(errorCode);

            return ResponseSuccess(response);
        }

        /// <summary>
        /// Fails only on a null account, returning NoSerialCode. The response timestamp is the
        /// server's local time at the moment the response is built.
        /// </summary>
        private int MakeResponse(AccountData account, NetworkAddress[] gameServers, int recommendGameServerIndex, NetworkAddress[] chattingServers, NetworkAddress[] partyServers, NetworkAddress[] occupationWarServers, NetworkAddress[] rankingServers, out Response response)
        {
            response = null;

            Debug.Assert(account != null);
            if (account == null)
                return eAuthenticationResult.NoSerialCode;

            response = new Response(account.SerialCode, account.AuthenticationNumber, account.Nickname, gameServers, recommendGameServerIndex, chattingServers, partyServers, occupationWarServers, rankingServers, DateTime.Now);
            return Successful;
        }

        /// <summary>
        /// The account's nickname is authoritative: when the player's nickname differs, the player
        /// is renamed to match. Null arguments are silently ignored in release builds.
        /// </summary>
        private void CheckDataConsistency(AccountData account, PlayerData player)
        {            
            Debug.Assert(account != null);
            if (account == null) return;

            Debug.Assert(player != null);
            if (player == null) return;

            if (account.Nickname != player.Nickname)
                player.ChangeNickname(account.Nickname, false);
        }
    }
}
