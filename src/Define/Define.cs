namespace PelveBex.EvilOfDarkness.Define
{
    public static class Player
    {
        /// <summary>
        /// The top 6 bits of a user id name its game database; the number below them must not be 0.
        /// </summary>
        public static bool IsValidID(ulong userId)
        {
            return (userId << 6 >> 6) != 0;
        }
    }

    public static class Identifier
    {
        public static bool IsValidAuthenticationNumber(ulong authenticationNumber)
        {
            return authenticationNumber != 0;
        }
    }

    /// <summary>
    /// A version code holds the major version in its top 8 bits, the minor in the next 8 and the
    /// build number in the low 16.
    /// </summary>
    public static class Version
    {
        public static uint ToCode(int major, int minor, int build)
        {
            return ((uint)(major & 0xFF) << 24) | ((uint)(minor & 0xFF) << 16) | (uint)(build & 0xFFFF);
        }

        /// <summary>
        /// Compares the content versions, major and minor alone: below 0 when left is older, 0 when
        /// both are the same, above 0 when left is newer. The build numbers never decide.
        /// </summary>
        public static int CompareByContent(uint left, uint right)
        {
            return (left >> 16).CompareTo(right >> 16);
        }
    }

    public static class GotoVersion
    {
        /// <summary>
        /// The build number of a code that is only compared by content.
        /// </summary>
        public const int BUILD_NUMBER_KEEP = 0;
    }

    public static class eGeneralResult
    {
        public const int Failure = 1;
        public const int InvalidParameters = 1021;
    }

    public static class eAuthenticationResult
    {
        public const int NoVersionInfo = 1001;
        public const int VersionMismatch = 1002;
        public const int IdAlreadyExists = 1003;
        public const int CannotGenerateSerialCode = 1004;
        public const int InvalidAuthenticationNumber = 1005;
        public const int FailToCreateAccount = 1006;
        public const int SerialCodeEmpty = 1007;
        public const int WrongLoginApproach = 1008;
        public const int NoSerialCode = 1011;
        public const int InvalidUid = 1023;
        public const int CannotFindCurrentAccountInfo = 10105;
    }

    public static class ePlayerResult
    {
        public const int FailedPlayerDataCreate = 2001;
    }

    public static class eConnectionResult
    {
        public const int CannotFindModuleServiceInfo = 3001;
    }

    public static class Header
    {
        public static class eGateServerResult
        {
            public const int FailGlobalServerConnect = 4001;
            public const int GatewayError = 4002;
        }
    }

    /// <summary>
    /// Service locations and markets are the operator's codes, as the game_service rows hold them.
    /// </summary>
    public enum eServiceLocation
    {
        None = 0,
    }

    public enum eMarketType
    {
        None = 0,
    }

    public enum eServiceState
    {
        InitialProduction = 0,
        RowTest = 1,
    }

    public static class GeneralConfig
    {
        public static class Res
        {
            public enum ServerSwellState
            {
                Crowd_1 = 1,
                Crowd_2 = 2,
                Crowd_3 = 3,
                Crowd_4 = 4,
                Crowd_5 = 5,
            }
        }
    }
}

namespace PelveBex.EvilOfDarkness
{
    /// <summary>
    /// How a login name is linked to an account; a serial code account has no linked name.
    /// </summary>
    public enum eAccountRelation
    {
        None = 0,
        eAccountRelationNone = None,
        UserSerialCode = None,
        FaceBook = 1,
        eAccountRelationFacebook = FaceBook,
        Email = 2,
    }

    /// <summary>
    /// Any state but the normal one is a sanction that lasts until the account's sanction end time.
    /// </summary>
    public enum ePlayerState : sbyte
    {
        None = 0,
        eNormal = None,
    }
}

namespace PelveBex
{
    using System;

    /// <summary>
    /// Random numbers; each instance gets its own seed, so instances made at the same moment differ.
    /// </summary>
    public class Random
    {
        private readonly System.Random random = new System.Random(Guid.NewGuid().GetHashCode());

        /// <summary>
        /// A number from min up to but not including max.
        /// </summary>
        public int Range(int min, int max)
        {
            return random.Next(min, max);
        }
    }

    public static class TimeUtility
    {
        public static class MySQL
        {
            /// <summary>
            /// The smallest DATETIME that MySQL and MariaDB hold.
            /// </summary>
            public static readonly DateTime DateTimeMinimum = new DateTime(1000, 1, 1);
        }
    }
}
