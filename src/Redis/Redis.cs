namespace PelveBex.EvilOfDarkness.Redis
{
    using System.Collections.Generic;
    using System.Configuration;
    using Newtonsoft.Json;
    using StackExchange.Redis;

    /// <summary>
    /// One connector a Redis server named in the appSettings, as "redis:NAME" with a
    /// StackExchange.Redis configuration string such as 127.0.0.1:6379.
    /// </summary>
    public sealed class RedisConnectorManager
    {
        private const string SettingPrefix = "redis:";

        private static readonly object lockObject = new object();
        private static RedisConnectorManager singleton = null;

        private Dictionary<string, RedisConnector> connectors = new Dictionary<string, RedisConnector>();

        public static RedisConnectorManager Instance
        {
            get
            {
                lock (lockObject)
                {
                    if (singleton == null)
                        singleton = new RedisConnectorManager();

                    return singleton;
                }
            }
        }

        public void Initialize()
        {
            var connectors = new Dictionary<string, RedisConnector>();
            foreach (string key in ConfigurationManager.AppSettings.AllKeys)
            {
                if (key.StartsWith(SettingPrefix))
                    connectors[key.Substring(SettingPrefix.Length)] = new RedisConnector(ConfigurationManager.AppSettings[key]);
            }

            this.connectors = connectors;
        }

        /// <summary>
        /// Null where no server of that name is configured.
        /// </summary>
        public RedisConnector this[string name]
        {
            get { return connectors.TryGetValue(name, out RedisConnector connector) ? connector : null; }
        }
    }

    public sealed class RedisConnector
    {
        private readonly ConnectionMultiplexer connection;

        public RedisConnector(string configuration)
        {
            connection = ConnectionMultiplexer.Connect(configuration);
        }

        /// <summary>
        /// Every field of the hash, each value read as the JSON of a T.
        /// </summary>
        public Dictionary<string, T> HashGetAll<T>(string key)
        {
            var result = new Dictionary<string, T>();
            foreach (HashEntry entry in connection.GetDatabase().HashGetAll(key))
                result[entry.Name] = JsonConvert.DeserializeObject<T>(entry.Value);

            return result;
        }
    }

    /// <summary>
    /// The state that each game server keeps in the hash KEY, under its name, as JSON.
    /// </summary>
    public class ServerState
    {
        public const string KEY = "server_state";

        public string m_server_name;
        public int m_user_num;
        public bool m_server_open;
    }
}
