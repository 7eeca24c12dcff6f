/*
 * Answers whether an account identifier is already taken. A relation type of UserSerialCode is
 * looked up as a serial code. Every other value, including unknown ones, is looked up as an
 * account name with temporary accounts counted. The only error path is an empty account string.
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
    using PelveBex.EvilOfDarkness.Protocol.Authentication.CheckAccountExistance;
    using PelveBex.EvilOfDarkness.Redis;
    using PelveBex.EvilOfDarkness.Server.Core;
    using PelveBex.EvilOfDarkness.Server.Authentication.Core;

    sealed class CheckAccountExistanceService : Service<Request>
    {
        public override eProtocolCode ProtocolCode
        {
            get { return eProtocolCode.RequestCheckAccountExistance; }
        }

        public override short ProtocolVersion
        {
            get { return 1; }
        }

        internal override IResponseContent Process(GameSession session, Request request)
        {
            int result = Successful;

            // The assert fires only in debug builds; release builds fall through to the
            // InvalidParameters return.
            Debug.Assert(!String.IsNullOrEmpty(request.account));
            if (String.IsNullOrEmpty(request.account))
                return ResponseError(eGeneralResult.InvalidParameters);

            AccountData accountData = session.GetData<AccountData>("AccountData");

            // The raw request byte is cast with no range check, so an undefined value takes the
            // account-name branch.
            eAccountRelation relationType = (eAccountRelation)request.relationType;
            bool isExist = false;

            if (relationType != eAccountRelation.UserSerialCode)
                isExist = AccountData.IsExistAccount(request.account, isIncludedTemporaryAccount: true);
            else
                isExist = AccountData.IsExistSerialCode(request.account);

            Response response;
            result = MakeResponse(isExist, out response);
            if (result != Successful)
                return ResponseError(result);

            return this.ResponseSuccess(response);
        }
        

        /// <summary>
        /// Always returns Successful, so Process never takes the error branch after it.
        /// </summary>
        private int MakeResponse(bool existance, out Response response)
        {
            response = new Response(existance);

            return Successful;
        }
    }
}
