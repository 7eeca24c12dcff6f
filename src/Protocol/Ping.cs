/*
 * Ping message shapes: an empty request and a reply holding only an alive flag.
 */
namespace PelveBex.EvilOfDarkness.Protocol.Ping.Ping
{
    public class Request
    {
    }

    public class Response
    {
        public bool alive;

        public Response(bool alive)
        {
            this.alive = alive;
        }
    }
}
