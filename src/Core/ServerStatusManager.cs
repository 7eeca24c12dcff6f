/*
 * Holds process-wide status for the authentication server: a recent access counter, a per-player
 * access count map and settings read from appSettings when the singleton is first created.
 */
namespace PelveBex.EvilOfDarkness.Server.Authentication.Core
{
    using System.Collections.Generic;
    using System.Configuration;
    using System;

    internal sealed class ServerStatusManager
    {
        private static readonly object lockObject = new object();
        private static ServerStatusManager singleton = null;

        private int recentlyAccessCount = 0;
        private Dictionary<ulong, int> recentlyAccessCountByPlayer = new Dictionary<ulong, int>();

        /// <summary>
        /// Settings are read once at construction. A missing key yields null, which
        /// Convert.ToBoolean turns into false and Convert.ToInt32 into 0, while a value that cannot
        /// be parsed throws.
        /// </summary>
        internal readonly string globalServerUrl = ConfigurationManager.AppSettings.Get("globalServerUrl");
        internal readonly bool isSendLog = Convert.ToBoolean(ConfigurationManager.AppSettings.Get("sendLog"));
        internal readonly bool logMeasuring = Convert.ToBoolean(ConfigurationManager.AppSettings.Get("logMeasuring"));

        /* 서버 정보 업데이트(데이터 리로드) 간격(분) */
        internal readonly int ReloadServerDataIntervalMinutes = Convert.ToInt32(ConfigurationManager.AppSettings.Get("reloadServerDataCycleMinutes"));

        internal static ServerStatusManager Instance
        {
            get
            {
                // The lock covers only creating the instance; the counters are read and written
                // without it.
                lock (lockObject)
                {
                    if (singleton == null)
                        singleton = new ServerStatusManager();

                    return singleton;
                }
            }
        }

        /* 서버 현황 정보를 초기화한다. */
        internal void Clear()
        {
            // Resets the total count and removes every per-player entry.
            this.recentlyAccessCount = 0;

            if (this.recentlyAccessCountByPlayer != null)
                this.recentlyAccessCountByPlayer.Clear();
        }

        internal void Initialize()
        {
        }

        /* 최근 접속 수치 */
        internal int RecentlyAccessCount 
        { 
            get { return this.recentlyAccessCount; } 
            set { this.recentlyAccessCount = value; } 
        }
    }
}
