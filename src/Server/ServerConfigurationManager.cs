/*
 * Holds the five server lists read from the configuration database, one per eServerType, behind a
 * lazily created singleton. The list properties stay null until Initialize has run. The tests see
 * a changed url after ReloadServerConfigurationsJob runs.
 */
namespace PelveBex.EvilOfDarkness.Server.Configuration
{
    using PelveBex.EvilOfDarkness.Database;
    using PelveBex.EvilOfDarkness.Database.Configuration;

    /// <summary>
    /// The server lists of the configuration database; Initialize loads them again, and each list
    /// is swapped whole, so a reader sees either the old rows or the new ones.
    /// </summary>
    public sealed class ServerConfigurationManager
    {
        private static readonly object lockObject = new object();
        private static ServerConfigurationManager singleton = null;

        public static ServerConfigurationManager Instance
        {
            get
            {
                // The lock makes concurrent first reads share one instance.
                lock (lockObject)
                {
                    if (singleton == null)
                        singleton = new ServerConfigurationManager();

                    return singleton;
                }
            }
        }

        public ServerList GameServers { get; private set; }
        public ServerList ChattingServers { get; private set; }
        public ServerList PartyServers { get; private set; }
        public ServerList OccupationWarServers { get; private set; }
        public ServerList RankingServers { get; private set; }

        public void Initialize()
        {
            // The lists are assigned one after another, so a reader during Initialize can see new
            // game servers next to old chatting servers.
            ServerDao dao = DaoManager.Instance.Configuration.serverDao;

            GameServers = new ServerList(dao.Select(eServerType.Game));
            ChattingServers = new ServerList(dao.Select(eServerType.Chatting));
            PartyServers = new ServerList(dao.Select(eServerType.Party));
            OccupationWarServers = new ServerList(dao.Select(eServerType.OccupationWar));
            RankingServers = new ServerList(dao.Select(eServerType.Ranking));
        }
    }

    public sealed class ServerList
    {
        /// <summary>
        /// Holds the array it was given as it is; readonly fixes only the reference, not the rows.
        /// </summary>
        public readonly TableServer[] Datas;

        public ServerList(TableServer[] datas)
        {
            Datas = datas;
        }
    }
}
