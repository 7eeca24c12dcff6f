namespace PelveBex.EvilOfDarkness.Server.Authentication.Core
{
    /// <summary>
    /// Makes random authentication numbers from 1 up to 2^62; AccountData.GenerateAuthenticationNumber
    /// draws again while the account table holds the number.
    /// </summary>
    internal sealed class AuthenticationNumberGenerator
    {
        private static readonly object lockObject = new object();

        private static AuthenticationNumberGenerator singleton = null;

        private PelveBex.Random random = new PelveBex.Random();

        private AuthenticationNumberGenerator()
        {
        }

        internal static AuthenticationNumberGenerator Instance
        {
            get
            {
                lock (lockObject)
                {
                    if (singleton == null)
                        singleton = new AuthenticationNumberGenerator();

                    return singleton;
                }
            }
        }

        /* 인증 번호를 생성한다. */
        internal ulong Next()
        {
            // Two draws of 31 bits each; the upper one is never 0, so neither is the number.
            lock (lockObject)
                return ((ulong)(uint)this.random.Range(1, int.MaxValue) << 31) | (uint)this.random.Range(0, int.MaxValue);
        }
    }
}
