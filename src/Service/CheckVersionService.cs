/*
 * Tells a client which app version the service expects, where to connect, the current service
 * state, and the load of each game server. The expected version comes from the game-service row
 * for the request's service location and market type. Comparing the client's version code with
 * that row picks one of three paths. A newer client gets the stage link, a matching one gets the
 * live link, and an older one gets a VersionMismatch error that still carries a full response with
 * a fixed link. Server load is read from a Redis hash through the "state" connector, and
 * CalcServerState turns each count into a crowd level.
 */
namespace PelveBex.EvilOfDarkness.Server.Authentication.Service
{
    using System;
	using System.Diagnostics;
    using System.Collections.Generic;
    using System.Net.Http.Headers;
    using System.Web;

    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json;
    using NLog;

    using PelveBex.EvilOfDarkness.Define;
    using PelveBex.EvilOfDarkness.Database;
    using PelveBex.EvilOfDarkness.Database.Configuration;
    using PelveBex.EvilOfDarkness.Protocol;
    using PelveBex.EvilOfDarkness.Protocol.Common.Data;
    using PelveBex.EvilOfDarkness.Protocol.Common.Define;
    using PelveBex.EvilOfDarkness.Protocol.Authentication.CheckVersion;
    using PelveBex.EvilOfDarkness.Redis;
    using PelveBex.EvilOfDarkness.Server.Core;
    using PelveBex.EvilOfDarkness.Server.Authentication.Core;
    using Version = PelveBex.EvilOfDarkness.Define.Version;

    sealed class CheckVersionService : Service<Request>
    {
        public override eProtocolCode ProtocolCode
        {
            get { return eProtocolCode.RequestCheckVersion; }
        }

        public override short ProtocolVersion
        {
            get { return 1; }
        }

        /// <summary>
        /// Maps a user count to a crowd level using inclusive upper bounds. A negative count gives
        /// -1, up to 300 gives Crowd_1, 301–700 Crowd_2, 701–1100 Crowd_3, 1101–5000 Crowd_4, and
        /// anything above Crowd_5. For example, 850 users gives Crowd_3, and exactly 300 still
        /// gives Crowd_1.
        /// </summary>
        private int CalcServerState(int user_num)
        {
            int server_swell_state = -1;

            if (user_num < 0)
                server_swell_state = -1;
            else if (user_num <= 300)
                server_swell_state = (int)GeneralConfig.Res.ServerSwellState.Crowd_1;
            else if (user_num <= 700)
                server_swell_state = (int)GeneralConfig.Res.ServerSwellState.Crowd_2;
            else if (user_num <= 1100)
                server_swell_state = (int)GeneralConfig.Res.ServerSwellState.Crowd_3;
            else if (user_num <= 5000)
                server_swell_state = (int)GeneralConfig.Res.ServerSwellState.Crowd_4;
            else
                server_swell_state = (int)GeneralConfig.Res.ServerSwellState.Crowd_5;

            return server_swell_state;
        }

        internal override IResponseContent Process(GameSession session, Request request)
        {
            int result = Successful;

            // The DAO is set up by DaoManager.Initialize in Application_Start. A null here means
            // that step did not complete, and the request fails with Failure.
            GameServiceDao dao = DaoManager.Instance.Configuration.gameServiceDao;
            Debug.Assert(dao != null);
            if (dao == null)
                return ResponseError(eGeneralResult.Failure);

            eServiceLocation serviceLocation = (eServiceLocation)request.serviceCode;
            eMarketType marketType = (eMarketType)request.marketType;

            // There is no fallback row; an unknown location and market pair ends with
            // NoVersionInfo.
            TableGameService serviceData = dao.Select(serviceLocation, marketType);
            if (serviceData == null)
                return ResponseError(eAuthenticationResult.NoVersionInfo);

            int selectedMajorAppVersion = serviceData.appVersionMajor;
            int selectedMinorAppVersion = serviceData.appVersionMinor;
            // Only the major and minor numbers come from the table; the build part is passed as
            // GotoVersion.BUILD_NUMBER_KEEP.
            uint selectedVersionCode = Version.ToCode(selectedMajorAppVersion, selectedMinorAppVersion, GotoVersion.BUILD_NUMBER_KEEP);

            eServiceState serviceState;
            string accessAddress;
            // A positive result means the client's code compares above the table's, zero means
            // equal, and negative means below.
            int compareResult = Version.CompareByContent(request.appVersionCode, selectedVersionCode);
            if (compareResult > 0)
            {
                accessAddress = serviceData.accessLinkStage;
                // A client build newer than the live one is sent to the stage link, always with
                // InitialProduction state.
                serviceState = eServiceState.InitialProduction;
            }
            else if (compareResult == 0)
            {
                accessAddress = serviceData.accessLinkLive;
                serviceState = (eServiceState)serviceData.state;
                // RowTest holds only while server local time lies within startDate..endDate, both
                // ends inclusive. Outside that window the client sees InitialProduction instead.
                if (serviceState == eServiceState.RowTest)
                {
                    DateTime serverTime = DateTime.Now;
                    if (serverTime < serviceData.startDate || serviceData.endDate < serverTime)
                    {
                        serviceState = eServiceState.InitialProduction;
                    }
                }
            }
            else
            {
                // The error code is recorded but the method does not return yet, so the response
                // below is still built and sent along with the error.
                result = eAuthenticationResult.VersionMismatch;
                accessAddress = "https://onesto.re/0000746295";
                serviceState = (eServiceState)serviceData.state;
            }

            RedisConnector connManagement = RedisConnectorManager.Instance["state"];
            Debug.Assert(connManagement != null);
            if (connManagement == null)
                return ResponseError(eConnectionResult.CannotFindModuleServiceInfo);

            List<ServerStatePK> serverStatePKList = new List<ServerStatePK>();
            {
                // Only the hash values are used. One ServerStatePK is added per entry, in the
                // dictionary's enumeration order.
                var server_states = connManagement.HashGetAll<ServerState>(ServerState.KEY);
                foreach (var server in server_states.Values)
                {
                    int server_state = CalcServerState(server.m_user_num);

                    ServerStatePK server_state_PK = new ServerStatePK(server.m_server_name, server.m_user_num, server.m_server_open, server_state);

                    serverStatePKList.Add(server_state_PK);
                }
            }

            Response response;
            // dataVersion is sent as 0. The return value is ignored because MakeResponse always
            // returns Successful.
            MakeResponse(selectedVersionCode, /* dataVersion */0, accessAddress, serviceState
                , serviceData.startDate, serviceData.endDate, serverStatePKList.ToArray(), out response);
            // result differs from Successful only on the version-mismatch path, and that error
            // still carries the response.
            if (result != Successful)
                return this.ResponseError(result, response);

            return this.ResponseSuccess(response);
        }
        

        private int MakeResponse(uint appVersionCode, int dataVersion, string accessAddress, eServiceState serviceState, DateTime startDatetime, DateTime endDatetime, ServerStatePK[] serverStatePKList, out Response response)
        {
            response = new Response(appVersionCode, dataVersion, accessAddress, serviceState, startDatetime, endDatetime, serverStatePKList);
        	
            return Successful;
        }
    }
}
