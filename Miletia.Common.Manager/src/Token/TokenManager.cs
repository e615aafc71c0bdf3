/*
 * Process-wide store that maps random Guid tokens to payloads, each optionally tied to the login
 * of its owner. Creating a token registers a TokenData whose timer later calls AutoRemoveToken, so
 * an entry disappears after its validity even if nobody removes it. Reads and removals require the
 * caller's login to equal the stored owner, and anonymous tokens are stored with a null owner.
 * Every access to the dictionary goes through one lock. The public static methods validate their
 * arguments and forward to the private instance methods on the lazily created singleton.
 */
using System;
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Common.Logging;
using Miletia.Common.Utils;

namespace Miletia.Common.Manager.Token
{
    public class TokenManager
    {
        private readonly IDictionary<Guid, ITokenData> _tokens;

        /// <summary>
        /// In its default mode Lazy&lt;T&gt; builds the single instance once, even under concurrent
        /// first access.
        /// </summary>
        private static readonly Lazy<TokenManager> lazy =
            new Lazy<TokenManager>(() => new TokenManager());

        /// <summary>
        /// Guards every read and write of _tokens. Monitor locks are reentrant, and RemoveTokenData
        /// relies on this when it calls GetTokenData while already holding the lock.
        /// </summary>
        private static readonly object _tokensLocker = new object();

        public static TokenManager Instance { get { return lazy.Value; } }

        private TokenManager()
        {
            _tokens = new Dictionary<Guid, ITokenData>();
        }

        /// <summary>
        /// Timer callback from TokenData. Expiry counts from creation, because reading a token does
        /// not restart its timer. A token that was already removed explicitly is only logged as an
        /// error here.
        /// </summary>
        internal void AutoRemoveToken(object state)
        {
            // A state that is not a Guid is ignored without logging.
            if (state is Guid)
            {
                var token = (Guid)state;

                if (token == Guid.Empty)
                {
                    throw new ArgumentNullException(nameof(token));
                }

                lock (_tokensLocker)
                {
                    if (_tokens.ContainsKey(token))
                    {
                        _tokens.Remove(token);
                        Logger.GetLogger(this).Warn($"Token ({token}) has been automatically removed for inactivity.");
                    }
                    else
                    {
                        Logger.GetLogger(this).Error($"Unable to remove token ({token}) because it was not found.");
                    }
                }
            }
        }

        private Guid CreateToken<T>(T data, string username = null)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            var token = Guid.NewGuid();

            lock (_tokensLocker)
            {
                // The loop makes sure the key is unique before Add, which would throw on a
                // duplicate key.
                while (_tokens.ContainsKey(token))
                {
                    token = Guid.NewGuid();
                }

                // The validity is left at its default, so every token created here lives one hour.
                var tokenData = new TokenData<T>(token)
                {
                    Owner = username,
                    Data = data
                };

                _tokens.Add(token, tokenData);
            }

            return token;
        }

        private ITokenData GetTokenData(Guid token, string username = null)
        {
            if (token == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(token));
            }

            lock (_tokensLocker)
            {
                if (!_tokens.ContainsKey(token))
                {
                    throw new LocalizedException("TokenManager_TokenNotFound", new object[] { token });
                }

                // Uses exact, case-sensitive string equality. A token created for a user cannot be
                // read anonymously, and an anonymous token with a null owner cannot be read with a
                // login.
                if (_tokens[token].Owner != username)
                {
                    throw new LocalizedException("TokenManager_TokenOwnerError", new object[] { username, token });
                }

                return _tokens[token];
            }
        }

        private ITokenData<T> GetTokenData<T>(Guid token, string username = null)
        {
            if (token == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(token));
            }

            // The entry's runtime type is TokenData of the type it was created with. When that
            // type does not implement ITokenData<T>, the as cast yields null. For example, a token
            // created with a string and read through GetData<int> throws InvalidCastException
            // below.
            var tokenData = GetTokenData(token, username) as ITokenData<T>;

            if (tokenData == null)
            {
                throw new InvalidCastException($"The token data is not of type {typeof(T).FullName}.");
            }

            return tokenData;
        }

        private void RemoveTokenData(Guid token, string username = null)
        {
            if (token == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(token));
            }

            lock (_tokensLocker)
            {
                // Any failure, including a missing token or a wrong owner, is rethrown as one
                // LocalizedException that carries the token and the original message.
                try
                {
                    // Called only for its existence and owner checks. The lock it takes again is
                    // already held by this thread, so the call does not block.
                    var tokenData = GetTokenData(token, username);
                    _tokens.Remove(token);
                }
                catch (Exception ex)
                {
                    throw new LocalizedException("TokenManager_RemoveTokenError", new object[] { token, ex.Message });
                }
            }
        }

        #region Static methods as a shortcut to avoid the need to pass the instance of the manager

        public static Guid CreateToken<T>(UserPoco user, T data)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            // For a value-type T this check never throws, because such a value never compares
            // equal to null.
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // The user's Login becomes the owner that later reads and removals must match.
            return Instance.CreateToken(data, user.Login);
        }

        public static Guid CreateAnonymousToken<T>(T data)
        {
            if (data == null)
                {
                    throw new ArgumentNullException(nameof(data));
                }

            return Instance.CreateToken(data);
        }

        public static object GetData(Guid token, UserPoco user)
            {
            if (token == Guid.Empty)
                {
                throw new ArgumentNullException(nameof(token));
                }

            if (user == null)
                {
                throw new ArgumentNullException(nameof(user));
                }

            // Returns the payload as object without any type check.
            return Instance.GetTokenData(token, user.Login).Data;
            }

        public static object GetAnonymousData(Guid token)
        {
            if (token == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(token));
            }

            return Instance.GetTokenData(token).Data;
        }

        public static T GetData<T>(Guid token, UserPoco user)
        {
            if (token == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(token));
            }

            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            // The owner is checked first and the type second, and either failure throws.
            return Instance.GetTokenData<T>(token, user.Login).Data;
        }

    public static T GetAnonymousData<T>(Guid token)
    {
        if (token == Guid.Empty)
        {
            throw new ArgumentNullException(nameof(token));
        }

        return Instance.GetTokenData<T>(token).Data;
            }

        public static void RemoveToken(Guid token, UserPoco user)
        {
            if (token == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(token));
            }

            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            Instance.RemoveTokenData(token, user.Login);
        }

        public static void RemoveAnonymousToken(Guid token)
        {
            if (token == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(token));
            }

            // Passes a null owner, so only tokens made by CreateAnonymousToken can be removed this
            // way.
            Instance.RemoveTokenData(token);
        }

        #endregion
    }
}
