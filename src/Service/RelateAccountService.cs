/*
 * Links or unlinks an external account to the account already authenticated in the session, then
 * issues a new authentication number. The session must already hold "AccountData", which is set by
 * the login service or by the base class cache setup from the request's authentication number; the
 * player is taken from the session or loaded. After Validate succeeds, Relate or Unrelate runs
 * depending on request.relate, and Facebook changes are mirrored onto the player. The new number
 * replaces the one stored under the user id key and is returned together with the serial code.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Transactions;
using System.Web.Http;

using PelveBex;
using PelveBex.EvilOfDarkness.Database;
using PelveBex.EvilOfDarkness.Server.Core;

using PelveBex.EvilOfDarkness.Define;
using PelveBex.EvilOfDarkness.Protocol.Common.Define;

using PelveBex.EvilOfDarkness.Protocol.Authentication.RelateAccount;

using PelveBex.EvilOfDarkness.Server.Authentication.Core;

namespace PelveBex.EvilOfDarkness.Server.Authentication.Service
{       
	/// <summary>
    /// 계정이 현재 사용되고 있는 계정과 데이터 연결<br/>
    ///
    ///
    /// 연동 데이터<br/>
    /// ------------------<br/>
    /// ▷ 현재 사용중인 계정 테이블의 데이터와 연결된다.<br/>
	/// ▷ 연결 또는 해제 후 새 인증키를 반환한다.<br/>
	///
    ///
    /// Prerequisite<br/>
    /// ------------------<br/>
	/// ▷ 인증키 필수<br/>
    ///
    /// 
    /// Error Code<br/>
    /// ------------------<br/>
	/// ▷ 1016 : 연동 타입이 유효하지 않습니다.<br/>
	/// ▷ 10105 : 세션에 계정 정보가 없습니다.<br/>
	/// ▷ 1023 : 유효하지 않은 유저 ID입니다.<br/>
	/// ▷ 1024 : 인증 번호 생성에 실패했습니다.<br/>
	/// ▷ 1011 : 유효하지 않은 계정입니다.<br/>
    /// </summary>
    internal sealed class RelateAccountService : Service<Request>
    {
        public override eProtocolCode ProtocolCode { get { return eProtocolCode.eProtocolCodeRelateAccount; } }
        public override short ProtocolVersion { get { return 1; } }

        internal override IResponseContent Process(GameSession session, Request request)
        {
            int errorCode = Successful;

            eAccountRelation relationType = (eAccountRelation)request.relationType;
			// None is not a linkable type, so it is rejected with 1016 before the session is read.
			if (relationType == eAccountRelation.eAccountRelationNone)
				return ResponseError(1016);

            // The account comes from the session, not from the request; without an earlier login
            // or cache setup, this fails with CannotFindCurrentAccountInfo.
            AccountData account = session.GetData<AccountData>("AccountData");
            Debug.Assert(account != null);
            if (account == null)
                return ResponseError(eAuthenticationResult.CannotFindCurrentAccountInfo);
            
            // This is the same player lookup as in login: reuse the cached player only when its
            // user id matches, otherwise fall back to the account's player or load one.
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

            Debug.Assert(Player.IsValidID(account.UserId));
            if (Player.IsValidID(account.UserId) == false)
            {
                return ResponseError(eAuthenticationResult.InvalidUid);
            }

            // Validate runs for both linking and unlinking, and any error code it returns is sent
            // to the client unchanged.
            errorCode = account.Validate(request.account, relationType);
            if (errorCode != Successful)
            {
                return ResponseError(errorCode);
            }

            if (request.relate == true)
            {
                errorCode = account.Relate(request.account, relationType, account.UserId);
                if (errorCode != Successful)
                {
                    return ResponseError(errorCode);
                }

				// 페이스북 계정 연동 설정
				if (relationType == eAccountRelation.eAccountRelationFacebook)
					playerData.SetRelatedFacebookAccount(request.account, true);
            }
            else
            {
                // Unlinking passes the same external id and type; for Facebook, the player's
                // stored Facebook account is then cleared to an empty string.
                errorCode = account.Unrelate(request.account, relationType, account.UserId);
                if (errorCode != Successful)
                {
                    return ResponseError(errorCode);
                }

				// 페이스북 계정 연동 해제
				if (relationType == eAccountRelation.eAccountRelationFacebook)
					playerData.SetRelatedFacebookAccount(string.Empty, true);
            }

			// 인증 번호 생성하고 중복되지 않을 때 까지 시도
            System.UInt64 authenticationNumber = 0;
            // This is the same 10-attempt loop as in login, except that only the authentication
            // number is written to the account, without device data.
            for (int i=0; i < 10; i++)
            {
                try 
                {
                    // 인증 번호 생성
                    authenticationNumber = AccountData.GenerateAuthenticationNumber();

                    // 데이터 베이스 반영
                    account.UpdateAuthenticationNumber(authenticationNumber);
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

            // Overwrites the number previously stored under the user id key; the AccountData entry
            // in the session is left as it is.
            session.SetData(account.UserId.ToString(), authenticationNumber.ToString());

            Response response;
            errorCode = MakeResponse(account.SerialCode, authenticationNumber, out response);
            if (errorCode != Successful)
                return ResponseError(errorCode);

            return ResponseSuccess(response);
        }

        /// <summary>
        /// Rejects an empty serial code with NoSerialCode and an invalid number with InvalidUid.
        /// The caller has already checked the number, so the second check only repeats it.
        /// </summary>
        private int MakeResponse(string serialCode, ulong authenticationNumber, out Response response)
        {
            response = null;

            Debug.Assert(!string.IsNullOrEmpty(serialCode));
			if (string.IsNullOrEmpty(serialCode))
				return eAuthenticationResult.NoSerialCode;

            Debug.Assert(Identifier.IsValidAuthenticationNumber(authenticationNumber));
			if (Identifier.IsValidAuthenticationNumber(authenticationNumber) == false)
				return eAuthenticationResult.InvalidUid;

			response = new Response(serialCode, authenticationNumber);
			return Successful;
        }
    }
}
