/*
 * Callback signatures that take a username and session id when sessions are added or removed.
 */
using System;


namespace Miletia.Manager.Common
{
    public delegate void UserSessionAddedHandler(String username, String sessionId);
    public delegate void UserSessionRemovedHandler(string username, string sessionId);
}
