// Stand-ins for the MSAL.NET 1.x result, account, prompt and exception types that
// src/STPSend.cs uses.
using System;

namespace Microsoft.Identity.Client
{
    public interface IUser
    {
        string Identifier { get; }
        string Name { get; }
    }

    public enum UIBehavior
    {
        SelectAccount,
        ForceLogin
    }

    /// <summary>
    /// Holds only the token, its expiry and the account; MSAL's own result also carries an ID
    /// token.
    /// </summary>
    public class AuthenticationResult
    {
        internal AuthenticationResult(CachedAccount account)
        {
            this.AccessToken = account.AccessToken;
            this.ExpiresOn = account.ExpiresOn;
            this.User = account;
        }

        public string AccessToken { get; }
        public DateTimeOffset ExpiresOn { get; }
        public IUser User { get; }
    }

    public class MsalException : Exception
    {
        public MsalException(string message) : base(message)
        {
        }
    }

    public class MsalUiRequiredException : MsalException
    {
        public MsalUiRequiredException(string message) : base(message)
        {
        }
    }
}
