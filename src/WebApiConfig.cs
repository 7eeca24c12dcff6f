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
}
