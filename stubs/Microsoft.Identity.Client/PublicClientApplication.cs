// Stand-in for the MSAL.NET 1.x PublicClientApplication, which the registry no longer serves.
// Only the members that src/STPSend.cs calls are here. The Azure AD B2C sign-in service is not
// rebuilt: an interactive call signs in at once, with no browser, as the given account or else
// as the user running the program, and issues a random access token that expires in one hour.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Identity.Client
{
    public class PublicClientApplication
    {
        private readonly string Authority;
        private readonly TokenCache UserTokenCache;

        #region Constructors
        public PublicClientApplication(string clientId, string authority)
            : this(clientId, authority, new TokenCache())
        {
        }

        public PublicClientApplication(string clientId, string authority, TokenCache userTokenCache)
        {
            this.Authority = authority;
            this.UserTokenCache = userTokenCache;
        }
        #endregion

        public bool ValidateAuthority { get; set; }

        #region Accounts
        /// <summary>
        /// The accounts in the cache, as a copy that stays valid while accounts are removed.
        /// </summary>
        public IEnumerable<IUser> Users
        {
            get
            {
                return this.UserTokenCache.Access(accounts => accounts.Cast<IUser>().ToList());
            }
        }

        /// <summary>
        /// Drops the account and its token from the cache.
        /// </summary>
        public void Remove(IUser user)
        {
            this.UserTokenCache.Access(accounts =>
            {
                if (accounts.RemoveAll(x => x.Identifier == user.Identifier) > 0)
                {
                    this.UserTokenCache.HasStateChanged = true;
                }
                return true;
            });
        }
        #endregion

        #region Acquire Token
        /// <summary>
        /// Returns the cached token of the user while it is valid, and a new one once it has
        /// expired or when forceRefresh is set. Throws MsalUiRequiredException when the user is
        /// null or not in the cache.
        /// </summary>
        public Task<AuthenticationResult> AcquireTokenSilentAsync(IEnumerable<string> scopes, IUser user, string authority, bool forceRefresh)
        {
            return Task.Run(() => this.UserTokenCache.Access(accounts =>
            {
                CachedAccount account = (user == null) ? null : accounts.Find(x => x.Identifier == user.Identifier);
                if (account == null)
                {
                    throw new MsalUiRequiredException("No account in the token cache matches the user; an interactive sign-in is needed.");
                }
                if (forceRefresh || account.ExpiresOn <= DateTimeOffset.UtcNow)
                {
                    this.IssueToken(account);
                }
                return new AuthenticationResult(account);
            }));
        }

        /// <summary>
        /// Signs in interactively against the application's authority.
        /// </summary>
        public Task<AuthenticationResult> AcquireTokenAsync(IEnumerable<string> scopes, IUser user)
        {
            return this.AcquireTokenAsync(scopes, user, UIBehavior.SelectAccount, string.Empty, null, this.Authority);
        }

        /// <summary>
        /// Signs in at once as the given user, or as the user running the program when none is
        /// given, and issues a new token.
        /// </summary>
        public Task<AuthenticationResult> AcquireTokenAsync(IEnumerable<string> scopes, IUser user, UIBehavior behavior, string extraQueryParameters, IEnumerable<string> extraScopesToConsent, string authority)
        {
            return Task.Run(() => this.UserTokenCache.Access(accounts =>
            {
                CachedAccount account = (user == null) ? null : accounts.Find(x => x.Identifier == user.Identifier);
                if (account == null)
                {
                    account = new CachedAccount()
                    {
                        Identifier = NewIdentifier(authority),
                        Name = (user == null) ? Environment.UserName : user.Name
                    };
                    accounts.Add(account);
                }
                this.IssueToken(account);
                return new AuthenticationResult(account);
            }));
        }
        #endregion

        #region Private Methods
        private void IssueToken(CachedAccount account)
        {
            byte[] token = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(token);
            }
            account.AccessToken = Base64UrlEncode(token);
            account.ExpiresOn = DateTimeOffset.UtcNow.AddHours(1);
            this.UserTokenCache.HasStateChanged = true;
        }

        /// <summary>
        /// Builds a B2C account identifier, Base64Url("guid-policy") + "." + Base64Url(tenant), from
        /// an authority of the form https://host/tfp/tenant/policy/...
        /// </summary>
        private static string NewIdentifier(string authority)
        {
            string[] segments = authority.Split('/');
            int tfp = Array.IndexOf(segments, "tfp");
            if (tfp < 0 || tfp + 2 >= segments.Length)
            {
                throw new MsalException("The authority is not of the form https://host/tfp/tenant/policy/: " + authority);
            }
            string objectId = Guid.NewGuid() + "-" + segments[tfp + 2].ToLowerInvariant();
            return Base64UrlEncode(Encoding.UTF8.GetBytes(objectId)) + "." + Base64UrlEncode(Encoding.UTF8.GetBytes(segments[tfp + 1]));
        }

        private static string Base64UrlEncode(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        #endregion
    }
}
