/*
 * Finds the serial code of the account linked to an external account id, on behalf of the account
 * already in the session. It needs a non-blank id, a relation type other than UserSerialCode, and
 * an AccountData stored in the session by an earlier create or login. The lookup goes from the
 * relationship row to a user id, then to that user's AccountData, and finally to its serial code.
 */
namespace PelveBex.EvilOfDarkness.Server.Authentication.Service
{
	using System.Diagnostics;
    using System.Net.Http.Headers;
    using System.Web;

    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json;
    using NLog;

    using PelveBex.EvilOfDarkness.Define;
    using PelveBex.EvilOfDarkness.Database.Authentication;
    using PelveBex.EvilOfDarkness.Protocol;
    using PelveBex.EvilOfDarkness.Protocol.Common.Data;
    using PelveBex.EvilOfDarkness.Protocol.Common.Define;
    using PelveBex.EvilOfDarkness.Protocol.Authentication.GetAccountRelation;
    using PelveBex.EvilOfDarkness.Redis;
    using PelveBex.EvilOfDarkness.Server.Core;
    using PelveBex.EvilOfDarkness.Server.Authentication.Core;

    sealed class GetAccountRelationService : Service<Request>
    {
        public override eProtocolCode ProtocolCode
        {
            get { return eProtocolCode.RequestGetAccountRelation; }
        }

        public override short ProtocolVersion
        {
            get { return 1; }
        }

        internal override IResponseContent Process(GameSession session, Request request)
        {
            int result = Successful;

            // IsNullOrWhiteSpace alone already rejects null, empty and all-space ids.
            if (string.IsNullOrEmpty(request.account) || string.IsNullOrWhiteSpace(request.account))
                return ResponseError(eGeneralResult.InvalidParameters);

            eAccountRelation relationType = (eAccountRelation)request.relationType;

            // A serial code is not an external relation, so asking for one is treated as bad
            // input.
            if (relationType == eAccountRelation.UserSerialCode)
                return ResponseError(eGeneralResult.InvalidParameters);

            AccountData accountData = session.GetData<AccountData>("AccountData");
            Debug.Assert(accountData != null);
            if (accountData == null)
                return ResponseError(eAuthenticationResult.CannotFindCurrentAccountInfo);

            TableAccountRelationship relatedAccountData = accountData.GetRelatedAccount(request.account);
            AccountData relatedAccount = AccountData.GetByUserId(relatedAccountData.userId);

            // If no account exists for the linked user id, an empty serial code is returned as a
            // success rather than an error.
            string serialCode = relatedAccount != null ? relatedAccount.SerialCode : string.Empty;

            Response response;
            result = MakeResponse(serialCode, out response);
            if (result != Successful)
                return ResponseError(result);

            return this.ResponseSuccess(response);
        }
        

        /// <summary>
        /// Always returns Successful.
        /// </summary>
        private int MakeResponse(string serialCode, out Response response)
        {
            response = new Response(serialCode);

            return Successful;
        }
    }
}
