/*
 * Keeps a process-wide map from serial code to GameSession, and every read and write happens under
 * one shared lock, so calls from different threads do not interleave.
 */
using System.Diagnostics;
using System.Collections.Generic;
using PelveBex.EvilOfDarkness.Server.Core;

namespace PelveBex.EvilOfDarkness.Server.Authentication.Core
{
    public static class GameSessionManager
    {
        private static readonly object lockObject = new object();
        private static Dictionary<string, GameSession> sessions = new Dictionary<string, GameSession>();

        /// <summary>
        /// A blank or whitespace-only code returns null, the same as an unknown code.
        /// </summary>
        public static GameSession Get( string serialCode )
        {
            lock( lockObject )
            {
                if( string.IsNullOrEmpty( serialCode ) || string.IsNullOrWhiteSpace( serialCode ) ) return null;

                return sessions.TryGetValue( serialCode, out GameSession session ) ? session : null;
            }
        }

        /// <summary>
        /// Blank or whitespace-only codes are ignored, and an existing entry is overwritten, so the
        /// last Set for a code wins.
        /// </summary>
        public static void Set( string serialCode, GameSession session )
        {
            lock( lockObject )
            {
                Debug.Assert( !string.IsNullOrEmpty( serialCode ) && !string.IsNullOrWhiteSpace( serialCode ) );
                if( string.IsNullOrEmpty( serialCode ) || string.IsNullOrWhiteSpace( serialCode ) ) return;

                if( sessions.ContainsKey( serialCode ) ) sessions[serialCode] = session;
                else sessions.Add( serialCode, session );
            }
        }

        public static bool Remove( string serialCode )
        {
            lock( lockObject )
            {
                return sessions.Remove( serialCode );
            }
        }
    }
}
