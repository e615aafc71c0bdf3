/*
 * Carries one login attempt: the caller fills in the credentials, and the authenticator sends back
 * a new instance saying whether login succeeded, which message key applies, and whether the
 * password was wrong.
 */
using System.Resources;
using Miletia.AccountEngine;
using Miletia.Dao;
using Miletia.Dao.Repository.WebManager;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Common.Manager.Authentication
{
    public class AuthenticationUser
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public bool IsAuthenticated { get; set; }

        /// <summary>
        /// Holds a message key such as "Authentication_Sql_NotValid" rather than display text.
        /// </summary>
        public string Message { get; set; }

        public bool PasswordError { get; set; }

        public bool PinCodeError { get; set; }
    }
}
