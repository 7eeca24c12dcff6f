/*
 * Shared plumbing for request handlers. ServiceManager finds every concrete IService type in the
 * assembly by reflection, creates one instance of each and indexes it by protocol code, so each
 * code maps to exactly one handler. For a request, PostProcess deserializes the JSON content into
 * the handler's request type, fills the session cache when the request carries an authentication
 * number, checks the protocol code and version, and then calls the subclass's Process. The
 * response helpers build ResponseContent objects, which serialize the payload to JSON and log
 * error results whenever Protocol is read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using NLog;
using Newtonsoft.Json;

using PelveBex;
using PelveBex.EvilOfDarkness.Database;
using PelveBex.EvilOfDarkness.Define;
using PelveBex.EvilOfDarkness.Protocol.Common.Define;
using PelveBex.EvilOfDarkness.Protocol.Ping.Ping;
using PelveBex.EvilOfDarkness.Protocol.Common;
using PelveBex.EvilOfDarkness.Server.Authentication.Core;
using PelveBex.EvilOfDarkness.Server.Core;

namespace PelveBex.EvilOfDarkness.Server.Authentication.Service
{
	/// <summary>
	/// Service 객체에 대한 인터페이스
	/// </summary>
    internal abstract class Service<TRequest> : IService
	{
		protected static readonly Logger logger = LogManager.GetLogger("Service");
		protected static readonly Logger overTimeMeasuringLogger = LogManager.GetLogger("overtime");

		/// <summary>
		/// Result code 0 means success throughout, and ResponseContent also treats 0 as not an
		/// error.
		/// </summary>
		protected const int Successful = 0;

		/// <summary>
		/// Read once per closed generic type, from the logMeasuring app setting. bool.Parse throws
		/// if the setting is missing or is not true/false, which fails the type's initialization.
		/// </summary>
		protected static readonly bool logMeasuring =  bool.Parse(System.Configuration.ConfigurationManager.AppSettings.Get("logMeasuring"));

		public abstract eProtocolCode ProtocolCode { get; }
		public abstract short ProtocolVersion { get; }

		/// <summary>
		/// 클라이언트로부터 요청이 왔을 때 처리하는 부분
		/// </summary>
		/// <param name="session"></param>
		/// <param name="request"></param>
		/// <returns></returns>
		internal abstract IResponseContent Process(GameSession session, TRequest request);

		/// <summary>
		/// Controller에서 호출하는 처리 함수
		/// </summary>
		/// <param name="session"></param>
		/// <param name="protocol"></param>
		/// <returns></returns>
		public IResponseContent PostProcess(GameSession session, ProtocolBase protocol)
		{
			// An empty body is rejected with 611 before anything is logged or deserialized.
			if (String.IsNullOrEmpty(protocol.content))
				return ResponseError(611);

			TRequest request = default(TRequest);

			try
			{
				logger.Info(string.Format("[Response Start] ProtocolCode = [{0}]", ProtocolCode));
				// The JSON literal null deserializes to null and gets 611; malformed JSON throws
				// and gets 606.
				request = JsonConvert.DeserializeObject<TRequest>(protocol.content);
				Debug.Assert(request != null);
				if (request == null)
				{
					return ResponseError(611);
				}
			}
			catch (Exception e)
			{
				string message = string.Empty;

				if (request != null)
				{
					message = string.Format("[{0}] - {1}", request.ToString(), e.Message);
				}
				else
				{
					message = "JSON deserialization is failed. (Error : " + e.Message + ")";
				}

				logger.Error(message);
				Console.WriteLine(message);
				return ResponseError(606);
			}

			IResponseContent response = null;
			try
			{
				DateTime processStartDateTime = DateTime.MinValue;
				if (logMeasuring)
				{
					processStartDateTime = DateTime.Now;
				}

				// Steps run in order: session cache, then the protocol check, then Process. A
				// non-zero code from either of the first two stops the request before Process.
				int errorCode = SetupCache(session, request);
				if (errorCode != Successful)
					return ResponseError(errorCode);

				errorCode = CheckProtocol(protocol);
				if (errorCode != Successful)
					return ResponseError(errorCode);

				response = Process(session, request);
				// Only runs taking 1000 ms or more are logged, to the overtime logger. The
				// measured time includes the cache setup and the protocol check, and exceptions
				// skip the measurement.
				if (logMeasuring)
				{
					TimeSpan time = DateTime.Now - processStartDateTime;
					if (time.TotalMilliseconds >= 1000)
						overTimeMeasuringLogger.Error(string.Format("<Time Measuring> : Protocol Code = [{0}], elapsedTimeMilliseconds = {1}ms", ProtocolCode, time.TotalMilliseconds));
				}
			}
			catch (Exception e)
			{
                // Any exception from the cache setup, the protocol check or Process becomes error
                // 607, and the request text is logged.
                string message = string.Format("[{0}] - {1}", request.ToString(), e.Message);

				logger.Error(message);
				return ResponseError(607);
			}

			return response;
		}

		internal int CheckProtocol(ProtocolBase protocol)
		{
			// The code is checked before the version, so a request with both wrong gets 609, not
			// 603.
			if (protocol.protocolCode != ProtocolCode) return 609;
			if (protocol.version != ProtocolVersion) return 603;			

			return Successful;
		}
		
        /// <summary>
        /// 성공 시 나가는 응답 패킷 테이블
        /// </summary>
        /// <typeparam name="TResponse"></typeparam>
        /// <param name="response"></param>
        /// <returns></returns>
		internal IResponseContent ResponseSuccess<TResponse>(TResponse response)
		{
			logger.Info(string.Format("[Response Success] ProtocolCode = [{0}], ErrorCode = [{1}]", ProtocolCode, Successful));
			return new ResponseContent(ProtocolCode, Successful, ProtocolVersion, response);
		}

        /// <summary>
        /// 에러가 있을 경우 나가는 응답 패킷 테이블
        /// </summary>
        /// <param name="errorCode"></param>
        /// <returns></returns>
		internal IResponseContent ResponseError(int errorCode)
		{
			logger.Info(string.Format("[Response Error] ProtocolCode = [{0}], ErrorCode = [{1}]", ProtocolCode, errorCode));
			return new ResponseContent(ProtocolCode, errorCode, ProtocolVersion);
		}

		/// <summary>
		/// Sends an error together with a payload, as login does to report an active sanction's
		/// state and end time.
		/// </summary>
		internal IResponseContent ResponseError<TResponse>(int errorCode, TResponse response)
		{
			logger.Info(string.Format("[Response Error] ProtocolCode = [{0}], ErrorCode = [{1}], Response = [{2}]", ProtocolCode, errorCode, response));
			return new ResponseContent(ProtocolCode, errorCode, ProtocolVersion, response);
		}

		
		// 세션 캐시 설정
        private int SetupCache(GameSession session, TRequest request)
		{
			Debug.Assert(session != null);
			if (session == null)
                return eAuthenticationResult.CannotFindCurrentAccountInfo;
            
            int errorCode = Successful;

            // Only requests deriving from ProtocolAuthRequest that carry a valid authentication
            // number fill the cache; all others pass with success and leave the session unchanged.
            var protocolAuthRequest = (request as ProtocolAuthRequest);
            if (protocolAuthRequest == null)
                return errorCode;

            if (!Identifier.IsValidAuthenticationNumber(protocolAuthRequest.authenticationNumber))
                return errorCode;

            // An account already cached in the session takes precedence. GetByAuthenticationNumber
            // is called only when no account is cached, and an unknown number fails with
            // NoSerialCode.
            var accountData = session.GetData<AccountData>("AccountData");
            if (accountData == null)
            {
                accountData = AccountData.GetByAuthenticationNumber(protocolAuthRequest.authenticationNumber);
                if (accountData == null)
                    return eAuthenticationResult.NoSerialCode;                

                session.SetData("AccountData", accountData);
            }
            
            var playerData = session.GetData<PlayerData>("PlayerData");
            if (playerData == null)
            {
                // A missing player is tolerated: nothing is cached for it and processing
                // continues.
                playerData = PlayerData.GetByUserId(accountData.UserId);

                if (playerData != null)
                {
                    Debug.Assert(accountData.UserId == playerData.UserId);
                    session.SetData("PlayerData", playerData);
                }
            }

            // Registers the session under the account's serial code on every qualifying request,
            // even when the account and player were already cached.
            GameSessionManager.Set(accountData.SerialCode, session);

            return errorCode;
		}
	}
    
    /// <summary>
    /// Wraps a ProtocolBase for the reply. Each read of Protocol logs every non-zero result except
    /// 1026 at error level.
    /// </summary>
    public class ResponseContent : IResponseContent
    {
        public ProtocolBase Protocol
        {
            get
            {
                if (protocol.resultCode != 0 && protocol.resultCode != 1026 /*밴당한 계정의 접속은 로그를 남기지 않는다.*/)
                {
                    string message = string.Format("[Response] [ProtocolCode] : {0} [ErrorCode] : {1} [content] : {2}", protocol.protocolCode, protocol.resultCode, protocol.content);
                    logger.Error(message);
                }                
                return protocol;
            }
        }

		ProtocolBase protocol = new ProtocolBase();
        private static NLog.Logger logger = NLog.LogManager.GetLogger("ResponseContent");

		/// <summary>
		/// The version defaults to 1 when none is given.
		/// </summary>
		internal ResponseContent(eProtocolCode protocolCode, int errorCode) :
			this(protocolCode, errorCode, 1)
		{
		}

		internal ResponseContent(eProtocolCode protocolCode, int errorCode, Int16 version)
		{
			protocol.protocolCode = protocolCode;
			protocol.resultCode = errorCode;
			protocol.version = version;
		}

		internal ResponseContent(eProtocolCode protocolCode, int errorCode, Int16 version, object protocolData)
			: this(protocolCode, errorCode, version)
		{
			// A null payload gives empty content rather than the JSON text null.
			if (protocolData != null)
				protocol.content = JsonConvert.SerializeObject(protocolData);
			else
				protocol.content = string.Empty;
		}
    }

	/// <summary>
	/// IService 인터페이스를 가지고 있는 객체를 관리한다.
	/// </summary>
	internal sealed class ServiceManager
	{
		static ServiceManager instance = null;
		static readonly object lockObject = new object();
		/// <summary>
		/// Filled only by SetupAllService; Get returns null for an unregistered code. Calling
		/// Initialize a second time throws, because every code is already present.
		/// </summary>
		static Dictionary<eProtocolCode, IService> services = new Dictionary<eProtocolCode, IService>();

		internal static ServiceManager Instance
		{
			get
			{
				lock (lockObject)
				{
					if (instance == null)
						instance = new ServiceManager();

					return instance;
				}
			}
		}

		internal void Initialize()
		{
			SetupAllService();
		}

		internal IService Get(eProtocolCode protocolCode)
		{
			IService service;
			return services.TryGetValue(protocolCode, out service) ? service : null;
		}

		void SetupAllService()
		{
            System.Reflection.Assembly currentAssembly = typeof(IService).Assembly;
            // Matches every non-abstract type in IService's assembly that implements it. Each
            // match must have a public parameterless constructor for Activator.
            Type[] types = currentAssembly.GetTypes().Where(type => type != typeof(IService) && typeof(IService).IsAssignableFrom(type) && !type.IsAbstract).ToArray();
			foreach (Type type in types)
			{
				IService service = (IService)Activator.CreateInstance(type);
				// Two services claiming the same protocol code stop startup with an exception that
				// names the enum member and its numeric value.
				if (services.ContainsKey(service.ProtocolCode))
				{
					string protocolCodeString = string.Format("{0}({1})", service.ProtocolCode, (int)service.ProtocolCode);
					throw new Exception("Service object is already exist! : " + protocolCodeString);
				}

				services.Add(service.ProtocolCode, service);
			}
		}
	}
}
