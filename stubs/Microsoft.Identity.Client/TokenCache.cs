// Stand-in for the MSAL.NET 1.x TokenCache: the accounts and their tokens, with the before and
// after access callbacks through which a caller keeps them in its own storage.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;

namespace Microsoft.Identity.Client
{
    public delegate void TokenCacheNotification(TokenCacheNotificationArgs args);

    public class TokenCacheNotificationArgs
    {
        public TokenCache TokenCache { get; internal set; }
    }

    public class TokenCache
    {
        private readonly object AccessLock = new object();
        private List<CachedAccount> Accounts = new List<CachedAccount>();
        private TokenCacheNotification BeforeAccess;
        private TokenCacheNotification AfterAccess;

        /// <summary>
        /// True once an access has changed an account or a token, until the caller resets it.
        /// </summary>
        public bool HasStateChanged { get; set; }

        public void SetBeforeAccess(TokenCacheNotification beforeAccess)
        {
            this.BeforeAccess = beforeAccess;
        }

        public void SetAfterAccess(TokenCacheNotification afterAccess)
        {
            this.AfterAccess = afterAccess;
        }

        #region Serialization
        public byte[] Serialize()
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this.Accounts));
        }

        /// <summary>
        /// Replaces the cache's content with the serialized state; null or empty clears it.
        /// </summary>
        public void Deserialize(byte[] state)
        {
            this.Accounts = (state == null || state.Length == 0)
                ? new List<CachedAccount>()
                : JsonConvert.DeserializeObject<List<CachedAccount>>(Encoding.UTF8.GetString(state));
        }
        #endregion

        /// <summary>
        /// Runs one access to the accounts between the before and after callbacks.
        /// </summary>
        internal T Access<T>(Func<List<CachedAccount>, T> access)
        {
            lock (this.AccessLock)
            {
                TokenCacheNotificationArgs args = new TokenCacheNotificationArgs() { TokenCache = this };
                this.BeforeAccess?.Invoke(args);
                try
                {
                    return access(this.Accounts);
                }
                finally
                {
                    this.AfterAccess?.Invoke(args);
                }
            }
        }
    }

    internal class CachedAccount : IUser
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string AccessToken { get; set; }
        public DateTimeOffset ExpiresOn { get; set; }
    }
}
