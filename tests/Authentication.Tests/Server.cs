/*
 * Starts the server's managers once, in the static constructor, then sends each request through
 * IndexController inside an ASP.NET session that the test owns. Post sets HttpContext.Current for
 * a single controller call only. SetServers and SetServerState rewrite the server table and the
 * Redis state hash, which every test reads. The assembly attribute makes the tests run one at a
 * time.
 */
using System;
using System.Configuration;
using System.IO;
using System.Web;
using System.Web.SessionState;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelveBex.EvilOfDarkness.Database;
using PelveBex.EvilOfDarkness.Protocol.Common;
using PelveBex.EvilOfDarkness.Protocol.Common.Define;
using PelveBex.EvilOfDarkness.Redis;
using PelveBex.EvilOfDarkness.Server.Authentication.Controllers;
using PelveBex.EvilOfDarkness.Server.Authentication.Service;
using PelveBex.EvilOfDarkness.Server.Configuration;
using PelveBex.EvilOfDarkness.Server.Core;
using StackExchange.Redis;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Authentication.Tests
{
    /// <summary>
    /// Starts the managers as Application_Start does, against the MariaDB and Redis that .ci/run
    /// starts, and posts messages through IndexController with an ASP.NET session of the test's own.
    /// </summary>
    internal static class Server
    {
        /// <summary>
        /// Connects on its own to the configuration under "redis:state", the server that
        /// RedisConnectorManager names "state".
        /// </summary>
        private static readonly ConnectionMultiplexer redis = ConnectionMultiplexer.Connect(ConfigurationManager.AppSettings["redis:state"]);
        private static readonly string database = ConfigurationManager.ConnectionStrings["Authentication"].ConnectionString;

        static Server()
        {
            // SetServers calls ServerConfigurationManager.Initialize again, because it reloads the
            // server rows after it rewrites them.
            ServiceManager.Instance.Initialize();
            DaoManager.Instance.Initialize();
            RedisConnectorManager.Instance.Initialize();
            ServerConfigurationManager.Instance.Initialize();

            // Once a test's HttpContext has been current, Mono reads the configuration through the web
            // host, which the test lacks: the settings are all read here first.
            foreach (eProtocolCode code in Enum.GetValues(typeof(eProtocolCode)))
                ServiceManager.Instance.Get(code).PostProcess(new GameSession(), new ProtocolBase { protocolCode = code });
        }

        internal static IHttpSessionState NewSession()
        {
            // Each call gets a new 32-hex-character id, so sessions made by different tests share
            // no items. The session is new, writable, in-process and lasts 20 minutes.
            return new HttpSessionStateContainer(Guid.NewGuid().ToString("N"), new SessionStateItemCollection(), new HttpStaticObjectsCollection(),
                20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false);
        }

        internal static ProtocolBase Post(IHttpSessionState session, eProtocolCode code, object request, short version = 1)
        {
            // A string request is sent unchanged as the content, so raw or malformed JSON such as
            // "{" reaches the controller as written. Any other object is serialized first.
            return Post(session, new ProtocolBase { protocolCode = code, version = version, content = request as string ?? JsonConvert.SerializeObject(request) });
        }

        internal static ProtocolBase Post(IHttpSessionState session, ProtocolBase protocol)
        {
            HttpContext.Current = Context(session);
            try
            {
                return new IndexController().Post(protocol);
            }
            finally
            {
                // Clearing the context in finally means a controller call that throws leaves no
                // current context behind for the next test.
                HttpContext.Current = null;
            }
        }

        internal static HttpContext Context(IHttpSessionState session)
        {
            var context = new HttpContext(new HttpRequest("", "http://127.0.0.1/Index", ""), new HttpResponse(new StringWriter()));
            SessionStateUtility.AddHttpSessionStateToContext(context, session);
            return context;
        }

        internal static JObject Content(ProtocolBase protocol)
        {
            return JObject.Parse(protocol.content);
        }

        /// <summary>
        /// Posts the message, asserts that it succeeded and gives its content.
        /// </summary>
        internal static JObject Ok(IHttpSessionState session, eProtocolCode code, object request)
        {
            var result = Post(session, code, request);
            Assert.Equal(0, result.resultCode);
            return Content(result);
        }

        internal static string UniqueName(string prefix = "user_")
        {
            // Takes 16 of the Guid's 32 hex characters, so the default gives 21-character names
            // such as "user_" followed by 16 hex digits.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 16);
        }

        internal static object Scalar(string sql, params object[] parameters)
        {
            using (var connection = new MySqlConnection(database))
            {
                connection.Open();
                var command = new MySqlCommand(sql, connection);
                // The parameters come in name and value pairs: Scalar(sql, "@t", 5) binds @t to 5.
                // An odd count throws IndexOutOfRangeException when it reads the missing value.
                for (int i = 0; i < parameters.Length; i += 2)
                    command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);

                // Gives the first column of the first row, or null when the statement returns no
                // rows, as DELETE and INSERT do.
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Makes the server rows, type by type as eServerType numbers them, and loads them.
        /// </summary>
        internal static void SetServers(params (int type, string url, int count)[] servers)
        {
            // Every existing row is removed first, so only the servers passed in remain. Each one
            // gets port 9000.
            Scalar("DELETE FROM server");
            foreach (var server in servers)
                Scalar("INSERT INTO server (server_type, url, port, recently_access_count) VALUES (@t, @u, @p, @c)",
                    "@t", server.type, "@u", server.url, "@p", 9000, "@c", server.count);

            // Reloads the configuration so the managers see the rows just written.
            ServerConfigurationManager.Instance.Initialize();
        }

        /// <summary>
        /// Writes a game server's state as the game servers do.
        /// </summary>
        internal static void SetServerState(string name, int userCount, bool open)
        {
            // Overwrites only this name's field in the hash. The fields of other servers stay as
            // they were.
            redis.GetDatabase().HashSet(ServerState.KEY, name,
                JsonConvert.SerializeObject(new ServerState { m_server_name = name, m_user_num = userCount, m_server_open = open }));
        }
    }
}
