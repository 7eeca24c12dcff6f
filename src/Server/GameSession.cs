namespace PelveBex.EvilOfDarkness.Server.Core
{
    using System.Collections.Generic;

    /// <summary>
    /// One client's data, kept in its ASP.NET session between calls.
    /// </summary>
    public class GameSession
    {
        private readonly Dictionary<string, object> datas = new Dictionary<string, object>();

        /// <summary>
        /// The default of T where the key holds nothing of that type.
        /// </summary>
        public T GetData<T>(string key)
        {
            lock (datas)
                return (datas.TryGetValue(key, out object value) && value is T data) ? data : default(T);
        }

        public void SetData<T>(string key, T value)
        {
            lock (datas)
                datas[key] = value;
        }
    }
}
