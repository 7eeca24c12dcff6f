/*
 * Contract for a protocol handler: PostProcess turns a session and a request into a response, and
 * each handler reports its protocol code and version.
 */
namespace PelveBex.EvilOfDarkness.Server.Authentication.Service
{
    using PelveBex.EvilOfDarkness.Protocol.Common;
    using PelveBex.EvilOfDarkness.Protocol.Common.Define;
    using PelveBex.EvilOfDarkness.Server.Core;

    interface IService
    {
        IResponseContent PostProcess(GameSession session, ProtocolBase protocol);

        eProtocolCode ProtocolCode { get; }

        short ProtocolVersion { get; }
    }
}
