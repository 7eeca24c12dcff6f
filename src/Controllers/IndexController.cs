/*
 * Handles each HTTP POST to the authentication endpoint by looking up the service registered for
 * the packet's protocol code, attaching a per-client GameSession kept in ASP.NET session state,
 * stripping all whitespace from the packet content and passing session and packet to the service's
 * PostProcess. A failure at any of these steps is answered with a ResponseContent that carries a
 * numeric result code and, where the request has one, the request's own protocol code, rather than
 * with an HTTP error status.
 */
namespace PelveBex.EvilOfDarkness.Server.Authentication.Controllers
{
    using System;
    using System.Diagnostics;
    using System.Text;
    using System.Web;
    using System.Web.SessionState;
    using System.Web.Http;
    using NLog;
    using PelveBex.EvilOfDarkness.Define;
    using PelveBex.EvilOfDarkness.Protocol.Common;
    using PelveBex.EvilOfDarkness.Protocol.Common.Define;
    using PelveBex.EvilOfDarkness.Server.Authentication.Service;
    using PelveBex.EvilOfDarkness.Server.Core;

    public class IndexController : ApiController
    {
        /// <summary>
        /// Key of the only session slot that GetSession reads and writes; the GameSession object
        /// for the client is stored under it.
        /// </summary>
        public const string SessionKey = "session";
        
        private static readonly Logger logger = LogManager.GetLogger("IndexController");
        [HttpPost]
        public ProtocolBase Post([FromBody] ProtocolBase protocol)
        {
            // Set either from the service response or by the catch block below.
            ProtocolBase resultProtocol = null;

            try
            {
                /* protocol 데이터 확인 */
                if (protocol == null)
                {
                    logger.Error("HTTP protocol body is null!");
                    // With no body there is no protocol code to echo, so the reply is fixed to
                    // EOD_AUTH_LOGIN with code 611.
                    return new ResponseContent(eProtocolCode.EOD_AUTH_LOGIN, 611).Protocol;
                }

                var service = ServiceManager.Instance.Get(protocol.protocolCode);
                Debug.Assert(service != null);
                // Protocol codes with no registered service are answered with code 10301 under the
                // caller's own protocol code.
                if (service == null)
                {
                    logger.Error("Not found service : " + protocol.protocolCode);
                    return new ResponseContent(protocol.protocolCode, 10301).Protocol;
                }

                // Needs ASP.NET session state to be enabled for Web API; otherwise
                // HttpContext.Current.Session is null and the catch below turns this into error 607.
                var session = this.GetSession(HttpContext.Current.Session);
                Debug.Assert(session != null);
                if (session == null)
                    return new ResponseContent(protocol.protocolCode, eAuthenticationResult.CannotFindCurrentAccountInfo).Protocol;

                /* Content 부분 파서 */
                {
                    // Removes every whitespace character before the service parses the content, so
                    // "{ \"a\": 1 }" becomes "{\"a\":1}"; spaces inside quoted values are removed
                    // too, and null content throws here and ends up as code 607.
                    StringBuilder stringBuilder = new StringBuilder();
                    string content = protocol.content;

                    for (int i = 0; i < content.Length; i++)
                    {
                        char ch = content[i];
                        if (char.IsWhiteSpace(ch))
                            continue;   // 건너뜀

                        stringBuilder.Append(ch);
                    }

                    protocol.content = stringBuilder.ToString();
                }

                /* 
                 * session은 패킷 로직 처리시 동기화 목적으로 전달된다.
                 * 각 interval에 따라 ServerStatus에서 제거함.
                 */
                var responseContent = service.PostProcess(session, protocol);
                Debug.Assert(responseContent != null);

                // A service that returns no response content is reported as code 621.
                if (responseContent == null)
                    return new ResponseContent(protocol.protocolCode, 621).Protocol;

                resultProtocol = responseContent.Protocol;
            }
            catch (Exception e)
            {
                // Any exception from the steps above is logged with its stack trace and answered
                // with code 607 under the request's protocol code.
                var log = "Post process error : " + e.Message;
                logger.Error(log);
                logger.Error(e.StackTrace);
                resultProtocol = new ResponseContent(protocol.protocolCode, 607).Protocol;
            }

            return resultProtocol;
        }

        /// <summary>
        /// NonAction keeps Web API from routing requests to this helper. It returns the GameSession
        /// stored in the ASP.NET session and, on the first request of a session, creates one and
        /// stores it so later requests in the same session reuse that object.
        /// </summary>
        [NonAction]
        private GameSession GetSession(HttpSessionState httpSessionState)
        {
            var session = (GameSession)httpSessionState[SessionKey];
            if (session == null)
            {
                logger.Info("Create new session. [Session ID] : " + httpSessionState.SessionID);

                session = new GameSession();
                httpSessionState[SessionKey] = session;
            }

            return session;
        }
    }
}
