/*
 * Builds the data access objects of the authentication, game and configuration databases and gives
 * all of them the same SQL helpers. DaoManager is one shared instance whose Initialize reads three
 * named connection strings; its properties stay null until Initialize has run. Every Dao call
 * opens its own connection, binds name and value pairs as parameters, runs one command and
 * disposes everything before returning, so no connection is shared between calls or threads.
 */
namespace PelveBex.EvilOfDarkness.Database
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Linq;
    using MySqlConnector;
    using PelveBex.EvilOfDarkness.Database.Authentication;
    using PelveBex.EvilOfDarkness.Database.Configuration;
    using PelveBex.EvilOfDarkness.Database.Game;

    /// <summary>
    /// The DAOs of the three databases, each over the connection string of its name in the
    /// application's configuration file.
    /// </summary>
    public sealed class DaoManager
    {
        private static readonly object lockObject = new object();
        private static DaoManager singleton = null;

        public static DaoManager Instance
        {
            get
            {
                // The lock makes two threads that ask at the same time get the same instance.
                lock (lockObject)
                {
                    if (singleton == null)
                        singleton = new DaoManager();

                    return singleton;
                }
            }
        }

        public AuthenticationDaos Authentication { get; private set; }
        public GameDaos Game { get; private set; }
        public ConfigurationDaos Configuration { get; private set; }

        /// <summary>
        /// Calling it again replaces all three groups with new DAOs over freshly read connection
        /// strings.
        /// </summary>
        public void Initialize()
        {
            Authentication = new AuthenticationDaos(ConnectionString("Authentication"));
            Game = new GameDaos(ConnectionString("Game"));
            Configuration = new ConfigurationDaos(ConnectionString("Configuration"));
        }

        private static string ConnectionString(string name)
        {
            // A name absent from the configuration file makes the indexer return null and this
            // line throw.
            return ConfigurationManager.ConnectionStrings[name].ConnectionString;
        }
    }

    /// <summary>
    /// The two DAOs share one connection string but open separate connections per call.
    /// </summary>
    public sealed class AuthenticationDaos
    {
        public readonly AccountUserDao accountUserDao;
        public readonly AccountRelationshipDao accountRelationshipDao;

        public AuthenticationDaos(string connectionString)
        {
            accountUserDao = new AccountUserDao(connectionString);
            accountRelationshipDao = new AccountRelationshipDao(connectionString);
        }
    }

    public sealed class GameDaos
    {
        public readonly PlayerDao playerDao;

        public GameDaos(string connectionString)
        {
            playerDao = new PlayerDao(connectionString);
        }
    }

    public sealed class ConfigurationDaos
    {
        public readonly GameServiceDao gameServiceDao;
        public readonly GameDatabaseDao gameDatabaseDao;
        public readonly ServerDao serverDao;

        public ConfigurationDaos(string connectionString)
        {
            gameServiceDao = new GameServiceDao(connectionString);
            gameDatabaseDao = new GameDatabaseDao(connectionString);
            serverDao = new ServerDao(connectionString);
        }
    }

    /// <summary>
    /// Runs SQL on a pooled connection of its own for each call; parameters are given as name and
    /// value pairs.
    /// </summary>
    public abstract class Dao
    {
        private readonly string connectionString;

        protected Dao(string connectionString)
        {
            this.connectionString = connectionString;
        }

        protected int Execute(string sql, params object[] parameters)
        {
            using (var connection = new MySqlConnection(connectionString))
            using (var command = Command(connection, sql, parameters))
                return command.ExecuteNonQuery();
        }

        protected object Scalar(string sql, params object[] parameters)
        {
            using (var connection = new MySqlConnection(connectionString))
            using (var command = Command(connection, sql, parameters))
                return command.ExecuteScalar();
        }

        /// <summary>
        /// ExecuteScalar gives null when the query returns no row, so any returned first value,
        /// even 0 or DBNull, means a match.
        /// </summary>
        protected bool Any(string sql, params object[] parameters)
        {
            return Scalar(sql, parameters) != null;
        }

        /// <summary>
        /// All rows are copied into the list before the reader and connection are disposed, so the
        /// result stays usable after the connection is gone.
        /// </summary>
        protected List<T> Select<T>(string sql, Func<MySqlDataReader, T> read, params object[] parameters)
        {
            var rows = new List<T>();
            using (var connection = new MySqlConnection(connectionString))
            using (var command = Command(connection, sql, parameters))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                    rows.Add(read(reader));
            }

            return rows;
        }

        /// <summary>
        /// The first row, or null where there is none.
        /// </summary>
        protected T SelectOne<T>(string sql, Func<MySqlDataReader, T> read, params object[] parameters) where T : class
        {
            // Every row is still read and mapped before the first is taken, so a query matching
            // many rows does that work in full.
            return Select(sql, read, parameters).FirstOrDefault();
        }

        private static MySqlCommand Command(MySqlConnection connection, string sql, object[] parameters)
        {
            // The connection is opened here, before the command is built, so the callers' using
            // blocks only need to run and dispose.
            connection.Open();
            var command = new MySqlCommand(sql, connection);
            // parameters alternates names at even indexes and values at odd ones, so "@userId", 5
            // binds @userId to 5; an odd count throws when the last value is fetched.
            for (int i = 0; i < parameters.Length; i += 2)
                command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);

            return command;
        }
    }
}
