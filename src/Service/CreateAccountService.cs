/*
 * Creates a new account with its player and issues a serial code and an authentication number.
 * Relation types other than UserSerialCode must name an unused account. For those types, the new
 * account is also validated and linked to the external id, and a FaceBook link is copied onto the
 * player. The account and player are then stored in the session under "AccountData" and
 * "PlayerData", the keys later read by the login, relation and server-recommendation services and
 * by Session_End. The response returns the serial code and authentication number, which
 * LoginUserByAuthNumberService accepts on a later call.
 */
namespace PelveBex.EvilOfDarkness.Server.Authentication.Service
{
    using System;
	using System.Diagnostics;
	using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Web;

    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json;
    using NLog;

    using PelveBex.EvilOfDarkness.Define;
    using PelveBex.EvilOfDarkness.Protocol;
    using PelveBex.EvilOfDarkness.Protocol.Common.Data;
    using PelveBex.EvilOfDarkness.Protocol.Common.Define;
    using PelveBex.EvilOfDarkness.Protocol.Authentication.CreateAccount;
    using PelveBex.EvilOfDarkness.Redis;
    using PelveBex.EvilOfDarkness.Server.Core;
    using PelveBex.EvilOfDarkness.Server.Authentication.Core;

    sealed class CreateAccountService : Service<Request>
    {
        public override eProtocolCode ProtocolCode
        {
            get { return eProtocolCode.RequestCreateAccount; }
        }

        public override short ProtocolVersion
        {
            get { return 1; }
        }

        internal override IResponseContent Process(GameSession session, Request request)
        {
            int result = Successful;

            eAccountRelation relationType = (eAccountRelation)request.relationType;
            // Serial-code-only accounts skip this check because they carry no external id. The
            // check also counts temporary accounts.
            if (relationType != eAccountRelation.UserSerialCode && AccountData.IsExistAccount(request.account, isIncludedTemporaryAccount: true))
                return ResponseError(eAuthenticationResult.IdAlreadyExists);

            string serialCode = string.Empty;
            // Tries the generator up to three times and stops at the first non-blank code. If all
            // three attempts are blank, the request ends with CannotGenerateSerialCode.
            for (int i = 0; i < 3; ++i)
            {
                serialCode = SerialCodeGenerator.Instance.Next();
                if (!string.IsNullOrWhiteSpace(serialCode))
                    break;
            }

            if (string.IsNullOrWhiteSpace(serialCode))
                return ResponseError(eAuthenticationResult.CannotGenerateSerialCode);

            if (result != Successful)
                return ResponseError(result);

            // Both values go to Create as 0; the real user id is read back from the created
            // account below.
            ulong userId = 0;
            byte gameDatabaseId = 0;
            ulong authenticationCode = AccountData.GenerateAuthenticationNumber();

            // The freshly generated number is checked before it is stored in the new account.
            if (!Identifier.IsValidAuthenticationNumber(authenticationCode))
                return ResponseError(eAuthenticationResult.InvalidAuthenticationNumber);

			AccountData account = AccountData.Create(userId, serialCode
                , authenticationCode, request.applicationVersion, request.gameDataVersion, gameDatabaseId);
			Debug.Assert(account != null);
			if (account == null)
                return ResponseError(eAuthenticationResult.FailToCreateAccount);

            // Overwrites the 0 passed to Create, so the ID check and Relate below see the id the
            // account actually received.
            userId = account.UserId;
            PlayerData player = account.Player;
            Debug.Assert(player != null);
            if (player == null)
                return ResponseError(ePlayerResult.FailedPlayerDataCreate);

            if (relationType != eAccountRelation.UserSerialCode)
            {
                Debug.Assert(Player.IsValidID(userId));
                if (!Player.IsValidID(userId))
                    return ResponseError(eAuthenticationResult.InvalidUid);

                // Validate runs before Relate. Either call's non-Successful code is returned to
                // the client unchanged.
                result = account.Validate(request.account, relationType);
                if (result != Successful)
                    return ResponseError(result);

                result = account.Relate(request.account, relationType, userId);
                if (result != Successful)
                    return ResponseError(result);

                // Only FaceBook relations also write the external id to the player, with the
                // database updated at the same time.
                if (relationType == eAccountRelation.FaceBook)
                    player.SetRelatedFacebookAccount(request.account, updateDatabase: true);
            }

            session.SetData("AccountData", account);
            if (account.Player != null)
                session.SetData("PlayerData", account.Player);

            Response response;
            result = MakeResponse(serialCode, authenticationCode, out response);
			if (result != Successful)
				return ResponseError(result);

            return this.ResponseSuccess(response);
        }
        

        private int MakeResponse(string serialCode, ulong authenticationNumber, out Response response)
        {
            response = null;

            // IsNullOrWhiteSpace already covers the empty case. A blank code returns
            // SerialCodeEmpty and leaves response null.
            if (String.IsNullOrEmpty(serialCode) || string.IsNullOrWhiteSpace(serialCode))
                return eAuthenticationResult.SerialCodeEmpty;

            // An invalid number is reported with the InvalidUid code.
            if (!Identifier.IsValidAuthenticationNumber(authenticationNumber))
                return eAuthenticationResult.InvalidUid;

            response = new Response(serialCode, authenticationNumber);

            return Successful;
        }

        /// <summary>
        /// Always uses game database 1 and asks UserIDGenerator for the next id in it; always
        /// returns Successful.
        /// </summary>
        private int GenerateUserId(out ulong userId, out byte gameDatabaseId)
        {
            gameDatabaseId = 1;
            userId = UserIDGenerator.Instance.Next(gameDatabaseId);

            return Successful;
        }

        private byte GetNextGameDatabase()
        {
            return 0;
        }

        /// <summary>
        /// Sends a GET to globalServerUrl/RegisterAccountUserSerialCode?serial_code=&lt;code&gt;
        /// and parses the response body as an integer, which becomes the result code. For example,
        /// code AB12 produces the query serial_code=AB12. A non-numeric body makes Convert.ToInt32
        /// throw; that exception is logged and rethrown like any other failure here.
        /// </summary>
        private int RegisterSerialCode(string serialCode)
        {
            try
            {
                string urlQuery = string.Format("serial_code={0}", serialCode);

                string url = string.Format("{0}/{1}?{2}"
                    , ServerStatusManager.Instance.globalServerUrl, "RegisterAccountUserSerialCode", urlQuery);
                
                logger.Info("RegisterSerialCode : " + url);


                HttpWebRequest httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
                Debug.Assert(httpWebRequest != null);
                if (httpWebRequest == null)
                    return Header.eGateServerResult.FailGlobalServerConnect;

                httpWebRequest.Method = "GET";

                // GetResponse throws WebException on HTTP error statuses, so those cases reach the
                // catch rather than the null check.
                HttpWebResponse httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse;
                Debug.Assert(httpWebResponse != null);
                if (httpWebResponse == null)
                    return Header.eGateServerResult.GatewayError;

                Stream responseStream = httpWebResponse.GetResponseStream();
                Debug.Assert(responseStream != null);
                if (responseStream == null)
                    return Header.eGateServerResult.GatewayError;

                using (StreamReader readStream = new StreamReader(responseStream, Encoding.UTF8))
                {
                    string json = readStream.ReadToEnd();
                    int responseCode = Convert.ToInt32(json);
                    return responseCode;
                }
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                logger.Error(e.StackTrace);

                throw e;
            }
        }
    }
}
