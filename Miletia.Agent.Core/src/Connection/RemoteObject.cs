/*
 * Remoting entry point: a remote client calls SendInfo on this object over the IPC channel, and
 * the value is passed straight to the static ConnectionProvider, which holds all state.
 */
namespace Miletia.Agent.Core.Connection
{
    using System;
    using Miletia.Common.ConnectionLauncher;

    /// <summary>
    /// Remote object for sharing information
    /// </summary>
    public class RemoteObject : MarshalByRefObject, Miletia.Common.ConnectionLauncher.IRemoteObject
    {
        /// <summary>
        /// Sends the information.
        /// </summary>
        /// <param name="infoConnectionLauncher">The information connection launcher.</param>
        /// <returns>True if was send</returns>
        public bool SendInfo(InfoConnectionLauncher infoConnectionLauncher)
        {
            return ConnectionProvider.SendInfo(infoConnectionLauncher);
        }
    }
}
