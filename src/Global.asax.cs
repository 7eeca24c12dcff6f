/*
 * Boots the authentication web service and ties each ASP.NET session to a GameSession. On start it
 * registers Web API routes and gives the "Default" route a handler that requires session state. It
 * then initializes the service, DAO, Redis and configuration managers, switches JSON output to
 * Json.NET with nulls left out, and starts the scheduler last. Any startup exception is logged and
 * swallowed, so steps after the failing one never run. When a session ends, the account stored in
 * its GameSession is removed from GameSessionManager by serial code.
 */
using System;
using System.Web;
using System.Web.Http;
using System.Web.SessionState;
using System.Resources;

using System.Security.Principal;

using NLog;

using Newtonsoft.Json;

using PelveBex.EvilOfDarkness.Database;
using PelveBex.EvilOfDarkness.Server.Core;
using PelveBex.EvilOfDarkness.Protocol;
using PelveBex.EvilOfDarkness.Redis;
using PelveBex.EvilOfDarkness.Server.Configuration;
using PelveBex.EvilOfDarkness.Server.Authentication.Core;
using PelveBex.EvilOfDarkness.Server.Authentication.Scheduler;
using PelveBex.EvilOfDarkness.Server.Authentication.Service;

namespace PelveBex.EvilOfDarkness.Server.Authentication
{
    public class WebApiApplication : System.Web.HttpApplication
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetLogger("WebApiApplication");

        protected void Application_Start()
        {
            try
            {

                GlobalConfiguration.Configure(WebApiConfig.Register);
                ((System.Web.Routing.Route)System.Web.Routing.RouteTable.Routes["Default"]).RouteHandler = new SessionRouteHandler();

                ServiceManager.Instance.Initialize();

                DaoManager.Instance.Initialize();

                RedisConnectorManager.Instance.Initialize();

                ServerConfigurationManager.Instance.Initialize();

                {
                    // Null properties are dropped from every JSON response, and Json.NET
                    // attributes apply rather than data-contract rules.
                    var jsonFormatter = GlobalConfiguration.Configuration.Formatters.JsonFormatter;
                    jsonFormatter.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;
                    jsonFormatter.UseDataContractJsonSerializer = false;
                }

                // Started after every manager it may use; Application_End shuts it down.
                SchedulerManager.Instance.Initialize();

                logger.Info("Start server succeeded.");

            }
            catch (System.Exception e)
            {
                string message = "Start server failed! : " + e.Message;

                logger.Error(message);
                logger.Error(e.StackTrace);
            }
        }

        protected void Application_End()
        {
            try
            {
                SchedulerManager.Instance.Shutdown();
            }
            catch (System.Exception e)
            {
                string message = "End server failed! : " + e.Message;

                logger.Error(message);
                logger.Error(e.StackTrace);
            }
        }
        

        protected void Application_PostAuthorizeRequest()
        {
            // Forces a read-write session on every request so services can read and write
            // GameSession data between calls.
            HttpContext.Current.SetSessionStateBehavior(SessionStateBehavior.Required);
        }

        protected void Session_Start()
        {
            logger.Info($"[Session Start]    [DateTime] : {DateTime.Now}    [Session ID] : {Session.SessionID}");
        }

        protected void Session_End()
        {
            // The GameSession stored under "session" exists only for sessions that reached a
            // service. Sessions that never got one, or never stored an AccountData, skip the
            // removal.
            GameSession session = (GameSession)Session["session"];

            if (session != null)
            {
                AccountData accountData = session.GetData<AccountData>("AccountData");
                if(accountData != null)
                GameSessionManager.Remove(accountData.SerialCode);
            }

            logger.Info($"[Session End]    [DateTime] : {DateTime.Now}");
        }
    }
}
