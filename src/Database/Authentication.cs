/*
 * Reads and writes the account_user and account_relationship tables of the authentication database
 * through the Dao helpers, one short-lived connection per call. AccountUserDao keeps one row per
 * user id with its serial code, authentication number, state and last device, and
 * AccountRelationshipDao maps login names to those user ids. Lookups return null when no row
 * matches, and the Exist and duplicate checks are true when at least one row matches. The update
 * methods discard the affected row count, so an unknown user id changes nothing and raises no
 * error.
 */
namespace PelveBex.EvilOfDarkness.Database.Authentication
{
    using System;
    using MySqlConnector;

    /// <summary>
    /// One account_user row as Read fills it by column name; state and platformType stay signed
    /// bytes as stored.
    /// </summary>
    public class TableAccountUser
    {
        public ulong userId;
        public string serialCode;
        public ulong authenticationNumber;
        public sbyte state;
        public DateTime sanctionsEndDatetime;
        public string nickname;
        public DateTime joinDatetime;
        public DateTime lastLoginDatetime;
        public uint applicationVersion;
        public uint gameDataVersion;
        public sbyte platformType;
        public string deviceModel;
        public string deviceOs;
    }

    /// <summary>
    /// One account_relationship row: relationType holds an eAccountRelation value as an int, and
    /// related is false once the name has been unlinked.
    /// </summary>
    public class TableAccountRelationship
    {
        public string account;
        public ulong userId;
        public int relationType;
        public bool related;
    }

    public sealed class AccountUserDao : Dao
    {
        public AccountUserDao(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// A user id of 0 lets the database give the next one; the row is read back as stored.
        /// </summary>
        public TableAccountUser CreateAccountUser(ulong userId, string serialCode, ulong authenticationNumber, uint applicationVersion, uint gameDataVersion)
        {
            // NULLIF turns a user id of 0 into NULL, so any other id is stored exactly as passed;
            // both time columns start at the database's current UTC time.
            Execute("INSERT INTO account_user (user_id, serial_code, authentication_number, join_datetime, last_login_datetime, application_version, game_data_version)"
                + " VALUES (NULLIF(@userId, 0), @serialCode, @authenticationNumber, UTC_TIMESTAMP(), UTC_TIMESTAMP(), @applicationVersion, @gameDataVersion)",
                "@userId", userId, "@serialCode", serialCode, "@authenticationNumber", authenticationNumber,
                "@applicationVersion", applicationVersion, "@gameDataVersion", gameDataVersion);

            // Reading back by serial code gives the caller the user id the database chose, and the
            // columns this insert did not set hold whatever the table put there.
            return SelectFromSerialCode(serialCode);
        }

        public TableAccountUser SelectFromUserId(ulong userId)
        {
            return SelectOne("SELECT * FROM account_user WHERE user_id = @userId", Read, "@userId", userId);
        }

        public TableAccountUser SelectFromSerialCode(string serialCode)
        {
            return SelectOne("SELECT * FROM account_user WHERE serial_code = @serialCode", Read, "@serialCode", serialCode);
        }

        public TableAccountUser SelectFromAuthenticationNumber(ulong authenticationNumber)
        {
            return SelectOne("SELECT * FROM account_user WHERE authentication_number = @authenticationNumber", Read, "@authenticationNumber", authenticationNumber);
        }

        public bool ExistSerialCode(string serialCode)
        {
            return Any("SELECT 1 FROM account_user WHERE serial_code = @serialCode", "@serialCode", serialCode);
        }

        public bool ExistAuthenticationNumber(ulong authenticationNumber)
        {
            return Any("SELECT 1 FROM account_user WHERE authentication_number = @authenticationNumber", "@authenticationNumber", authenticationNumber);
        }

        /// <summary>
        /// Matches any account, the caller's own included, so a user who asks for the nickname they
        /// already hold gets true.
        /// </summary>
        public bool IsDuplicateNickname(string nickname)
        {
            return Any("SELECT 1 FROM account_user WHERE nickname = @nickname", "@nickname", nickname);
        }

        /// <summary>
        /// Removes only the account_user row; account_relationship rows that point at this id are
        /// not touched by this call.
        /// </summary>
        public void DeleteAccountUser(ulong userId)
        {
            Execute("DELETE FROM account_user WHERE user_id = @userId", "@userId", userId);
        }

        /// <summary>
        /// Also stores a new authentication number, which UpdateAccountUserByAuthNumber leaves as
        /// it is; null device fields are written as empty strings.
        /// </summary>
        public void UpdateAccountUserByInput(ulong userId, ulong authenticationNumber, sbyte platformType, string deviceModel, string deviceOs, DateTime lastLoginDatetime)
        {
            Execute("UPDATE account_user SET authentication_number = @authenticationNumber, platform_type = @platformType, device_model = @deviceModel,"
                + " device_os = @deviceOs, last_login_datetime = @lastLoginDatetime WHERE user_id = @userId",
                "@userId", userId, "@authenticationNumber", authenticationNumber, "@platformType", platformType,
                "@deviceModel", deviceModel ?? string.Empty, "@deviceOs", deviceOs ?? string.Empty, "@lastLoginDatetime", lastLoginDatetime);
        }

        /// <summary>
        /// Leaves authentication_number untouched and rewrites only platform, device and login
        /// time; null device fields become empty strings.
        /// </summary>
        public void UpdateAccountUserByAuthNumber(ulong userId, sbyte platformType, string deviceModel, string deviceOs, DateTime lastLoginDatetime)
        {
            Execute("UPDATE account_user SET platform_type = @platformType, device_model = @deviceModel, device_os = @deviceOs,"
                + " last_login_datetime = @lastLoginDatetime WHERE user_id = @userId",
                "@userId", userId, "@platformType", platformType, "@deviceModel", deviceModel ?? string.Empty,
                "@deviceOs", deviceOs ?? string.Empty, "@lastLoginDatetime", lastLoginDatetime);
        }

        public void UpdateAuthenticationNumber(ulong userId, ulong authenticationNumber)
        {
            Execute("UPDATE account_user SET authentication_number = @authenticationNumber WHERE user_id = @userId",
                "@userId", userId, "@authenticationNumber", authenticationNumber);
        }

        public void UpdateState(ulong userId, sbyte state)
        {
            Execute("UPDATE account_user SET state = @state WHERE user_id = @userId", "@userId", userId, "@state", state);
        }

        public void UpdateNickname(ulong userId, string nickname)
        {
            Execute("UPDATE account_user SET nickname = @nickname WHERE user_id = @userId", "@userId", userId, "@nickname", nickname);
        }

        /// <summary>
        /// Fields are fetched by column name, so the column order of SELECT * does not matter.
        /// </summary>
        private static TableAccountUser Read(MySqlDataReader reader)
        {
            return new TableAccountUser
            {
                userId = reader.GetUInt64("user_id"),
                serialCode = reader.GetString("serial_code"),
                authenticationNumber = reader.GetUInt64("authentication_number"),
                state = reader.GetSByte("state"),
                sanctionsEndDatetime = reader.GetDateTime("sanctions_end_datetime"),
                nickname = reader.GetString("nickname"),
                joinDatetime = reader.GetDateTime("join_datetime"),
                lastLoginDatetime = reader.GetDateTime("last_login_datetime"),
                applicationVersion = reader.GetUInt32("application_version"),
                gameDataVersion = reader.GetUInt32("game_data_version"),
                platformType = reader.GetSByte("platform_type"),
                deviceModel = reader.GetString("device_model"),
                deviceOs = reader.GetString("device_os"),
            };
        }
    }

    /// <summary>
    /// Login names linked to accounts. Unlinking keeps the row with related false, so the name can
    /// be linked again; such an unlinked row is a temporary account.
    /// </summary>
    public sealed class AccountRelationshipDao : Dao
    {
        public AccountRelationshipDao(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Null when the login name has no row, linked or not.
        /// </summary>
        public TableAccountRelationship Select(string account)
        {
            return SelectOne("SELECT * FROM account_relationship WHERE account = @account", Read, "@account", account);
        }

        /// <summary>
        /// With onlyRelated an unlinked row counts only when temporary accounts are included.
        /// </summary>
        public bool Exist(string account, bool onlyRelated, bool isIncludedTemporaryAccount)
        {
            // Trace: onlyRelated true with temporary accounts excluded gives @anyRow false, so
            // only a linked row matches; onlyRelated false, or temporary accounts included, gives
            // true and any row of that name matches.
            return Any("SELECT 1 FROM account_relationship WHERE account = @account AND (related OR @anyRow)",
                "@account", account, "@anyRow", !onlyRelated || isIncludedTemporaryAccount);
        }

        /// <summary>
        /// Whether the user has a name of that relation type linked.
        /// </summary>
        public bool Exist(ulong userId, eAccountRelation relationType)
        {
            // relation_type holds the enum's number, so the value is cast to int;
            // eAccountRelation.UserSerialCode and None are both 0.
            return Any("SELECT 1 FROM account_relationship WHERE user_id = @userId AND relation_type = @relationType AND related",
                "@userId", userId, "@relationType", (int)relationType);
        }

        public void Insert(string account, ulong userId, eAccountRelation relationType)
        {
            // A new row always starts linked; unlinking later goes through Update.
            Execute("INSERT INTO account_relationship (account, user_id, relation_type, related) VALUES (@account, @userId, @relationType, TRUE)",
                "@account", account, "@userId", userId, "@relationType", (int)relationType);
        }

        public void Update(string account, ulong userId, bool related)
        {
            // Rewrites both the user id and the link flag of the name: Update(name, 5, false)
            // unlinks it while recording user 5, and Update(name, 7, true) moves the link to user
            // 7.
            Execute("UPDATE account_relationship SET user_id = @userId, related = @related WHERE account = @account",
                "@account", account, "@userId", userId, "@related", related);
        }

        private static TableAccountRelationship Read(MySqlDataReader reader)
        {
            // relationType is kept as the stored int rather than cast to eAccountRelation.
            return new TableAccountRelationship
            {
                account = reader.GetString("account"),
                userId = reader.GetUInt64("user_id"),
                relationType = reader.GetInt32("relation_type"),
                related = reader.GetBoolean("related"),
            };
        }
    }
}
