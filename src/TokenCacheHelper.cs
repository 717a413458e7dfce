using Microsoft.Identity.Client;
using System.IO;

namespace SingleTouchAPITestClient
{
    public static class TokenCacheHelper
    {
        #region User Cache
        /// <summary>
        /// Returns a token cache kept in the file at path. The file is read before each access and
        /// written back after an access that changed the cache, so a sign-in lasts across
        /// processes that are given the same path.
        /// </summary>
        public static TokenCache GetUserCache(string path)
        {
            TokenCache cache = new TokenCache();
            cache.SetBeforeAccess(args =>
            {
                args.TokenCache.Deserialize(File.Exists(path) ? File.ReadAllBytes(path) : null);
            });
            cache.SetAfterAccess(args =>
            {
                if (args.TokenCache.HasStateChanged)
                {
                    File.WriteAllBytes(path, args.TokenCache.Serialize());
                    args.TokenCache.HasStateChanged = false;
                }
            });
            return cache;
        }
        #endregion
    }
}
