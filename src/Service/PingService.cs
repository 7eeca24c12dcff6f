/*
 * Health-check service for the ping protocol. Its Process ignores the session and the request
 * contents and always answers success with a Response built from true. Like the other services, it
 * is created by ServiceManager's reflection scan and reached through the base PostProcess, which
 * still deserializes the body and checks the protocol code and version first.
 */
using System.Diagnostics;
using System.Transactions;
using System.Web.Http;

using PelveBex;
using PelveBex.EvilOfDarkness.Database;
using PelveBex.EvilOfDarkness.Server.Core;

using PelveBex.EvilOfDarkness.Define;
using PelveBex.EvilOfDarkness.Protocol.Common.Define;

using PelveBex.EvilOfDarkness.Protocol.Ping.Ping;

namespace PelveBex.EvilOfDarkness.Server.Authentication.Service
{       
    /// <summary>
    /// 인증 서버의 작동 상태를 확인합니다.<br/>
    ///
    /// 
    /// Error Code<br/>
    /// ------------------<br/>
    /// ▷ 오류 없음.<br/>
    /// 
    /// 
    /// </summary>
	internal sealed class PingService : Service<Request>
    {
        public override eProtocolCode ProtocolCode { get { return eProtocolCode.eProtocolCodePing; } }
        public override short ProtocolVersion { get { return 1; } }

        internal override IResponseContent Process(GameSession session, Request request)
        {
            return ResponseSuccess(MakeResponse());
        }

        private Response MakeResponse()
        {
            return new Response(true);
        }
    }
}
