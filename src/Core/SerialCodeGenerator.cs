/*
 * Hands out random 16-character serial codes made of uppercase letters and digits, taken from a
 * queue that is filled in batches of DefaultCacheCount. The queue is filled at construction and
 * refilled whenever it runs empty, and Next checks each candidate against the account database so
 * codes already in use are skipped. One static lock guards both singleton creation and queue
 * access.
 */
namespace PelveBex.EvilOfDarkness.Server.Authentication.Core
{
    using System;
    using System.Diagnostics;
    using System.Collections.Generic;
    using System.Text;
    using PelveBex.EvilOfDarkness.Database;
    using PelveBex.EvilOfDarkness.Database.Authentication;

    internal sealed class SerialCodeGenerator
    {
        private const string SerialCodeCharacterSet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        private const int SerialCodeLength = 16;

        private static readonly object lockObject = new object();

        private static SerialCodeGenerator singleton = null;
        /// <summary>
        /// Size of each refill batch; a new value applies from the next refill, while the queue's
        /// initial capacity uses the value at construction.
        /// </summary>
        private static int defaultCacheCount = 10000;

        private Queue<string> cachePool = new Queue<string>(defaultCacheCount);
        private AccountUserDao accountUserDao = DaoManager.Instance.Authentication.accountUserDao;

        private SerialCodeGenerator()
        {
            this.GenerateSerialCodeCache();
        }

        internal static SerialCodeGenerator Instance 
        { 
            get
            {
                lock (lockObject)
                {
                    if (singleton == null)
                        singleton = new SerialCodeGenerator();

                    return singleton;
                }
            } 
        }

        /* 시리얼 번호를 생성한다. */
        internal string Next()
        {
            var result = string.Empty;
            // Tries at most 100 candidates; if all of them already exist in the database, the last
            // dequeued code is returned anyway.
            for (int i = 0; i < 100; i++)
            {
                // Only the queue is locked; the database check runs outside the lock.
                lock (lockObject)
                {
                    // Refilling inside the lock keeps two callers from refilling or draining the
                    // queue at the same time.
                    if (this.cachePool.Count <= 0)
                        this.GenerateSerialCodeCache();

                    result = this.cachePool.Dequeue();
                }

                if (this.accountUserDao.ExistSerialCode(result) == false)
                    break;
            }

            return result;
        }

        /* 기본 캐시 수치 */
        internal static int DefaultCacheCount
        {
            get { return defaultCacheCount; }
            set 
            {
                Debug.Assert(value > 0);
                // Non-positive values are clamped to 1 outside debug builds.
                defaultCacheCount = Math.Max(value, 1); 
            }
        }

        /* 캐시를 생성한다. */
        private void GenerateSerialCodeCache()
        {
            // Repeats until at least one code is queued: an exception during a batch is discarded
            // and a new batch is started with a fresh generator, while codes queued before the
            // exception stay and end the loop.
            while (this.cachePool.Count <= 0)
            {
                try
                {
                    var random = new PelveBex.Random();

                    for (int i = 0; i < DefaultCacheCount; i++)
                    {
                        var serialCode = this.GenerateSerialCode(random);

                        this.cachePool.Enqueue(serialCode);
                    }
                }
                catch { }
            }
        }

        /* 생성한다. */
        private string GenerateSerialCode(PelveBex.Random random)
        {
            if (random == null)
                return string.Empty;

            var stringBuilder = new StringBuilder();
            for (int i = 0; i < SerialCodeLength; i++)
            {
                var randomCharacterIndex = random.Range(0, SerialCodeCharacterSet.Length);
                stringBuilder.Append(SerialCodeCharacterSet[randomCharacterIndex]);
            }

            return stringBuilder.ToString();
        }
    }
}
