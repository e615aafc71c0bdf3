/*
 * Holds one stored token entry: its id, creation time, owner and typed payload, plus a one-shot
 * timer that asks TokenManager to drop the entry once its validity ends. The non-generic
 * ITokenData view returns the payload as object.
 */
using System;
using System.Threading;

namespace Miletia.Common.Manager.Token
{
    public class TokenData<T> : ITokenData<T>
    {
        public Guid Token { get; }

        public DateTime CreationDate { get; }

        public string Owner { get; internal set; }

        private Timer _expirationTimer { get; }

        public T Data { get; set; }
        object ITokenData.Data 
        {
            get { return Data; }
        }

        internal TokenData(Guid token, TimeSpan validity = default(TimeSpan))
        {
            if (token == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(token), "Unable to create a token data for an empty token !");
            }

            Token = token;
            CreationDate = DateTime.UtcNow;

            // A zero validity, which includes an omitted argument, means one hour.
            if (validity == default(TimeSpan))
            {
                validity = TimeSpan.FromHours(1);
            }

            // A period of -1 ms makes the timer fire only once, and the callback receives the
            // token as its state.
            _expirationTimer = new Timer(TokenManager.Instance.AutoRemoveToken, token, validity, TimeSpan.FromMilliseconds(-1));
        }

        public void Dispose()
        {
            _expirationTimer?.Dispose();
        }
    }
}
