/*
 * Reads and writes rows of the game database's player table, one per user id. PlayerDao names the
 * 29 columns once in Columns, and Insert's value list, Read's column ordinals and TablePlayer's
 * constructor all follow that same order, so a column added or moved must change all four
 * together. GetPlayer can create a row before reading it; the other methods update a few columns
 * of an existing row and do nothing when no row has that user id.
 */
namespace PelveBex.EvilOfDarkness.Database.Game
{
    using System;
    using MySqlConnector;

    /// <summary>
    /// The player's data as the game client gets it.
    /// </summary>
    public class Player
    {
        public ulong userId;
        public string nickname;
        public uint noticeState;
        public sbyte vipLevel;
        public int vipPoint;
        public int guardianLevel;
        public long guardianExperience;
        public sbyte guardianStoneEnhancePoint;
        /// <summary>
        /// One game cash amount, where TablePlayer keeps purchased and bonus cash in two fields.
        /// </summary>
        public int moneyGameCash;
        public int friendshipPoint;
        public sbyte remainMonthlyRewardCount;
        public int currentBoughtPremiumPackage;
        public sbyte deletableFriendCount;
        public ulong lastPlayedCharacter;
        /// <summary>
        /// Set together with the nickname by PlayerDao.UpdateNickname.
        /// </summary>
        public bool enableToChangeNickname;
        public ulong representativeCharacterId;
        public DateTime enableToChangeRepresentativeCharacterDateTime;
        public ulong guildId;
        public bool isCompletedTutorial;
        public DateTime enableToGuildActivityDateTime;
        public DateTime guildAttendanceDateTime;
        /// <summary>
        /// Holds the linked Facebook login name, which UpdateRelatedFacebookAccount stores as an
        /// empty string rather than null.
        /// </summary>
        public string relatedFacebookAccount;
    }

    /// <summary>
    /// A row of the player table.
    /// </summary>
    public class TablePlayer
    {
        /// <summary>
        /// Field order matches Columns and the constructor parameters.
        /// </summary>
        public ulong userId;
        public ulong authenticationNumber;
        public string nickname;
        public uint noticeState;
        public sbyte vipLevel;
        public int vipPoint;
        public int guardianLevel;
        public long guardianExperience;
        public sbyte guardianStoneEnhancePoint;
        /// <summary>
        /// Purchased and bonus game cash are two separate columns, money_gamecash_by_purchase and
        /// money_gamecash_by_bonus.
        /// </summary>
        public int moneyGamecashByPurchase;
        public int moneyGamecashByBonus;
        public int friendshipPoint;
        public sbyte remainMonthlyRewardCount;
        public int currentBoughtPremiumPackage;
        public sbyte deletableFriendCount;
        /// <summary>
        /// Written by the login updates from the login time they receive.
        /// </summary>
        public DateTime lastAccessedDatetime;
        public ulong lastPlayedCharacter;
        public bool enableToChangeNickname;
        public ulong representativeCharacter;
        public DateTime enableToChangeRepresentativeCharacterDatetime;
        public ulong joinedGuildId;
        /// <summary>
        /// joinedGuildGrade, guildContributionPoint and leftGuildId have no counterpart in Player.
        /// </summary>
        public int joinedGuildGrade;
        public int guildContributionPoint;
        public ulong leftGuildId;
        public bool isCompletedTutorial;
        public DateTime enableToGuildActivityDatetime;
        public DateTime guildAttendanceDatetime;
        public string relatedAccountFacebook;
        public DateTime joinDatetime;

        /// <summary>
        /// Takes every column in the order of PlayerDao.Columns, which is how Read passes them by
        /// ordinal; swapping two parameters of the same type would still compile and mix up the
        /// values.
        /// </summary>
        public TablePlayer(ulong userId, ulong authenticationNumber, string nickname,
            uint noticeState, sbyte vipLevel, int vipPoint, int guardianLevel, long guardianExperience, sbyte guardianStoneEnhancePoint,
            int moneyGamecashByPurchase, int moneyGamecashByBonus, int friendshipPoint, sbyte remainMonthlyRewardCount,
            int currentBoughtPremiumPackage, sbyte deletableFriendCount,
            DateTime lastAccessedDatetime, ulong lastPlayedCharacter, bool enableToChangeNickname, ulong representativeCharacter,
            DateTime enableToChangeRepresentativeCharacterDatetime,
            ulong joinedGuildId, int joinedGuildGrade, int guildContributionPoint, ulong leftGuildId, bool isCompletedTutorial,
            DateTime enableToGuildActivityDatetime, DateTime guildAttendanceDatetime,
            string relatedAccountFacebook, DateTime joinDatetime)
        {
            this.userId = userId;
            this.authenticationNumber = authenticationNumber;
            this.nickname = nickname;
            this.noticeState = noticeState;
            this.vipLevel = vipLevel;
            this.vipPoint = vipPoint;
            this.guardianLevel = guardianLevel;
            this.guardianExperience = guardianExperience;
            this.guardianStoneEnhancePoint = guardianStoneEnhancePoint;
            this.moneyGamecashByPurchase = moneyGamecashByPurchase;
            this.moneyGamecashByBonus = moneyGamecashByBonus;
            this.friendshipPoint = friendshipPoint;
            this.remainMonthlyRewardCount = remainMonthlyRewardCount;
            this.currentBoughtPremiumPackage = currentBoughtPremiumPackage;
            this.deletableFriendCount = deletableFriendCount;
            this.lastAccessedDatetime = lastAccessedDatetime;
            this.lastPlayedCharacter = lastPlayedCharacter;
            this.enableToChangeNickname = enableToChangeNickname;
            this.representativeCharacter = representativeCharacter;
            this.enableToChangeRepresentativeCharacterDatetime = enableToChangeRepresentativeCharacterDatetime;
            this.joinedGuildId = joinedGuildId;
            this.joinedGuildGrade = joinedGuildGrade;
            this.guildContributionPoint = guildContributionPoint;
            this.leftGuildId = leftGuildId;
            this.isCompletedTutorial = isCompletedTutorial;
            this.enableToGuildActivityDatetime = enableToGuildActivityDatetime;
            this.guildAttendanceDatetime = guildAttendanceDatetime;
            this.relatedAccountFacebook = relatedAccountFacebook;
            this.joinDatetime = joinDatetime;
        }
    }

    public sealed class PlayerDao : Dao
    {
        /// <summary>
        /// The same list serves the SELECT of GetPlayer and the INSERT of Insert, so Read's ordinal
        /// 0 is user_id and ordinal 28 is join_datetime.
        /// </summary>
        private const string Columns = "user_id, authentication_number, nickname, notice_state, vip_level, vip_point, guardian_level, guardian_experience,"
            + " guardian_stone_enhance_point, money_gamecash_by_purchase, money_gamecash_by_bonus, friendship_point, remain_monthly_reward_count,"
            + " current_bought_premium_package, deletable_friend_count, last_accessed_datetime, last_played_character, enable_to_change_nickname,"
            + " representative_character, enable_to_change_representative_character_datetime, joined_guild_id, joined_guild_grade,"
            + " guild_contribution_point, left_guild_id, is_completed_tutorial, enable_to_guild_activity_datetime, guild_attendance_datetime,"
            + " related_account_facebook, join_datetime";

        public PlayerDao(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Null where the user has no player row, unless createNew inserts one with the table's
        /// defaults first.
        /// </summary>
        public TablePlayer GetPlayer(ulong userId, bool createNew = false)
        {
            // INSERT IGNORE leaves an existing row untouched and raises no duplicate error, so
            // createNew can be passed on every call without changing a player who already has a
            // row.
            if (createNew)
                Execute("INSERT IGNORE INTO player (user_id, join_datetime) VALUES (@userId, UTC_TIMESTAMP())", "@userId", userId);

            return SelectOne("SELECT " + Columns + " FROM player WHERE user_id = @userId", Read, "@userId", userId);
        }

        /// <summary>
        /// Writes every column from the object, user id included; nothing is left to table
        /// defaults.
        /// </summary>
        public void Insert(TablePlayer player)
        {
            // Values follow Columns exactly, so values[i] belongs to the i-th column name.
            var values = new object[]
            {
                player.userId, player.authenticationNumber, player.nickname, player.noticeState, player.vipLevel, player.vipPoint,
                player.guardianLevel, player.guardianExperience, player.guardianStoneEnhancePoint, player.moneyGamecashByPurchase,
                player.moneyGamecashByBonus, player.friendshipPoint, player.remainMonthlyRewardCount, player.currentBoughtPremiumPackage,
                player.deletableFriendCount, player.lastAccessedDatetime, player.lastPlayedCharacter, player.enableToChangeNickname,
                player.representativeCharacter, player.enableToChangeRepresentativeCharacterDatetime, player.joinedGuildId,
                player.joinedGuildGrade, player.guildContributionPoint, player.leftGuildId, player.isCompletedTutorial,
                player.enableToGuildActivityDatetime, player.guildAttendanceDatetime, player.relatedAccountFacebook, player.joinDatetime,
            };

            // One parameter a column, @p0 to @p28 in the order of Columns.
            var parameters = new object[values.Length * 2];
            var names = new string[values.Length];
            // Example: i = 2 puts "@p2" at parameters[4] and the nickname at parameters[5], the
            // name and value pair that Dao binds.
            for (int i = 0; i < values.Length; i++)
            {
                names[i] = "@p" + i;
                parameters[i * 2] = names[i];
                parameters[i * 2 + 1] = values[i];
            }

            // The VALUES list reads "@p0, @p1, ..., @p28", one placeholder per column in Columns.
            Execute("INSERT INTO player (" + Columns + ") VALUES (" + string.Join(", ", names) + ")", parameters);
        }

        public void UpdateCompleteTutorial(ulong userId, bool isCompletedTutorial)
        {
            // Only is_completed_tutorial changes.
            Execute("UPDATE player SET is_completed_tutorial = @value WHERE user_id = @userId", "@userId", userId, "@value", isCompletedTutorial);
        }

        public void UpdatePlayerForAuthLogin(ulong userId, ulong authenticationNumber, DateTime lastLoginDatetime)
        {
            // The login time passed in is written to last_accessed_datetime, and the new
            // authentication number replaces the stored one.
            Execute("UPDATE player SET authentication_number = @authenticationNumber, last_accessed_datetime = @lastLoginDatetime WHERE user_id = @userId",
                "@userId", userId, "@authenticationNumber", authenticationNumber, "@lastLoginDatetime", lastLoginDatetime);
        }

        /// <summary>
        /// A sign-in by input records the same as one by authentication number.
        /// </summary>
        public void UpdatePlayerForInputLogin(ulong userId, ulong authenticationNumber, DateTime lastLoginDatetime)
        {
            // Any later change to the auth-login update therefore applies to input logins too.
            UpdatePlayerForAuthLogin(userId, authenticationNumber, lastLoginDatetime);
        }

        public void UpdateAuthenticationNumber(ulong userId, ulong authenticationNumber)
        {
            // Changes only the player table's copy of the number; account_user keeps its own
            // column, which AccountUserDao updates separately.
            Execute("UPDATE player SET authentication_number = @value WHERE user_id = @userId", "@userId", userId, "@value", authenticationNumber);
        }

        public void UpdateNickname(ulong userId, string nickname, bool enableToChangeNickname)
        {
            // Sets the nickname and the change flag in one statement, so both change together or
            // not at all.
            Execute("UPDATE player SET nickname = @nickname, enable_to_change_nickname = @enable WHERE user_id = @userId",
                "@userId", userId, "@nickname", nickname, "@enable", enableToChangeNickname);
        }

        public void UpdateRelatedFacebookAccount(ulong userId, string account)
        {
            // A null account is stored as an empty string.
            Execute("UPDATE player SET related_account_facebook = @value WHERE user_id = @userId", "@userId", userId, "@value", account ?? string.Empty);
        }

        private static TablePlayer Read(MySqlDataReader reader)
        {
            // Columns are read by ordinal, not name, so their positions must match Columns; reader
            // types follow the TablePlayer fields, for example GetInt64(7) for guardian_experience
            // and GetBoolean(24) for is_completed_tutorial.
            return new TablePlayer(reader.GetUInt64(0), reader.GetUInt64(1), reader.GetString(2),
                reader.GetUInt32(3), reader.GetSByte(4), reader.GetInt32(5), reader.GetInt32(6), reader.GetInt64(7), reader.GetSByte(8),
                reader.GetInt32(9), reader.GetInt32(10), reader.GetInt32(11), reader.GetSByte(12),
                reader.GetInt32(13), reader.GetSByte(14),
                reader.GetDateTime(15), reader.GetUInt64(16), reader.GetBoolean(17), reader.GetUInt64(18),
                reader.GetDateTime(19),
                reader.GetUInt64(20), reader.GetInt32(21), reader.GetInt32(22), reader.GetUInt64(23), reader.GetBoolean(24),
                reader.GetDateTime(25), reader.GetDateTime(26),
                reader.GetString(27), reader.GetDateTime(28));
        }
    }
}
