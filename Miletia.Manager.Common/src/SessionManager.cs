using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Logging;

namespace Miletia.Manager.Common
{
    /// <summary>
    /// Classe permettant de gérer les sessions des utilisateurs.
    /// L'identifiant de session de type AspSession correspondant à l'utilisateur est fourni par le moteur reseau et traité depuis ManagerServer.
    /// Depuis une session TestSite le même identifiant public affecté dynamiquement à l'utilisateur est ainsi réutilisé afin de simuler les requetes sur le moteur manager.
    /// </summary>
    public sealed class SessionManager
    {
        #region Instance

        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safety mode runs the private constructor at most
        /// once, even when several requests touch Instance at the same moment.
        /// </summary>
        private static readonly Lazy<SessionManager> lazy = new Lazy<SessionManager>(() => new SessionManager());

        public static SessionManager Instance => lazy.Value;

        #endregion

        #region Champs

        /// <summary>
        /// Holds at most one entry per user, because Add only inserts a user not already present.
        /// GetSessionId relies on this, since SingleOrDefault throws if two entries share a user.
        /// </summary>
        private readonly IList<Session> _sessions;
        /// <summary>
        /// A single static lock guards every read and write of _sessions. List&lt;T&gt; is not safe
        /// to mutate while another thread enumerates it.
        /// </summary>
        private static readonly object _locker = new object();

        #endregion

        #region Constructeur

        /// <summary>
        /// Constructeur de la classe SessionManager.
        /// Le constructeur est privé pour garantir l'existence d'un seul et unique objet du type SessionManager.
        /// </summary>
        private SessionManager()
        {
            lock (_locker)
            {
                this._sessions = new List<Session>();
            }
        }

        #endregion

        #region Internal type(s)

        /// <summary>
        /// Information de session de type AspSession
        /// </summary>
        private class Session
        {
            /// <summary>
            /// Nom d'utilisateur de la session
            /// </summary>
            public string User { get; set; }

            /// <summary>
            /// Identifiant de la session
            /// </summary>
            public string SessionId { get; set; }

            /// <summary>
            /// Date de connexion de l'utilisateur
            /// </summary>
            public DateTime LoginDate { get; set; }
        }

        #endregion

        #region Propriétés

        /// <summary>
        /// Liste des noms des utilisateurs toujours connectés (Session encore actives)
        /// </summary>
        public string[] Users
        {
            get
            {
                lock (_locker)
                {
                    return this._sessions.Select(x => x.User).ToArray();
                }
            }
        }

        /// <summary>
        /// Raised with the user name and the session identifier after a session is added or removed.
        /// </summary>
        public event Action<string, string> UserSessionAdded;
        public event Action<string, string> UserSessionRemoved;

        #endregion

        #region Méthodes

        /// <summary>
        /// Ajouter les informations de l'utilisateur ainsi que son identifiant de session dans le dictionnaire des sessions.
        /// </summary>
        /// <param name="username">Nom d'utilisateur</param>
        /// <param name="sessionId">Identifiant de session</param>
        public bool Add(string username, string sessionId)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentNullException(nameof(username));
            }
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                throw new ArgumentNullException(nameof(sessionId));
            }

            lock (_locker)
            {
                // A user is only added when absent. A second login with a different session ID
                // leaves the first entry in place and returns false, via the comparison below.
                if (this._sessions.All(x => x.User != username))
                {
                    // on efface l'ancienne session de l'utilisateur si c'est l'objectif
                    foreach (Session session in this._sessions.Where(x => x.SessionId == sessionId).ToArray())
                    {
                        this._sessions.Remove(session);
                    }

                    Session s = new Session
                    {
                        User = username,
                        SessionId = sessionId,
                        LoginDate = DateTime.UtcNow
                    };
                    this._sessions.Add(s);

                    this.UserSessionAdded?.Invoke(username, sessionId);
                    return true;
                }

                // The user is already stored. The result is true only when the stored ID is the
                // same one, so a repeated Add from the same session is accepted.
                return this.GetSessionId(username) == sessionId;
            }
        }

        /// <summary>
        /// Retirer l'identifiant de session du dictionnaire des sessions.
        /// </summary>
        /// <param name="username">Nom d'utilisateur</param>
        /// <param name="sessionId">Identifiant de session</param>
        public bool Remove(string username, string sessionId)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentNullException(nameof(username));
            }
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                throw new ArgumentNullException(nameof(sessionId));
            }

            bool result = false;

            lock (_locker)
            {
                // Both the user and the ID must match. A logout from a stale session therefore
                // cannot drop the user's current session.
                Session session = this._sessions.FirstOrDefault(x => x.User == username && x.SessionId == sessionId);
                if (session != null)
                {
                    this._sessions.Remove(session);
                    result = true;
                }
                else
                {
                    if (this._sessions.Any(x => x.User == username))
                    {
                        Logger.GetLogger(this).Warn("A user with a different session ID is stored in the session manager.");
                    }
                }
            }

            if (result)
            {
                this.UserSessionRemoved?.Invoke(username, sessionId);
            }

            return result;
        }

        /// <summary>
        ///  Valeur indiquant si l'utilisateur possède une session.
        /// </summary>
        /// <param name="username">Nom d'utilisateur</param>
        public bool IsUserLogged(string username)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentNullException(nameof(username));
            }

            // This read takes _locker, so it cannot run alongside a writer inside Add or
            // Remove.
            lock (_locker)
            {
                return this._sessions.Any(x => x.User == username);
            }
        }

        /// <summary>
        /// Retourner l'identifiant de session attribué à l'utilisateur passé en paramètre
        /// </summary>
        /// <param name="username">Nom d'utilisateur</param>
        public string GetSessionId(string username)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentNullException(nameof(username));
            }

            lock (_locker)
            {
                // SingleOrDefault throws if the one-entry-per-user rule in Add were ever broken.
                Session session = this._sessions.SingleOrDefault(x => x.User == username);

                return session?.SessionId;
            }
        }

        /// <summary>
        /// Retourner le nom utilisateur correspondant à l'identifiant de session.
        /// </summary>
        /// <param name="sessionId">Identifiant de session</param>
        public string GetUser(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                throw new ArgumentNullException(nameof(sessionId));
            }

            string result = null;

            lock (_locker)
            {
                Session session = this._sessions.FirstOrDefault(x => x.SessionId == sessionId);
                if (session != null)
                {
                    result = session.User;
                }
                else
                {
                    Logger.GetLogger(this).Warn("The session ID is not stored in the session manager.");
                }
            }

            return result;
        }

        /// <summary>
        /// Sessions of a user.
        /// </summary>
        public string[] GetSessions(string username)
        {
            lock (_locker)
            {
                return this._sessions.Where(x => x.User == username).Select(x => x.SessionId).ToArray();
            }
        }

        public int CountSessions(string username)
        {
            return this.GetSessions(username).Length;
        }

        /// <summary>
        /// This read is done under _locker, like Users.
        /// </summary>
        public string[] GetSessionIds()
        {
            lock (_locker)
            {
                return this._sessions.Select(x => x.SessionId).ToArray();
            }
        }

        #endregion
    }
}
