/*
 * Loads, creates and updates one user's account record and its player row through DAOs from
 * DaoManager. Static lookups find the account row by user id, linked account name, serial code or
 * authentication number, and return null on invalid input or a missing row. Create instead inserts
 * a new account row and its player. An instance copies the row into private fields through
 * SetupData. Each later change is written to those fields and to the database in the same call.
 * Linked external account names are stored through the relationship DAO, and each instance keeps a
 * small cache of the names it has linked.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

using PelveBex.EvilOfDarkness.Server.Core;
using PelveBex.EvilOfDarkness.Database;
using PelveBex.EvilOfDarkness.Database.Authentication;
using PelveBex.EvilOfDarkness.Database.Game;

using DefinePlayer = PelveBex.EvilOfDarkness.Define.Player;
using DefineIdentifier = PelveBex.EvilOfDarkness.Define.Identifier;

namespace PelveBex.EvilOfDarkness.Server.Authentication.Core
{
    /// <summary>
    /// Mutable per-user snapshot whose property setters are all private, so its state changes only
    /// through the Update, Change, Relate and Unrelate methods, which persist as they go.
    /// </summary>
    internal sealed class AccountData
    {
        /// <summary>
        /// The instance DAO references are taken from the DaoManager singleton when an object is
        /// built; the static members have no instance and query DaoManager directly.
        /// </summary>
        private readonly AccountUserDao accountDao = DaoManager.Instance.Authentication.accountUserDao;
        private readonly AccountRelationshipDao accountRelationshipDao = DaoManager.Instance.Authentication.accountRelationshipDao;
        private readonly PlayerDao playerDao = DaoManager.Instance.Game.playerDao;
        private ulong userId = 0;
        private ulong authenticationNumber = 0;
        private string serialCode;
        private ePlayerState state = ePlayerState.None;
        private DateTime sanctionsEndDatetime;
        private string nickname;
        private DateTime joinDateTime;
        private DateTime lastLoginDateTime;
        private uint applicationVersion;
        private uint gameDataVersion;
        private sbyte platformType;
        private string deviceModel;
        private string deviceOs;
        /// <summary>
        /// Set either by the public constructor, from the top bits of the user id, or by Create,
        /// from its argument.
        /// </summary>
        private byte gameDatabaseId;
        private PlayerData player;
        /// <summary>
        /// Per-instance cache of linked account names by relation type; in this class it is filled
        /// only by Relate and trimmed only by Unrelate, and it is never loaded from the database.
        /// </summary>
        private System.Collections.Generic.Dictionary<eAccountRelation, string> relatedAccounts = new System.Collections.Generic.Dictionary<eAccountRelation, string>();

        /// <summary>
        /// Inserts a new account row and a default player row, returning null if either step fails,
        /// so callers must check for null.
        /// </summary>
        internal static AccountData Create(
            ulong userId, string serialCode, ulong authenticationNumber,
            uint applicationVersion, uint gameDataVersion, byte gameDatabaseId )
        {
            AccountData accountData = new AccountData();

            if( !accountData.CreateAccount( userId, serialCode, authenticationNumber, applicationVersion, gameDataVersion, gameDatabaseId ) )
            {
                return null;
            }

            return accountData;
        }

        /// <summary>
        /// Draws from the shared generator up to 100 times and stops at the first number the
        /// account table does not already hold.
        /// </summary>
        internal static ulong GenerateAuthenticationNumber()
        {
            var authenticationNumber = 0ul;

            for( var i = 0; i < 100; i++ )
            {
                authenticationNumber = AuthenticationNumberGenerator.Instance.Next();

                // Retry when the number is already in use.
                if( IsExistAuthenticationNumber( authenticationNumber ) == false )
                {
                    break;
                }
            }

            return authenticationNumber;
        }

        /// <summary>
        /// Null or empty names trip the assertion in debug builds and return null in release
        /// builds.
        /// </summary>
        internal static TableAccountRelationship GetAccountRelationship( string account )
        {
            Debug.Assert( string.IsNullOrEmpty( account ) == false );
            if( string.IsNullOrEmpty( account ) ) return null;

            return DaoManager.Instance.Authentication.accountRelationshipDao.Select( account );
        }

        internal static AccountData GetByUserId( ulong userId )
        {
            Debug.Assert( DefinePlayer.IsValidID( userId ) );
            if( !DefinePlayer.IsValidID( userId ) ) return null;

            // Select account information.
            TableAccountUser accountDatabaseData = DaoManager.Instance.Authentication.accountUserDao.SelectFromUserId( userId );
            if( accountDatabaseData == null ) return null;

            return new AccountData( accountDatabaseData.userId, accountDatabaseData.serialCode, accountDatabaseData );
        }

        /// <summary>
        /// Resolves in two lookups: the account name gives a user id through the relationship
        /// table, then that user id gives the account row; null if either lookup finds nothing.
        /// </summary>
        internal static AccountData GetByAccount( string account )
        {
            // Select userId with the account first.
            TableAccountRelationship accountRelationship = GetAccountRelationship( account );
            if( accountRelationship == null ) return null;

            Debug.Assert( DefinePlayer.IsValidID( accountRelationship.userId ) );

            // Select account information from userId.
            TableAccountUser accountDatabaseData = DaoManager.Instance.Authentication.accountUserDao.SelectFromUserId( accountRelationship.userId );
            if( accountDatabaseData == null ) return null;

            // The user id passed on comes from the relationship row, so the game database id is
            // derived from that value.
            return new AccountData( accountRelationship.userId, accountDatabaseData.serialCode, accountDatabaseData );
        }

        internal static AccountData GetBySerialCode( string serialCode )
        {
            Debug.Assert( string.IsNullOrEmpty( serialCode ) == false );
            if( string.IsNullOrEmpty( serialCode ) ) return null;

            // Select account information.
            TableAccountUser accountDatabaseData = DaoManager.Instance.Authentication.accountUserDao.SelectFromSerialCode( serialCode );
            if( accountDatabaseData == null ) return null;

            return new AccountData( accountDatabaseData.userId, accountDatabaseData.serialCode, accountDatabaseData );
        }

        internal static AccountData GetByAuthenticationNumber( ulong authenticationNumber )
        {
            Debug.Assert( DefineIdentifier.IsValidAuthenticationNumber( authenticationNumber ) );
            if( !DefineIdentifier.IsValidAuthenticationNumber( authenticationNumber ) ) return null;

            // Select account information.
            var accountDatabaseData = DaoManager.Instance.Authentication.accountUserDao.SelectFromAuthenticationNumber( authenticationNumber );
            if( accountDatabaseData == null ) return null;

            return new AccountData( accountDatabaseData.userId, accountDatabaseData.serialCode, accountDatabaseData );
        }

        internal static bool IsExistSerialCode( string serialCode )
        {
            return DaoManager.Instance.Authentication.accountUserDao.ExistSerialCode( serialCode );
        }

        internal static bool IsExistAccount( string account, bool onlyRelated = true, bool isIncludedTemporaryAccount = false )
        {
            return DaoManager.Instance.Authentication.accountRelationshipDao.Exist( account, onlyRelated, isIncludedTemporaryAccount );
        }

        internal static bool IsExistAccount( ulong userId, eAccountRelation relationType )
        {
            return DaoManager.Instance.Authentication.accountRelationshipDao.Exist( userId, relationType );
        }

        internal static bool IsExistAuthenticationNumber( ulong authenticationNumber )
        {
            return DaoManager.Instance.Authentication.accountUserDao.ExistAuthenticationNumber( authenticationNumber );
        }

        /// <summary>
        /// Used only by Create, which fills the fields through CreateAccount.
        /// </summary>
        private AccountData()
        {
        }

        internal AccountData( ulong userId, string serialCode, TableAccountUser databaseData )
        {
            Debug.Assert( databaseData != null );

            // The game database id is the top six bits of the 64-bit user id, so it ranges from 0
            // to 63; for example, 0x0C00000000000001 shifted right by 58 gives 3.
            byte gameDatabaseId = (byte)( userId >> 58 );
            SetupData( userId, serialCode, gameDatabaseId, databaseData );
        }

        /// <summary>
        /// Deletes through the account DAO by UserId; the fields of this object are not cleared.
        /// </summary>
        internal void Delete()
        {
            Debug.Assert( accountDao != null );
            accountDao.DeleteAccountUser( this.UserId );
        }

        /// <summary>
        /// Checks the name format for the relation type first and then existence, returning the
        /// first nonzero code, or 0 when every check passes. Email relations use the email pattern;
        /// every other type, including None, uses the plain name pattern.
        /// </summary>
        internal int Validate( string account, eAccountRelation relationType )
        {
            int resultCode = 0;

            switch( relationType )
            {
            case eAccountRelation.Email:
            {
                resultCode = ValidateEmailNamePattern( account );
                if( resultCode != 0 ) return resultCode;
            }
            break;

            default:
            {
                resultCode = ValidateNamePattern( account );
                if( resultCode != 0 ) return resultCode;
            }
            break;
            }

            resultCode = ValidateAccountExistance( account, relationType );
            if( resultCode != 0 ) return resultCode;

            return resultCode;
        }

        /// <summary>
        /// Links an external account name to userId. A name with no row is inserted with
        /// relationType. An existing row is updated with userId and true, whichever user held it
        /// before. The name is then cached under relationType. Returns 0 on success, or 1101, 1016
        /// or 1023 for an empty name, a None relation or an invalid user id.
        /// </summary>
        internal int Relate( string account, eAccountRelation relationType, ulong userId )
        {
            if( string.IsNullOrEmpty( account ) ) return 1101;

            Debug.Assert( relationType != eAccountRelation.None );
            if( relationType == eAccountRelation.None ) return 1016;

            Debug.Assert( DefinePlayer.IsValidID( userId ) );
            if( !DefinePlayer.IsValidID( userId ) ) return 1023;

            // Check exist to manage account.
            TableAccountRelationship relatedAccount = DaoManager.Instance.Authentication.accountRelationshipDao.Select( account );

            // Do relate.
            if( relatedAccount == null )
            {
                accountRelationshipDao.Insert( account, userId, relationType );
            }
            else
            {
                // The relation type is not passed to Update here; only the user id and the flag go
                // to the DAO.
                accountRelationshipDao.Update( account, userId, true );
            }

            SetRelatedAccount( relationType, account );
            return 0;
        }

        /// <summary>
        /// Reverses Relate for one name: the relationship row is kept but updated with false, and
        /// the cached entry for relationType is dropped.
        /// </summary>
        internal int Unrelate( string account, eAccountRelation relationType, ulong userId )
        {
            if( string.IsNullOrEmpty( account ) ) return 1101;

            Debug.Assert( relationType != eAccountRelation.None );
            if( relationType == eAccountRelation.None ) return 1016;

            Debug.Assert( DefinePlayer.IsValidID( userId ) );
            if( !DefinePlayer.IsValidID( userId ) ) return 1023;

            // Check exist to manage account.
            var relatedAccount = DaoManager.Instance.Authentication.accountRelationshipDao.Select( account );

            // A name that is unknown or owned by another user counts as already unlinked and
            // returns 0 with nothing changed; for example, with a row owned by user 5, a call for
            // user 7 touches neither the cache nor the database.
            if( relatedAccount == null || relatedAccount.userId != userId )
            {
                return 0;
            }

            if( relatedAccounts.ContainsKey( relationType ) ) relatedAccounts.Remove( relationType );

            Debug.Assert( accountRelationshipDao != null );
            accountRelationshipDao.Update( account, userId, false );
            return 0;
        }

        /// <summary>
        /// Stores a new authentication number together with the device details and a UTC login
        /// time, then persists all of them in one DAO call.
        /// </summary>
        internal void UpdateByInput( ulong authenticationNumber, sbyte platformType, string deviceModel, string deviceOs )
        {
            this.AuthenticationNumber = authenticationNumber;
            this.PlatformType = platformType;
            this.DeviceModel = deviceModel;
            this.DeviceOs = deviceOs;
            this.LastLoginDateTime = DateTime.UtcNow;
            Debug.Assert( accountDao != null );
            accountDao.UpdateAccountUserByInput( this.UserId, this.AuthenticationNumber, this.PlatformType, this.DeviceModel, this.DeviceOs, this.LastLoginDateTime );
        }

        /// <summary>
        /// Same as UpdateByInput, but the current authentication number is kept and not written.
        /// </summary>
        internal void UpdateByAuthNumber( sbyte platformType, string deviceModel, string deviceOs )
        {
            this.PlatformType = platformType;
            this.DeviceModel = deviceModel;
            this.DeviceOs = deviceOs;
            this.LastLoginDateTime = DateTime.UtcNow;
            Debug.Assert( accountDao != null );
            accountDao.UpdateAccountUserByAuthNumber( this.UserId, this.PlatformType, this.DeviceModel, this.DeviceOs, this.LastLoginDateTime );
        }

        internal void UpdateAuthenticationNumber( ulong number )
        {
            // Skips the database write when the number has not changed.
            if( this.AuthenticationNumber == number ) return;
            this.AuthenticationNumber = number;
            Debug.Assert( accountDao != null );
            accountDao.UpdateAuthenticationNumber( this.UserId, number );
        }

        /// <summary>
        /// Resets the state to None and persists only the state; SanctionEndDatetime keeps its
        /// loaded value.
        /// </summary>
        internal void UpdateSanctions()
        {
            State = ePlayerState.None;
            Debug.Assert( accountDao != null );
            accountDao.UpdateState( this.UserId, (sbyte)State );
        }

        /// <summary>
        /// UserId is taken from the row, not from the userId argument, while the serial code and
        /// game database id come from the arguments; the Nickname setter may store an empty string
        /// in place of the row's nickname.
        /// </summary>
        private void SetupData( ulong userId, string serialCode, byte gameDatabaseId, TableAccountUser databaseData )
        {
            this.UserId = databaseData.userId;
            this.SerialCode = serialCode;
            this.AuthenticationNumber = databaseData.authenticationNumber;
            this.State = (ePlayerState)databaseData.state;
            this.SanctionEndDatetime = databaseData.sanctionsEndDatetime;
            this.Nickname = databaseData.nickname;
            this.JoinDateTime = databaseData.joinDatetime;
            this.LastLoginDateTime = databaseData.lastLoginDatetime;
            this.ApplicationVersion = databaseData.applicationVersion;
            this.GameDataVersion = databaseData.gameDataVersion;
            this.PlatformType = databaseData.platformType;
            this.DeviceModel = databaseData.deviceModel;
            this.DeviceOs = databaseData.deviceOs;
            this.GameDatabaseId = gameDatabaseId;
        }

        internal string GetRelatedAccount( eAccountRelation relationType )
        {
            // Reads only the per-instance cache and returns an empty string when nothing is cached
            // for the type.
            return relatedAccounts.TryGetValue( relationType, out string accountName ) ? accountName : string.Empty;
        }

        /// <summary>
        /// Unlike the overload above, this queries the relationship table on every call.
        /// </summary>
        internal TableAccountRelationship GetRelatedAccount( string account )
        {
            Debug.Assert( accountRelationshipDao != null );
            return accountRelationshipDao.Select( account );
        }

        internal bool IsDuplicateNickname( string nickname )
        {
            return accountDao.IsDuplicateNickname( nickname );
        }

        /// <summary>
        /// The in-memory value goes through the Nickname setter, so a name that contains a marker
        /// is blanked here, while the DAO receives the argument as given.
        /// </summary>
        internal void ChangeNickname( string nickname )
        {
            this.Nickname = nickname;
            Debug.Assert( accountDao != null );
            accountDao.UpdateNickname( this.UserId, nickname );
        }

        /// <summary>
        /// Loads the player row without letting the DAO create one; if none exists, CreatePlayer
        /// builds and inserts a default row for UserId, not for the userId argument. Either way the
        /// result is cached in the player field.
        /// </summary>
        internal PlayerData GetFilledPlayer( ulong userId )
        {
            TablePlayer databasePlayer = playerDao.GetPlayer( userId, createNew: false );
            if( databasePlayer != null )
            {
                this.player = new PlayerData( databasePlayer );
            }
            else
            {
                this.player = CreatePlayer();
            }

            return player;
        }

        /// <summary>
        /// Order matters here: the account row is inserted first, then SetupData fills UserId,
        /// SerialCode and Nickname, which CreatePlayer reads to build the player row.
        /// </summary>
        private bool CreateAccount(
            ulong userId, string serialCode, ulong authenticationNumber,
            uint applicationVersion, uint gameDataVersion, byte gameDatabaseId )
        {
            Debug.Assert( accountDao != null );
            TableAccountUser databaseAccount = accountDao.CreateAccountUser( userId, serialCode, authenticationNumber, applicationVersion, gameDataVersion );
            if( databaseAccount == null ) return false;

            Debug.Assert( DefinePlayer.IsValidID( databaseAccount.userId ) );
            if( !DefinePlayer.IsValidID( databaseAccount.userId ) ) return false;

            SetupData( databaseAccount.userId, serialCode, gameDatabaseId, databaseAccount );

            // Create player data for this account
            this.player = CreatePlayer();
            Debug.Assert( this.player != null );
            if( this.player == null ) return false;

            return true;
        }

        private void SetRelatedAccount( eAccountRelation relationType, string accountName )
        {
            if( relatedAccounts.ContainsKey( relationType ) ) relatedAccounts[relationType] = accountName;
            else relatedAccounts.Add( relationType, accountName );
        }

        /// <summary>
        /// Every setter below is private, so code outside this class can read these values but not
        /// assign them.
        /// </summary>
        internal ulong UserId
        {
            get { return this.userId; }

            private set
            {
                this.userId = value;
            }
        }
        internal string SerialCode
        {
            get { return this.serialCode; }

            private set
            {
                this.serialCode = value;
            }
        }
        internal ePlayerState State
        {
            get { return this.state; }

            private set
            {
                this.state = value;
            }
        }
        internal DateTime SanctionEndDatetime
        {
            get { return this.sanctionsEndDatetime; }

            private set
            {
                this.sanctionsEndDatetime = value;
            }
        }
        internal ulong AuthenticationNumber
        {
            get { return this.authenticationNumber; }

            private set
            {
                this.authenticationNumber = value;
            }
        }
        internal string Nickname
        {
            get { return this.nickname; }

            private set
            {
                // Nicknames that contain the [empty] or [deleted] marker are stored as empty;
                // CreatePlayer writes the [empty] marker itself into player rows of accounts that
                // have no nickname.
                if( value.Contains( "[empty]" ) || value.Contains( "[deleted]" ) ) this.nickname = string.Empty;
                else this.nickname = value;
            }
        }
        internal DateTime JoinDateTime
        {
            get { return this.joinDateTime; }

            private set
            {
                this.joinDateTime = value;
            }
        }
        internal DateTime LastLoginDateTime
        {
            get { return this.lastLoginDateTime; }

            private set
            {
                this.lastLoginDateTime = value;
            }
        }
        internal uint ApplicationVersion
        {
            get { return this.applicationVersion; }

            private set
            {
                this.applicationVersion = value;
            }
        }
        internal uint GameDataVersion
        {
            get { return this.gameDataVersion; }

            private set
            {
                this.gameDataVersion = value;
            }
        }
        internal sbyte PlatformType
        {
            get { return this.platformType; }

            private set
            {
                this.platformType = value;
            }
        }
        internal string DeviceModel
        {
            get { return this.deviceModel; }

            private set
            {
                this.deviceModel = value;
            }
        }
        internal string DeviceOs
        {
            get { return this.deviceOs; }

            private set
            {
                this.deviceOs = value;
            }
        }
        internal byte GameDatabaseId
        {
            get { return this.gameDatabaseId; }

            private set
            {
                this.gameDatabaseId = value;
            }
        }
        /// <summary>
        /// Stays null until GetFilledPlayer or Create has run, because only those paths assign the
        /// player field; objects from the GetBy lookups start without a player.
        /// </summary>
        internal PlayerData Player
        {
            get { return player; }
        }

        /// <summary>
        /// Builds a default player row for UserId and the current authentication number, using
        /// zeros, MySQL minimum dates and the current UTC time for the other columns. The row is
        /// cached in the player field and then inserted through the player DAO.
        /// </summary>
        private PlayerData CreatePlayer()
        {
            string nickname = this.Nickname;

            // Set nickname data by serial code if nickname data is truncated or does not exist.
            if( string.IsNullOrEmpty( nickname ) ) nickname = "[empty]" + this.SerialCode;

            var databasePlayer = new TablePlayer( UserId, this.AuthenticationNumber, nickname,
                0u, 0, 0, 0, 0L, 0, 0, 0, 0, 0, 0, 0,
                TimeUtility.MySQL.DateTimeMinimum, 0ul, true, 0ul, TimeUtility.MySQL.DateTimeMinimum,
                0ul, 0, 0, 0ul, false, TimeUtility.MySQL.DateTimeMinimum, TimeUtility.MySQL.DateTimeMinimum,
                string.Empty, DateTime.UtcNow );

            player = new PlayerData( databasePlayer );
            Debug.Assert( player != null );

            if( player == null ) return null;

            Debug.Assert( playerDao != null );
            playerDao.Insert( databasePlayer );
            return player;
        }

        private int ValidateNameLength( string name )
        {
            byte[] convertedBytes = Encoding.UTF8.GetBytes( name );
            if( convertedBytes == null ) return 1101;
            if( convertedBytes.Length < 6 ) return 1103;
            if( convertedBytes.Length > 96 ) return 1104;

            return 0;
        }

        /// <summary>
        /// Accepts only ASCII letters, digits and underscore; for example, player_01 passes and
        /// player-01 returns 1021. The regex is built again on each call.
        /// </summary>
        private int ValidateNamePattern( string name )
        {
            // Check pattern with regular expression.
            string regexPattern = "^[a-zA-Z0-9_]*$";
            var compiledRegex = new Regex( regexPattern );

            if( compiledRegex.IsMatch( name ) == false ) return 1021;

            return 0;
        }

        private int ValidateEmailNamePattern( string name )
        {
            // Check pattern with regular expression.
            string regexPattern = "^[0-9a-zA-Z]([-_.]?[0-9a-zA-Z])*@([-_.]?[0-9a-zA-Z])*\\.[0-9a-zA-Z]+$";
            var compiledRegex = new Regex( regexPattern );

            if( compiledRegex.IsMatch( name ) == false ) return 1021;

            return 0;
        }

        private int ValidateAccountExistance( string account, eAccountRelation relationType )
        {
            return 0;
        }
    }
}
