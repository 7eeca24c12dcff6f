/*
 * Reads the configuration database: the client version and links of a service location and market,
 * the servers of a given type, and the counters that hand out blocks of user ids. Enum arguments
 * are cast to int because the tables hold their numbers, and single-row reads return null where
 * nothing matches.
 */
namespace PelveBex.EvilOfDarkness.Database.Configuration
{
    using System;
    using MySqlConnector;
    using PelveBex.EvilOfDarkness.Define;

    /// <summary>
    /// The client version and addresses of one service location and market.
    /// </summary>
    public class TableGameService
    {
        /// <summary>
        /// serviceLocation and marketType hold eServiceLocation and eMarketType numbers and key the
        /// row.
        /// </summary>
        public int serviceLocation;
        public int marketType;
        public int appVersionMajor;
        public int appVersionMinor;
        public string accessLinkLive;
        public string accessLinkStage;
        public int state;
        public DateTime startDate;
        public DateTime endDate;
    }

    /// <summary>
    /// One server address with its recent access count, as ServerDao reads it.
    /// </summary>
    public class TableServer
    {
        public string url;
        public int port;
        public int recentlyAccessCount;
    }

    /// <summary>
    /// Values are the numbers stored in the server table's server_type column.
    /// </summary>
    public enum eServerType
    {
        Game = 1,
        Chatting = 2,
        Party = 3,
        OccupationWar = 4,
        Ranking = 5,
    }

    public sealed class GameServiceDao : Dao
    {
        public GameServiceDao(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Null when no row exists for the pair; both enums go to the query as ints.
        /// </summary>
        public TableGameService Select(eServiceLocation serviceLocation, eMarketType marketType)
        {
            return SelectOne("SELECT * FROM game_service WHERE service_location = @serviceLocation AND market_type = @marketType",
                reader => new TableGameService
                {
                    serviceLocation = reader.GetInt32("service_location"),
                    marketType = reader.GetInt32("market_type"),
                    appVersionMajor = reader.GetInt32("app_version_major"),
                    appVersionMinor = reader.GetInt32("app_version_minor"),
                    accessLinkLive = reader.GetString("access_link_live"),
                    accessLinkStage = reader.GetString("access_link_stage"),
                    state = reader.GetInt32("state"),
                    startDate = reader.GetDateTime("start_date"),
                    endDate = reader.GetDateTime("end_date"),
                },
                "@serviceLocation", (int)serviceLocation, "@marketType", (int)marketType);
        }
    }

    /// <summary>
    /// Reserves blocks of user ids, one counter per game database.
    /// </summary>
    public sealed class GameDatabaseDao : Dao
    {
        public GameDatabaseDao(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Reserves count ids, beginId to endId; the counter is moved in one statement, so two
        /// callers never get the same ids.
        /// </summary>
        public bool AllocateUserIDs(byte gameDatabaseId, int count, ref ulong beginId, ref ulong endId)
        {
            // INSERT IGNORE creates the counter row on first use and does nothing after that;
            // LAST_INSERT_ID(next_user_id) saves the counter's old value for the SELECT while the
            // row moves on. Example: a counter at 1000 and a count of 50 give beginId 1000, endId
            // 1049 and a counter at 1050.
            var first = Convert.ToUInt64(Scalar("INSERT IGNORE INTO game_database (game_database_id) VALUES (@id);"
                + " UPDATE game_database SET next_user_id = LAST_INSERT_ID(next_user_id) + @count WHERE game_database_id = @id;"
                + " SELECT LAST_INSERT_ID();", "@id", gameDatabaseId, "@count", count));
            // A counter that held 0 returns 0 here; that is reported as failure, and beginId and
            // endId keep their values.
            if (first == 0)
                return false;

            beginId = first;
            endId = first + (ulong)count - 1;
            return true;
        }
    }

    /// <summary>
    /// The server rows of one type, in the order of their ids.
    /// </summary>
    public sealed class ServerDao : Dao
    {
        public ServerDao(string connectionString) : base(connectionString)
        {
        }

        public TableServer[] Select(eServerType serverType)
        {
            // An empty array, never null, when no server has that type.
            return Select("SELECT url, port, recently_access_count FROM server WHERE server_type = @serverType ORDER BY server_id",
                reader => new TableServer
                {
                    url = reader.GetString("url"),
                    port = reader.GetInt32("port"),
                    recentlyAccessCount = reader.GetInt32("recently_access_count"),
                },
                "@serverType", (int)serverType).ToArray();
        }
    }
}
