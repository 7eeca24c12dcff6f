using System.Web.Http;

namespace PelveBex.EvilOfDarkness.Server.Authentication
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Attribute routes are mapped before the conventional route so that controllers with
            // route attributes are matched by them first.
            config.MapHttpAttributeRoutes();

            config.Routes.MapHttpRoute(
                name: "Default",
                routeTemplate: "{controller}",
                defaults: new { id = RouteParameter.Optional });
        }
    }

    /// <summary>
    /// Hands the Web API route to a handler that asks for session state: Mono's SessionStateModule
    /// ignores SetSessionStateBehavior and makes a session only for such a handler.
    /// </summary>
    internal sealed class SessionRouteHandler : System.Web.Routing.IRouteHandler
    {
        public System.Web.IHttpHandler GetHttpHandler(System.Web.Routing.RequestContext requestContext)
        {
            return new SessionControllerHandler(requestContext.RouteData);
        }

        private sealed class SessionControllerHandler : System.Web.Http.WebHost.HttpControllerHandler, System.Web.SessionState.IRequiresSessionState
        {
            public SessionControllerHandler(System.Web.Routing.RouteData routeData) : base(routeData)
            {
            }
        }
    }
}
