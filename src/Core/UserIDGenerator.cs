/*
 * Allocates user IDs in ranges reserved through the game database DAO and caches them per game
 * database ID. Next takes the next cached number and packs the database ID into its top bits,
 * refilling the cache from the DAO when it is empty. The same static lock covers singleton
 * creation, cache lookup, refill and dequeue.
 */
namespace PelveBex.EvilOfDarkness.Server.Authentication.Core
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using PelveBex.EvilOfDarkness.Database;
    using PelveBex.EvilOfDarkness.Database.Configuration;
    using PelveBex.EvilOfDarkness.Define;

    internal sealed class UserIDGenerator
    {
        private static readonly object lockObject = new object();

        private static UserIDGenerator singleton = null;
        private static int defaultCacheCount = 1000;
                
        private Dictionary<byte, Queue<ulong>> cachePool = new Dictionary<byte, Queue<ulong>>();
        private GameDatabaseDao gameDatabaseDao = DaoManager.Instance.Configuration.gameDatabaseDao;

        private UserIDGenerator()
        {
            // Only database 0 is prefilled; other database IDs get their queue on first use in
            // Next.
            for (byte i = 0; i < 1; i++)
                this.GenerateIdCache(i, defaultCacheCount);
        }

        internal static UserIDGenerator Instance
        { 
            get
            {
                lock (lockObject)
                {
                    if (singleton == null)
                        singleton = new UserIDGenerator();

                    return singleton;
                }
            }
        }

        internal ulong Next(byte gameDatabaseId)
        {
            lock (lockObject)
            {
                var idCache = this.GetIdCache(gameDatabaseId);
                if (idCache == null || idCache.Count <= 0)
                    idCache = this.GenerateIdCache(gameDatabaseId, defaultCacheCount);

                // The database ID fills the top 6 bits and the cached value keeps its low 58 bits,
                // so database 2 with cached value 1000 gives 2<<58 | 1000 = 0x08000000000003E8;
                // only IDs 0 to 63 survive the shift without losing bits.
                return (((ulong)gameDatabaseId) << 58) | (idCache.Dequeue() << 6 >> 6);
            }
        }        

        internal static int DefaultCacheCount 
        {
            get { return defaultCacheCount; }
            set
            {
                Debug.Assert(value > 0);
                defaultCacheCount = Math.Max(value, 1);
            }
        }

        private Queue<ulong> GenerateIdCache(byte gameDatabaseId, int count)
        {
            ulong beginId = 0;
            ulong endId = 0;

            Debug.Assert(this.gameDatabaseDao != null);
            // A failed reservation throws, and Next passes the exception on to its caller.
            if (this.gameDatabaseDao.AllocateUserIDs(gameDatabaseId, count, ref beginId, ref endId) == false)
            {
                throw new Exception("User ID generation failed!");
            }

            Debug.Assert(Player.IsValidID(beginId));
            Debug.Assert(Player.IsValidID(endId));
            Debug.Assert(endId >= beginId);

            // Cache ID
            if (this.cachePool.ContainsKey(gameDatabaseId) == false)
                this.cachePool.Add(gameDatabaseId, new Queue<ulong>(defaultCacheCount));

            var idCache = this.cachePool[gameDatabaseId];
            // Appends the inclusive range beginId to endId to any existing queue; the MaxValue
            // check stops the loop before ++id would wrap to 0.
            for (var id = beginId; id <= endId; ++id)
            {
                idCache.Enqueue(id);
                if (id == ulong.MaxValue)
                    break;
            }

            return idCache;
        }

        private Queue<ulong> GetIdCache(byte gameDatabaseId)
        {
            Queue<ulong> idCache;
            return (this.cachePool.TryGetValue(gameDatabaseId, out idCache)) ? idCache : null;
        }
    }
}
