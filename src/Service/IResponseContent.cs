/*
 * Exposes the protocol packet that a service response carries back to the client.
 */
namespace PelveBex.EvilOfDarkness.Server.Authentication.Service
{
    using PelveBex.EvilOfDarkness.Protocol.Common;

    interface IResponseContent
    {
        ProtocolBase Protocol { get; }
    }
}
