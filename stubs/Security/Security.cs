// Stand-in for the sign-in service: the signed-in operating-system account is the identity.
namespace Encore.Security
{
    using System;
    using System.Security.Principal;

    public enum AuthenticationResult
    {
        Success,
        Failure
    }

    public class SecurityBase
    {
        public SecurityBase()
        {
            this.CurrentIdentity = new GenericIdentity(Environment.UserName, "OperatingSystem");
        }

        public IIdentity CurrentIdentity { get; private set; }

        /// <summary>
        /// Accepts the signed-in account
        /// </summary>
        public AuthenticationResult Authenticate()
        {
            return this.CurrentIdentity.IsAuthenticated ? AuthenticationResult.Success : AuthenticationResult.Failure;
        }
    }

    public static class SecurityFactory
    {
        public static SecurityBase GetSecurityBaseInstance()
        {
            return new SecurityBase();
        }
    }
}
