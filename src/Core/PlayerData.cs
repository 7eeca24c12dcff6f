/*
 * Wraps a player row from the game database in a Player protocol object for the client, with most
 * properties reading and writing that object directly through private setters. GetByUserId loads
 * the row, and the constructor copies it in through SetupData; after that the Update and Change
 * methods write to the database through the shared playerDao. Paid and bonus cash are kept in
 * separate fields here, and their sum is mirrored into the protocol object's single cash field
 * whenever either one is set or the total is read. The server list methods turn the current server
 * configuration tables into client connect addresses.
 */
namespace PelveBex.EvilOfDarkness.Server.Authentication.Core
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using PelveBex.EvilOfDarkness.Database;
    using PelveBex.EvilOfDarkness.Database.Configuration;
    using PelveBex.EvilOfDarkness.Database.Game;
    using PelveBex.EvilOfDarkness.Protocol.Common.Data;
    using PelveBex.EvilOfDarkness.Server.Configuration;

    /* 플레이어 데이터를 나타낸다. */
    internal sealed class PlayerData
    {
        #region Variables
        /// <summary>
        /// Resolved once when the class is first used, so every instance shares the same DAO taken
        /// from DaoManager.
        /// </summary>
        private static readonly PlayerDao playerDao = DaoManager.Instance.Game.playerDao;

        /* 프로토콜 데이터 */
        private readonly Player protocolData;

        /* 최근 접속 일자 */
        private DateTime lastAccessedDateTime;

        /* 골드 (유료) */
        private int moneyGameCashByPurchase;

        /* 골드 (보너스) */
        private int moneyGameCashByBonus;
        #endregion

        #region Functions (public static)
        /* 회원 번호로 플레이어 데이터를 반환한다. */
        internal static PlayerData GetByUserId(ulong userId)
        {
            Debug.Assert(playerDao != null);

            // Returns null when the DAO finds no row for userId, so callers must check the result
            // before use.
            var databaseData = playerDao.GetPlayer(userId);
            return (databaseData != null) ? new PlayerData(databaseData) : null;
        }
        #endregion

        #region Variables
        /* 인증(접속) 번호 */
        private ulong authenticationNumber = 0;

        /* Random */
        private PelveBex.Random random = new PelveBex.Random();
        #endregion

        #region Properties
        /* 플레이어 데이터를 반환한다. */
        internal Player ProtocolData { get { return this.protocolData; } }
        
        /* 회원 번호 */
        internal ulong UserId
        {
            get { return this.protocolData.userId; }
            private set { this.protocolData.userId = value; }
        }

        /* 인증(접속) 번호 */
        internal ulong AuthenticationNumber
        {
            get { return this.authenticationNumber; }
            private set { this.authenticationNumber = value; }
        }

        /* 닉네임 */
        internal string Nickname 
        {
            get { return this.protocolData.nickname; }
            private set
            {
                // Names containing "[empty]" or "[deleted]" anywhere are stored as an empty
                // string, so "Bob[deleted]" becomes ""; any other value is kept as is, and a null
                // value throws on Contains.
                if (value.Contains("[empty]") || value.Contains("[deleted]"))
                    this.protocolData.nickname = string.Empty;
                else
                    this.protocolData.nickname = value;
            }
        }

        /* 알림 사항 */
        internal uint NoticeState { get { return this.protocolData.noticeState; } private set { this.protocolData.noticeState = value; } }

        /* VIP 레벨 */
        internal sbyte VipLevel { get { return this.protocolData.vipLevel; } private set { this.protocolData.vipLevel = value; } }

        /* VIP 레벨업 포인트 */
        internal int VipPoint { get { return this.protocolData.vipPoint; } private set { this.protocolData.vipPoint = value; } }

        /* 수호석 레벨 */
        internal int GuardianLevel { get { return this.protocolData.guardianLevel; } private set { this.protocolData.guardianLevel = value; } }

        /* 수호석 경험치 */
        internal long GuardianExperience { get { return this.protocolData.guardianExperience; } private set { this.protocolData.guardianExperience = value; } }

        /* 수호석 최대 강화 여부 */
        internal bool IsMaxGuardianLevel { get { return (this.GuardianLevel < 2000) ? false : true; } }

        /* 수호석 강화 재료 포인트 */
        internal sbyte GuardianStoneEnhancePoint { get { return this.protocolData.guardianStoneEnhancePoint; } private set { this.protocolData.guardianStoneEnhancePoint = value; } }

        /* 골드 (유료) */
        internal int MoneyGameCashByPurchase 
        { 
            get 
            {
                return this.moneyGameCashByPurchase;
            } 
            
            private set 
            {
                // Negative amounts trip the assert in debug builds and are clamped to 0 otherwise;
                // the protocol total is then refreshed through MoneyGameCash.
                Debug.Assert(value >= 0);
                this.moneyGameCashByPurchase = Math.Max(0, value);
                this.protocolData.moneyGameCash = this.MoneyGameCash;
            } 
        }

        /* 골드 (보너스) */
        internal int MoneyGameCashByBonus 
        {
            get { return this.moneyGameCashByBonus; }

            private set
            {
                // Same clamping as the paid balance, followed by the same refresh of the protocol
                // total.
                Debug.Assert(value >= 0);
                this.moneyGameCashByBonus = Math.Max(0, value);
                this.protocolData.moneyGameCash = this.MoneyGameCash;
            }
        }

        /* 골드 */
        internal int MoneyGameCash
        {
            get
            {
                // Recomputes paid plus bonus on every read and writes it back when the protocol
                // copy differs, so 300 paid and 50 bonus give 350 even if the protocol field was
                // changed elsewhere.
                var total = this.moneyGameCashByPurchase + this.moneyGameCashByBonus;
                if (this.protocolData.moneyGameCash != total)
                {
                    this.protocolData.moneyGameCash = total;
                }

                return this.protocolData.moneyGameCash;
            }
        }

        /* 친밀도 */
        internal int FriendshipPoint { get { return this.protocolData.friendshipPoint; } private set { this.protocolData.friendshipPoint = value; } }

        /* 월정액 보상 횟수 */
        internal sbyte RemainMonthlyRewardCount { get { return this.protocolData.remainMonthlyRewardCount; } private set { this.protocolData.remainMonthlyRewardCount = value; } }

        /* 구입한 우대권 번호 */
        internal int CurrentBoughtPremiumPackage { get { return this.protocolData.currentBoughtPremiumPackage; } private set { this.protocolData.currentBoughtPremiumPackage = value; } }
        
        /* 친구 관련 가능 수치 */
        internal sbyte DeletableFriendCount { get { return this.protocolData.deletableFriendCount; } private set { this.protocolData.deletableFriendCount = value; } }

        /* 최근 접속 일자 */
        internal DateTime LastAccessedDateTime { get { return this.lastAccessedDateTime; } private set { this.lastAccessedDateTime = value; } }

        /* 최근 플레이한 캐릭터 */
        internal ulong LastPlayedCharacter { get { return this.protocolData.lastPlayedCharacter; } private set { this.protocolData.lastPlayedCharacter = value; } }

        /* 닉네임 변경 가능 여부 */
        internal bool EnableToChangeNickname { get { return this.protocolData.enableToChangeNickname; } private set { this.protocolData.enableToChangeNickname = value; } }

        /* 대표 캐릭터 번호 */
        internal ulong RepresentativeCharacterId { get { return this.protocolData.representativeCharacterId; } private set { this.protocolData.representativeCharacterId = value; } }

        /* 대표 캐릭터 변경 가능 시점 */
        internal DateTime EnableToChangeRepresentativeCharacterDateTime { get { return this.protocolData.enableToChangeRepresentativeCharacterDateTime; } private set { this.protocolData.enableToChangeRepresentativeCharacterDateTime = value; } }

        /* 가입한 길드 번호 */
        internal ulong GuildId { get { return this.protocolData.guildId; } private set { this.protocolData.guildId = value; } }

        /* 튜토리얼 완료 여부 */
        internal bool IsCompletedTutorial
        {
            get { return this.protocolData.isCompletedTutorial; }
            set
            {
                // Only the change from false to true is applied and written to the database;
                // assigning false, or true again, does nothing. Because SetupData assigns through
                // this setter on a new object, loading a player whose stored flag is true also
                // calls UpdateCompleteTutorial.
                if (this.protocolData.isCompletedTutorial == false && value == true)
                {
                    this.protocolData.isCompletedTutorial = value;
                    playerDao.UpdateCompleteTutorial(UserId, this.protocolData.isCompletedTutorial);
                }
            }
        }

        /* 길드 활동 가능 시점 */
        internal DateTime EnableToGuildActivityDateTime { get { return this.protocolData.enableToGuildActivityDateTime; } private set { this.protocolData.enableToGuildActivityDateTime = value; } }

        /* 길드 출석 일자 */
        internal DateTime GuildAttendanceDateTime { get { return this.protocolData.guildAttendanceDateTime; } private set { this.protocolData.guildAttendanceDateTime = value; } }
        
        /* 연동된 페이스북 계정 */
        internal string RelatedFacebookAccount { get { return this.protocolData.relatedFacebookAccount; } private set { this.protocolData.relatedFacebookAccount = value; } }
        #endregion

        #region Functions (public)
        /* 생성자 */
        internal PlayerData(TablePlayer databaseData)
        {
            // The protocol object must exist before SetupData runs, since every property setter
            // writes into it.
            this.protocolData = new Player();

            this.SetupData(databaseData);
        }

        /* 인증 키를 이용한 로그인 정보를 갱신한다. */
        internal void UpdatePlayerForAuthLogin(ulong authenticationNumber, DateTime lastLoginDatetime)
        {
            // Writes only to the database; the in-memory AuthenticationNumber and
            // LastAccessedDateTime keep their loaded values.
            Debug.Assert(playerDao != null);
            playerDao.UpdatePlayerForAuthLogin(this.UserId, authenticationNumber, lastLoginDatetime);
        }

        /* ID/PWD를 이용한 로그인 정보를 갱신한다. */
        internal void UpdatePlayerForInputLogin(ulong authenticationNumber, DateTime lastLoginDatetime)
        {
            // Like the auth-key variant, this changes only the database row, not this object.
            Debug.Assert(playerDao != null);
            playerDao.UpdatePlayerForInputLogin(this.UserId, authenticationNumber, lastLoginDatetime);
        }

        /* 인증 번호를 갱신한다. */
        internal void UpdateAuthenticationNumber(ulong authenticationNumber)
        {
            // The database is updated, but the AuthenticationNumber property keeps the value
            // loaded at construction.
            Debug.Assert(playerDao != null);
            playerDao.UpdateAuthenticationNumber(this.UserId, authenticationNumber);
        }

        /* 닉네임을 변경한다. */
        internal void ChangeNickname(string nickname, bool enableToChange = false)
        {
            // The in-memory name goes through the Nickname setter's marker filter, while the DAO
            // receives the nickname exactly as passed.
            this.Nickname = nickname;

            Debug.Assert(playerDao != null);
            playerDao.UpdateNickname(this.UserId, nickname, enableToChange);
        }

        /* 사용 가능한 게임 서버 목록을 구한다. */
        internal NetworkAddress[] GetEnableGameServers(out int recommendGameServerIndex)
        {
            // Defaults to 0 so the out value is set even when the method returns null.
            recommendGameServerIndex = 0;

            // The table is read from the configuration manager on every call rather than kept
            // here.
            var tableDatas = ServerConfigurationManager.Instance.GameServers.Datas;
            if (tableDatas == null || tableDatas.Length == 0)
                return null;

            var recentlyAccessCountForMin = 0;
            var networkAddresses = new List<NetworkAddress>();

            for (int i = 0; i < tableDatas.Length; ++i)
            {
                var tableData = tableDatas[i];
                Debug.Assert(tableData != null);
                // Null entries are skipped but still advance i, so indexes refer to positions in
                // the configuration table.
                if (tableData == null)
                    continue;

                // The first entry seeds the minimum, and a later server becomes the recommendation
                // only with a strictly lower count: counts 5, 3, 3, 8 give index 1, because the
                // tie at index 2 does not replace it.
                if (i == 0)
                {
                    // 첫 번째 항목이 추천 인덱스일 수 있기 때문
                    recentlyAccessCountForMin = tableData.recentlyAccessCount;
                }
                else
                {
                    if (recentlyAccessCountForMin > tableData.recentlyAccessCount)
                    {
                        recentlyAccessCountForMin = tableData.recentlyAccessCount;
                        recommendGameServerIndex = i;
                    }
                }

                var networkAddress = new NetworkAddress()
                {
                    address = tableData.url,
                    port = tableData.port,
                };

                networkAddresses.Add(networkAddress);
            }

            // A list left empty because every entry was null becomes null, matching the early
            // return for an empty table.
            return (networkAddresses.Count > 0) ? networkAddresses.ToArray() : null;
        }

        /* 사용 가능한 채팅 서버 목록을 구한다. */
        internal NetworkAddress[] GetEnableChattingServers()
        {
            // Same pattern as the game server list but with no recommendation: null rows are
            // skipped, and an empty result is returned as null.
            var dataTable = ServerConfigurationManager.Instance.ChattingServers.Datas;
            if (dataTable == null || dataTable.Length == 0)
                return null;

            var networkAddressList = new List<NetworkAddress>();
            foreach (var data in dataTable)
            {
                Debug.Assert(data != null);
                if (data == null)
                    continue;

                var networkAddress = new NetworkAddress
                {
                    address = data.url,
                    port = data.port,
                };

                networkAddressList.Add(networkAddress);
            }

            return (networkAddressList.Count > 0) ? networkAddressList.ToArray() : null;
        }

        /* 사용 가능한 파티 서버 목록을 구한다. */
        internal NetworkAddress[] GetEnablePartyServers()
        {
            // Built the same way from the party server table.
            var dataTable = ServerConfigurationManager.Instance.PartyServers.Datas;
            if (dataTable == null || dataTable.Length == 0)
                return null;

            var networkAddressList = new List<NetworkAddress>();
            foreach (var data in dataTable)
            {
                Debug.Assert(data != null);
                if (data == null)
                    continue;

                var networkAddress = new NetworkAddress
                {
                    address = data.url,
                    port = data.port,
                };

                networkAddressList.Add(networkAddress);
            }

            return (networkAddressList.Count > 0) ? networkAddressList.ToArray() : null;
        }

        /* 사용 가능한 점령전 서버 목록을 구한다. */
        internal NetworkAddress[] GetEnableOccupationWarServers()
        {
            // Built the same way from the occupation war server table.
            var dataTable = ServerConfigurationManager.Instance.OccupationWarServers.Datas;
            if (dataTable == null || dataTable.Length == 0)
                return null;

            var networkAddressList = new List<NetworkAddress>();
            foreach (var data in dataTable)
            {
                Debug.Assert(data != null);
                if (data == null)
                    continue;

                var networkAddress = new NetworkAddress
                {
                    address = data.url,
                    port = data.port,
                };

                networkAddressList.Add(networkAddress);
            }

            return (networkAddressList.Count > 0) ? networkAddressList.ToArray() : null;
        }

        /* 사용 가능한 랭킹 서버 목록을 구한다. */
        internal NetworkAddress[] GetEnableRankingServers()
        {
            // Built the same way from the ranking server table.
            var dataTable = ServerConfigurationManager.Instance.RankingServers.Datas;
            if (dataTable == null || dataTable.Length == 0)
                return null;

            var networkAddressList = new List<NetworkAddress>();
            foreach (var data in dataTable)
            {
                Debug.Assert(data != null);
                if (data == null)
                    continue;

                var networkAddress = new NetworkAddress
                {
                    address = data.url,
                    port = data.port,
                };

                networkAddressList.Add(networkAddress);
            }

            return (networkAddressList.Count > 0) ? networkAddressList.ToArray() : null;
        }

        /* 연동된 페이스북 계정을 지정한다. */
        internal void SetRelatedFacebookAccount(string account, bool updateDatabase = true)
        {
            // Assigning the current value again is a no-op and makes no database call.
            if (this.RelatedFacebookAccount == account)
                return;

            this.RelatedFacebookAccount = account;

            // With updateDatabase false only the in-memory value changes.
            if (updateDatabase)
                playerDao.UpdateRelatedFacebookAccount(this.UserId, account);
        }
        #endregion

        #region Functions (private)
        private void SetupData(TablePlayer databaseData)
        {
            Debug.Assert(this.protocolData != null);
            if (this.protocolData == null)
                return;

            // UserId is assigned first so that the IsCompletedTutorial setter further down passes
            // the right id to the DAO.
            this.UserId = databaseData.userId;
            this.AuthenticationNumber = databaseData.authenticationNumber;
            // The stored name passes through the marker filter here as well, so a marked name
            // loads as an empty string.
            this.Nickname = databaseData.nickname;

            this.NoticeState = databaseData.noticeState;

            this.VipLevel = databaseData.vipLevel;
            this.VipPoint = databaseData.vipPoint;

            this.GuardianLevel = databaseData.guardianLevel;
            this.GuardianExperience = databaseData.guardianExperience;
            this.GuardianStoneEnhancePoint = databaseData.guardianStoneEnhancePoint;

            // Paid cash is set before bonus cash; the first refresh sums with the bonus field's
            // default of 0, and the second setter corrects the total.
            this.MoneyGameCashByPurchase = databaseData.moneyGamecashByPurchase;
            this.MoneyGameCashByBonus = databaseData.moneyGamecashByBonus;
            
            this.FriendshipPoint = databaseData.friendshipPoint;

            /* 월정액 보상 횟수 */
            this.RemainMonthlyRewardCount = databaseData.remainMonthlyRewardCount;
            this.CurrentBoughtPremiumPackage = databaseData.currentBoughtPremiumPackage;

            this.DeletableFriendCount = databaseData.deletableFriendCount;

            // The last access time is kept only in this object, not in the protocol object sent to
            // clients.
            this.LastAccessedDateTime = databaseData.lastAccessedDatetime;
            this.LastPlayedCharacter = databaseData.lastPlayedCharacter;

            this.EnableToChangeNickname = databaseData.enableToChangeNickname;
            
            this.RepresentativeCharacterId = databaseData.representativeCharacter;
            this.EnableToChangeRepresentativeCharacterDateTime = databaseData.enableToChangeRepresentativeCharacterDatetime;

            this.GuildId = databaseData.joinedGuildId;
            this.IsCompletedTutorial = databaseData.isCompletedTutorial;
            this.EnableToGuildActivityDateTime = databaseData.enableToGuildActivityDatetime;
            this.GuildAttendanceDateTime = databaseData.guildAttendanceDatetime;
            this.RelatedFacebookAccount = databaseData.relatedAccountFacebook;
        }
        #endregion
    }
}
