using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using SignalR.Hubs;
using Miletia.Async.EventArgs;
using Miletia.Common.Logging;
using Miletia.Common.Mqtt;

namespace Miletia.Async.Hubs
{
    /// <summary>
    /// This hub allows the AsyncRequest to communicate with a browser and call JavaScript methods
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "The DeviceType enum impacts the coupling and it is not an issue")]
    public sealed class AsyncRequestHub : Hub, IDisconnect, IConnected
    {
        /// <summary>
        /// Logger object.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Asyn request manager.
        /// </summary>
        private readonly AsyncRequestEngine _engine;

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncRequestHub" /> class.
        /// </summary>
        public AsyncRequestHub()
        {
            // The engine is a single shared instance, so subscriptions registered here outlive
            // this hub instance and are shared by all connections.
            _engine = AsyncRequestEngine.Instance;
            _logger = Logger.GetLogger(this, nameof(AsyncRequestEngine));
        }

        /// <summary>
        ///   Gets the session identifier.
        /// </summary>
        private string SessionId
        {
            get
            {
                // The session id is read from the current Context on every access, not cached.
                // Callbacks run later read it again through CallJavascriptMethod.
                return Utils.GetSessionId(Context);
            }
        }

        #region Connection management

        /// <summary>
        /// Called when a client disconnects.
        /// </summary>
        Task IDisconnect.Disconnect()
        {
            // Disconnecting uses the same path as a failed authentication: the context is removed
            // from the engine and leave is sent to the clients.
            return Leave();
        }

        /// <summary>
        /// Called when a client connects.
        /// </summary>
        Task IConnected.Connect()
        {
            // An unauthenticated connection still goes through Leave, so the engine drops any
            // context it may hold for it and the page receives leave instead of joined.
            if(!IsAuthenticated())
            {
                return Leave();
            }

            // Registering the context with the shared engine is what lets later callbacks find
            // this connection for the session.
            _engine.AddContextToActiveSessions(Context);

            // The connection id is logged so joins can be matched with the later leave entry for
            // the same id.
            Logger.LogInfo(_logger, "AsyncHubConnection", "The following connection ID joins: " + Context.ConnectionId);
            // Only authenticated connections reach this point, so joined is never sent to a
            // connection that was refused.
            return Clients.joined(Context.ConnectionId);
        }

        /// <summary>
        /// Called when a client is reconnecting after timing out).
        /// </summary>
        Task IConnected.Reconnect(System.Collections.Generic.IEnumerable<string> groups)
        {
            // A reconnect is checked again, because the identity may have expired while the client
            // was timed out.
            if(!IsAuthenticated())
            {
                return Leave();
            }

            // The context is registered again on reconnect, so a connection that was removed on
            // timeout can again receive callbacks.
            _engine.AddContextToActiveSessions(Context);

            Logger.LogInfo(_logger, "AsyncHubConnection", "The following connection ID rejoined " + Context.ConnectionId);
            // Only authenticated connections reach this point, so rejoined is never sent to a
            // connection that was refused.
            return Clients.rejoined(Context.ConnectionId);
        }

        /// <summary>
        /// Verifies if the current client is authenticated.
        /// </summary>
        /// <returns>A value indicating whether or not the client is authenticated.</returns>
        private bool IsAuthenticated()
        {
            // Identity.Name is logged with a null-conditional access, so a missing name logs as
            // empty instead of throwing.
            if(!Context.User.Identity.IsAuthenticated)
            {
                Logger.LogInfo(_logger, "AsyncHubConnection", "User is disconnected : " + Context.User.Identity?.Name);
            }

            return Context.User.Identity.IsAuthenticated;
        }

        /// <summary>
        /// Logs a client out.
        /// </summary>
        private Task Leave()
        {
            Logger.LogInfo(_logger, "AsyncHubConnection", "The following connection ID leaves : " + Context.ConnectionId);

            // The context is removed before leave is sent, so no further callback for this session
            // is routed to this connection once it has left.
            _engine.RemoveContextFromActiveSessions(Context);

            return Clients.leave(Context.ConnectionId);
        }

        /// <summary>
        /// Executes the javascript method in all the targets corresponding to the sessionId.
        /// </summary>
        /// <param name="javascriptMethod">Javascript delegate.</param>
        private void CallJavascriptMethod(Action<dynamic> javascriptMethod)
        {
            // Every caller passes a lambda, so this guard only matters for new callers; its
            // exception is caught by the caller's own try block.
            if(javascriptMethod == null)
            {
                throw new ArgumentNullException("javascriptMethod");
            }

            // Targets are looked up by session, so every open page of the same logged-in session
            // gets the call, not just the connection that subscribed. A null or empty target list
            // means nothing is sent and nothing is logged.
            var targetClients = _engine.GetTargets(SessionId);
            if(targetClients == null || targetClients.Length == 0)
            {
                return;
            }

            foreach(var client in targetClients)
            {
                try
                {
                    // Each connection of the session is called separately, so an error from one
                    // page is logged and the loop goes on to the remaining pages instead of
                    // stopping the whole broadcast.
                    javascriptMethod(Clients[client.ConnectionId]);
                }
                catch(Exception ex)
                {
                    Logger.LogError(_logger, "JavascriptInvocation", "error on client " + client.ConnectionId, ex);
                }
            }
        }

        #endregion Connection management – [end]

        #region Device status

        /// <summary>
        /// Subscribes the device status.
        /// </summary>
        /// <param name="deviceId">The device identifier.</param>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool SubscribeDeviceStatus(string deviceId)
        {
            Guid deviceIdentifier;
            if(!Guid.TryParse(deviceId, out deviceIdentifier))
            {
                return false;
            }

            // The session id is captured at subscribe time. The callback is a method of this hub
            // instance and is run later by the engine.
            var deviceSubscription = new DeviceStatusSubscription()
            {
                SessionId = SessionId,
                Callback = RefreshDeviceStatus,
                DeviceIdentifier = deviceIdentifier
            };

            return _engine.Subscribe(deviceSubscription);
        }

        /// <summary>
        /// Subscribes the devices status.
        /// </summary>
        /// <param name="devicesIds">The devices identifiers.</param>
        /// <returns>The identifiers whose subscription succeeded.</returns>
        public string[] SubscribeDevicesStatus(string[] devicesIds)
        {
            // Where is given the subscribing method as its filter, so each id is subscribed as a
            // side effect while filtering, and ToArray forces that to happen at once. Ids that are
            // not GUIDs, or that the engine refuses, are left out of the result. A null array
            // throws ArgumentNullException from Where. For example, ["a", valid-guid] subscribes
            // only the GUID and returns [valid-guid].
            return devicesIds.Where(SubscribeDeviceStatus).ToArray();
        }

        /// <summary>
        /// Refreshes the device status.
        /// </summary>
        /// <param name="eventArgs">The <see cref="DeviceStatusEventArgs" /> instance containing the event data.</param>
        private void RefreshDeviceStatus(DeviceStatusEventArgs eventArgs)
        {
            // Per-client failures are already caught inside CallJavascriptMethod. This catch
            // covers failures in the target lookup itself, so a faulty event never propagates back
            // into the engine.
            try
            {
                // Device id comes before the status, so the script function must take its
                // arguments in this order.
                CallJavascriptMethod(cs => cs.refreshDeviceStatus(eventArgs.DeviceIdentifier, eventArgs.DeviceStatus));
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "RefreshDeviceStatus", "error while calling the refreshDeviceStatus javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the device status.
        /// </summary>
        /// <param name="deviceId">The device identifier.</param>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeDeviceStatus(string deviceId)
        {
            Guid deviceIdentifier;
            // The && short-circuits, so an id that does not parse never reaches the engine and the
            // method returns false. Only the subscription whose DeviceIdentifier matches is
            // targeted, not every device-status subscription of the session.
            return Guid.TryParse(deviceId, out deviceIdentifier) && _engine.Unsubscribe<DeviceStatusSubscription>(SessionId, s => s.DeviceIdentifier == deviceIdentifier);
        }

        /// <summary>
        /// Unsubscribes the devices status.
        /// </summary>
        /// <param name="devicesIds">The devices identifiers.</param>
        /// <returns>The identifiers whose unsubscription succeeded.</returns>
        public string[] UnsubscribeDevicesStatus(string[] devicesIds)
        {
            // Same filtering pattern as the subscribe variant: each id is unsubscribed while it is
            // filtered, and only ids the engine reports as removed are returned.
            return devicesIds.Where(UnsubscribeDeviceStatus).ToArray();
        }

        #endregion Device status – [end]

        #region Devices list

        /// <summary>
        /// Subscribes the devices list.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool SubscribeDevicesList()
        {
            var devicesListSubscription = new DevicesListSubscription()
            {
                SessionId = SessionId,
                Callback = RefreshDevicesList
            };

            return _engine.Subscribe(devicesListSubscription);
        }

        /// <summary>
        /// Called when the refresh devices list javascript method needs to be called.
        /// </summary>
        private void RefreshDevicesList()
        {
            try
            {
                CallJavascriptMethod(cs => cs.refreshDevicesList());
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "RefreshDevicesList", "error while calling the refreshDevicesList javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the devices list.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeDevicesList()
        {
            // Parameterless feeds are removed by event type rather than by a predicate, because
            // their subscriptions carry no key beyond the session.
            return _engine.Unsubscribe(SessionId, AsyncEventType.DevicesList);
        }

        #endregion Devices list – [end]

        #region Tasks list

        /// <summary>
        /// Subscribes the tasks list.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool SubscribeTasksList()
        {
            var tasksListSubscription = new TasksListSubscription()
            {
                SessionId = SessionId,
                Callback = RefreshTasksList
            };

            return _engine.Subscribe(tasksListSubscription);
        }

        /// <summary>
        /// Called when the refresh tasks list javascript method needs to be called.
        /// </summary>
        /// <param name="eventArgs">The <see cref="TasksListEventArgs" /> instance containing the event data.</param>
        private void RefreshTasksList(TasksListEventArgs eventArgs)
        {
            try
            {
                CallJavascriptMethod(cs => cs.refreshTasksList(eventArgs.Type));
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "RefreshTasksList", "error while calling the refreshTasksList javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the tasks list.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeTasksList()
        {
            // Tasks-list subscriptions are removed under the LogTasks event type.
            return _engine.Unsubscribe(SessionId, AsyncEventType.LogTasks);
        }

        #endregion Tasks list – [end]

        #region Command list

        /// <summary>
        /// Subscribes the Commands list.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool SubscribeCommandsList()
        {
            var commandsListSubscription = new CommandsListSubscription()
            {
                SessionId = SessionId,
                Callback = RefreshCommandsList
            };

            return _engine.Subscribe(commandsListSubscription);
        }

        /// <summary>
        /// Called when the refresh Commands list javascript method needs to be called.
        /// </summary>
        private void RefreshCommandsList()
        {
            try
            {
                CallJavascriptMethod(cs => cs.refreshCommandsList());
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "RefreshCommandsList", "error while calling the refreshCommandsList javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes Commands list.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeCommandsList()
        {
            // Command-list subscriptions are removed under the LogCommands event type.
            return _engine.Unsubscribe(SessionId, AsyncEventType.LogCommands);
        }

        #endregion Command list – [end]

        #region Devices overview

        /// <summary>
        /// Subscribes the devices overview.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool SubscribeDevicesOverview()
        {
            var devicesOverviewSubscription = new DevicesOverviewSubscription()
            {
                SessionId = SessionId,
                Callback = RefreshDevicesOverview
            };

            return _engine.Subscribe(devicesOverviewSubscription);
        }

        /// <summary>
        /// Called when the refresh devices overview javascript method needs to be called.
        /// </summary>
        private void RefreshDevicesOverview()
        {
            try
            {
                CallJavascriptMethod(cs => cs.refreshDevicesOverview());
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "RefreshDevicesOverview", "error while calling the refreshDevicesOverview javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the devices overview.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeDevicesOverview()
        {
            return _engine.Unsubscribe(SessionId, AsyncEventType.DevicesOverview);
        }

        #endregion Devices overview – [end]

        #region Force logout

        /// <summary>
        /// Subscribes the force logout.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool SubscribeForceLogout()
        {
            var forceLogoutSubscription = new ForceLogoutSubscription()
            {
                SessionId = SessionId,
                Callback = ForceLogout
            };

            return _engine.Subscribe(forceLogoutSubscription);
        }

        /// <summary>
        /// Called when a logout is asked.
        /// </summary>
        /// <param name="eventArgs">The <see cref="ForceLogoutEventArgs" /> instance containing the event data.</param>
        private void ForceLogout(ForceLogoutEventArgs eventArgs)
        {
            try
            {
                // The redirection URL from the event is passed as-is to every open page of the
                // session.
                CallJavascriptMethod(cs => cs.forceLogout(eventArgs.RedirectionUrl));
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "ForceLogout", "error while calling the forceLogout javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the force logout.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeForceLogout()
        {
            return _engine.Unsubscribe(SessionId, AsyncEventType.ForceLogout);
        }

        #endregion Force Logout – [end]

        #region Licenses

        /// <summary>
        /// Subscribes the Licenses.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool SubscribeLicenses()
        {
            var updateLicensesSubscription = new LicensesSubscription()
            {
                SessionId = SessionId,
                Callback = UpdateLicenses
            };

            return _engine.Subscribe(updateLicensesSubscription);
        }

        /// <summary>
        /// Called when Licenses need to be updated.
        /// </summary>
        private void UpdateLicenses()
        {
            try
            {
                CallJavascriptMethod(cs => cs.updateLicenses());
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "UpdateLicenses", "error while calling the updateLicenses javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the Licenses.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeLicenses()
        {
            return _engine.Unsubscribe(SessionId, AsyncEventType.Licenses);
        }

        #endregion Licenses – [end]

        #region Groups

        /// <summary>
        /// Subscribes the Groups.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool SubscribeGroups()
        {
            var updateGroupsSubscription = new GroupsSubscription()
            {
                SessionId = SessionId,
                Callback = UpdateGroups
            };

            return _engine.Subscribe(updateGroupsSubscription);
        }

        /// <summary>
        /// Called when Groups need to be updated.
        /// </summary>
        private void UpdateGroups()
        {
            try
            {
                CallJavascriptMethod(cs => cs.refreshGroups());
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "UpdateGroups", "error while calling the refreshGroups javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the Groups.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeGroups()
        {
            return _engine.Unsubscribe(SessionId, AsyncEventType.Groups);
        }

        #endregion Groups – [end]

        #region Templates list

        /// <summary>
        /// Subscribes the templates list.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool SubscribeTemplatesList()
        {
            var templatesSubscription = new TemplatesListSubscription()
            {
                SessionId = SessionId,
                Callback = UpdateTemplatesList
            };

            return _engine.Subscribe(templatesSubscription);
        }

        /// <summary>
        /// Called when the templates list need to be updated.
        /// </summary>
        private void UpdateTemplatesList()
        {
            try
            {
                CallJavascriptMethod(cs => cs.refreshTemplatesList());
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "UpdateTemplatesList", "error while calling the refreshTemplatesList javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the templates list.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeTemplatesList()
        {
            return _engine.Unsubscribe(SessionId, AsyncEventType.TemplatesList);
        }

        #endregion Templates list – [end]

        #region Downloads list

        /// <summary>
        /// Subscribes the downloads list.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool SubscribeDownloadsList()
        {
            var downloadsSubscription = new DownloadsListSubscription()
            {
                SessionId = SessionId,
                Callback = UpdateDownloadsList
            };

            return _engine.Subscribe(downloadsSubscription);
        }

        /// <summary>
        /// Called when the downloads list need to be updated.
        /// </summary>
        private void UpdateDownloadsList()
        {
            try
            {
                CallJavascriptMethod(cs => cs.refreshDownloadsList());
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "UpdateDownloadsList", "error while calling the refreshDownloadsList javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the downloads list.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeDownloadsList()
        {
            return _engine.Unsubscribe(SessionId, AsyncEventType.DownloadsList);
        }

        #endregion Downloads list – [end]

        #region Uploads list

        /// <summary>
        /// Subscribes the uploads list.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool SubscribeUploadsList()
        {
            var uploadsSubscription = new UploadsListSubscription()
            {
                SessionId = SessionId,
                Callback = UpdateUploadsList
            };

            return _engine.Subscribe(uploadsSubscription);
        }

        /// <summary>
        /// Called when the uploads list need to be updated.
        /// </summary>
        private void UpdateUploadsList()
        {
            try
            {
                CallJavascriptMethod(cs => cs.refreshUploadsList());
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "UpdateUploadsList", "error while calling the refreshUploadsList javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the uploads list.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeUploadsList()
        {
            return _engine.Unsubscribe(SessionId, AsyncEventType.UploadsList);
        }

        #endregion Uploads list – [end]

        #region Customfields list

        /// <summary>
        /// Subscribes the Customfields list.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c></returns>
        public bool SubscribeCustomFieldsList()
        {
            var customfieldsSubscription = new CustomFieldListSubscription()
            {
                SessionId = SessionId,
                Callback = UpdateCustomFieldsList
            };

            return _engine.Subscribe(customfieldsSubscription);
        }

        /// <summary>
        /// Called when the Customfields list need to be updated.
        /// </summary>
        private void UpdateCustomFieldsList()
        {
            try
            {
                CallJavascriptMethod(cs => cs.refreshCustomFieldsList());
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "refreshCustomFieldsList", "error while calling the refreshCustomFieldsList javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the Customfields list.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeCustomFieldsList()
        {
            return _engine.Unsubscribe(SessionId, AsyncEventType.CustomFieldList);
        }

        #endregion Customfields list – [end]

        #region Auto update settings

        /// <summary>
        /// Subscribes the Auto update settings.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c></returns>
        public bool SubscribeAutoUpdateSettings()
        {
            var autoUpdateSettingsSubscription = new AutoUpdateSettingsSubscription()
            {
                SessionId = SessionId,
                Callback = UpdateAutoUpdateSettings
            };

            return _engine.Subscribe(autoUpdateSettingsSubscription);
        }

        /// <summary>
        /// Called when the Auto update enable need to be updated.
        /// </summary>
        /// <param name="eventArgs">The <see cref="AutomaticUpdateEventArgs"/> instance containing the event data.</param>
        private void UpdateAutoUpdateSettings(AutomaticUpdateEventArgs eventArgs)
        {
            try
            {
                CallJavascriptMethod(cs => cs.refreshAutoUpdateSettings(eventArgs.Type));
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "refreshAutoUpdateSettings", "error while calling the refreshAutoUpdateSettings javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the Auto update settings.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeAutoUpdateSettings()
        {
            return _engine.Unsubscribe(SessionId, AsyncEventType.AutoUpdateSettings);
        }

        #endregion Auto update settings – [end]

        #region Certificates list

        /// <summary>
        /// Subscribes the certificates list.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c></returns>
        public bool SubscribeCertificatesList()
        {
            var certificatesSubscription = new CertificatesListSubscription()
            {
                SessionId = SessionId,
                Callback = UpdateCertificatesList
            };

            return _engine.Subscribe(certificatesSubscription);
        }

        /// <summary>
        /// Called when the certificates list need to be updated.
        /// </summary>
        private void UpdateCertificatesList()
        {
            try
            {
                CallJavascriptMethod(cs => cs.refreshCertificatesList());
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "UpdateCertificatesList", "error while calling the refreshCertificatesList javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the certificates list.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeCertificatesList()
        {
            return _engine.Unsubscribe(SessionId, AsyncEventType.CertificatesList);
        }

        #endregion Certificates list – [end]

        #region General settings

        /// <summary>
        /// Subscribes the general settings.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c></returns>
        public bool SubscribeGeneralSettings()
        {
            var subscription = new GeneralSettingsSubscription()
            {
                SessionId = SessionId,
                Callback = UpdateGeneralSettings
            };

            return _engine.Subscribe(subscription);
        }

        /// <summary>
        /// Called when the general settings need to be updated.
        /// </summary>
        private void UpdateGeneralSettings()
        {
            try
            {
                CallJavascriptMethod(cs => cs.refreshGeneralSettings());
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "UpdateGeneralSettings", "error while calling the refreshGeneralSettings javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the general settings.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeGeneralSettings()
        {
            // General settings are removed under the GeneralSettingsUpdated event type.
            return _engine.Unsubscribe(SessionId, AsyncEventType.GeneralSettingsUpdated);
        }

        #endregion General settings – [end]

        #region VNC Proxy

        /// <summary>
        /// Subscribes the VNC Proxy.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c></returns>
        public bool SubscribeVncProxy()
        {
            var vncProxySubscription = new VncProxySubscription()
            {
                SessionId = SessionId,
                Callback = RefreshVncProxy
            };

            return _engine.Subscribe(vncProxySubscription);
        }

        /// <summary>
        /// Called when the Vnc proxy needs to be updated.
        /// </summary>
        /// <param name="eventArgs">The <see cref="VncProxyEventArgs"/> instance containing the event data.</param>
        private void RefreshVncProxy(VncProxyEventArgs eventArgs)
        {
            try
            {
                // Script functions receive their arguments positionally, so a null Data value
                // calls refreshVncProxy with no argument instead of passing null.
                if(eventArgs.Data != null)
                {
                    CallJavascriptMethod(cs => cs.refreshVncProxy(eventArgs.Data));
                }
                else
                {
                    CallJavascriptMethod(cs => cs.refreshVncProxy());
                }
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "RefreshVncProxy", "error while calling the refreshVncProxy javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the VNC proxy.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeVncProxy()
        {
            return _engine.Unsubscribe(SessionId, AsyncEventType.VncProxy);
        }

        #endregion VNC proxy – [end]

        #region Dashboard Monitoring

        /// <summary>
        /// Subscribes the Monitoring.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c></returns>
        public bool SubscribeMonitoring()
        {
            var monitoringSubscription = new MonitoringSubscription()
            {
                SessionId = SessionId,
                Callback = UpdateMonitoring
            };

            return _engine.Subscribe(monitoringSubscription);
        }

        /// <summary>
        /// Called when the dashboard monitoring need to be updated.
        /// </summary>
        private void UpdateMonitoring()
        {
            try
            {
                CallJavascriptMethod(cs => cs.refreshMonitoring());
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "UpdateMonitoring", "error while calling the refreshMonitoring javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the dashboard monitoring.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeMonitoring()
        {
            // Dashboard monitoring is removed under the MonitoringAlertCounter event type.
            return _engine.Unsubscribe(SessionId, AsyncEventType.MonitoringAlertCounter);
        }

        #endregion Dashboard Monitoring – [end]

        #region On/Off Monitoring

        /// <summary>
        /// Subscribes the On/Off monitoring.
        /// </summary>
        /// <returns><c>true</c> if function is a success; <c>false</c></returns>
        public bool SubscribeOnOffMonitoring()
        {
            var monitoringSubscription = new OnOffMonitoringSubscription()
            {
                SessionId = SessionId,
                Callback = UpdateOnOffMonitoring
            };

            return _engine.Subscribe(monitoringSubscription);
        }

        /// <summary>
        /// Called when the On/Off monitoring needs to be updated.
        /// </summary>
        private void UpdateOnOffMonitoring()
        {
            try
            {
                CallJavascriptMethod(cs => cs.refreshOnOffMonitoring());
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "UpdateOnOffMonitoring", "error while calling the refreshOnOffMonitoring javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the On/Off monitoring.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeOnOffMonitoring()
        {
            // On/Off monitoring is removed under the MonitoringOnOff event type.
            return _engine.Unsubscribe(SessionId, AsyncEventType.MonitoringOnOff);
        }

        #endregion On/Off Monitoring – [end]

        #region Notifications

        /// <summary>
        /// Subscribes the Notifications.
        /// </summary>
        /// <returns><c>true</c> if the function is a success, <c>false</c> otherwise</returns>
        public bool SubscribeNotifications()
        {
            var NotificationsSubscription = new NotificationsSubscription()
            {
                SessionId = SessionId,
                Callback = RefreshNotifications
            };

            return _engine.Subscribe(NotificationsSubscription);
        }

        /// <summary>
        /// Called when the Notifications need to be updated.
        /// </summary>
        /// <param name="eventArgs">The <see cref="NotificationsEventArgs" /> instance containing the event data.</param>
        private void RefreshNotifications(NotificationsEventArgs eventArgs)
        {
            try
            {
                CallJavascriptMethod(cs => cs.refreshNotificationsCenter(eventArgs.Notifications));
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "RefreshNotifications", "error while calling the refreshNotificationsCenter javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the Notifications.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeNotifications()
        {
            // Notifications are removed under the NotificationCenter event type.
            return _engine.Unsubscribe(SessionId, AsyncEventType.NotificationCenter);
        }

        #endregion Notifications – [end]

        #region Landing page

        /// <summary>
        /// Subscribes the landing page.
        /// </summary>
        /// <returns><c>true</c> if the function is a success, <c>false</c> otherwise</returns>
        public bool SubscribeLandingPage()
        {
            var LandingPageSubscription = new LandingPageSubscription()
            {
                SessionId = SessionId,
                Callback = RefreshLandingPage
            };

            return _engine.Subscribe(LandingPageSubscription);
        }

        /// <summary>
        /// Called when the landing page need to be updated.
        /// </summary>
        /// <param name="eventArgs">The <see cref="LandingPageEventArgs" /> instance containing the event data.</param>
        private void RefreshLandingPage(LandingPageEventArgs eventArgs)
        {
            try
            {
                // Host name and IP address are passed positionally, so the script function must
                // take them in this order.
                CallJavascriptMethod(cs => cs.refreshLandingPage(eventArgs.Hostname, eventArgs.IpAddress));
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "RefreshLandingPage", "error while calling the refreshLandingPage javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the landing page.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeLandingPage()
        {
            return _engine.Unsubscribe(SessionId, AsyncEventType.LandingPage);
        }

        #endregion Landing page – [end]

        #region Firewall rules

        /// <summary>
        /// Subscribes the firewall rules.
        /// </summary>
        /// <returns><c>true</c> if the function is a success, <c>false</c> otherwise</returns>
        public bool SubscribeFirewallRules()
        {
            var FirewallRulesSubscription = new FirewallRulesSubscription()
            {
                SessionId = SessionId,
                Callback = RefreshFirewallRules
            };

            return _engine.Subscribe(FirewallRulesSubscription);
        }

        /// <summary>
        /// Called when the firewall rules need to be updated.
        /// </summary>
        private void RefreshFirewallRules()
        {
            try
            {
                CallJavascriptMethod(cs => cs.refreshFirewallRules());
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "RefreshFirewallRules", "error while calling the refreshFirewallRules javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the firewall rules.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeFirewallRules()
        {
            return _engine.Unsubscribe(SessionId, AsyncEventType.FirewallRules);
        }

        #endregion Firewall rules – [end]

        #region Patch management device

        /// <summary>
        /// Subscribes the patch management device.
        /// </summary>
        /// <param name="deviceId">The device identifier.</param>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool SubscribePatchManagementDevice(string deviceId)
        {
            Guid deviceIdentifier;
            // An id that does not parse returns false before any subscription object is built.
            if(!Guid.TryParse(deviceId, out deviceIdentifier))
            {
                return false;
            }

            var deviceSubscription = new PatchManagementDeviceSubscription()
            {
                SessionId = SessionId,
                Callback = RefreshPatchManagementDevice,
                DeviceIdentifier = deviceIdentifier
            };

            return _engine.Subscribe(deviceSubscription);
        }

        /// <summary>
        /// Refreshes the patch management device.
        /// </summary>
        /// <param name="eventArgs">The <see cref="PatchManagementDeviceEventArgs" /> instance containing the event data.</param>
        private void RefreshPatchManagementDevice(PatchManagementDeviceEventArgs eventArgs)
        {
            try
            {
                CallJavascriptMethod(cs => cs.refreshPatchManagementDevice(eventArgs.DeviceIdentifier));
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "RefreshPatchManagementDevice", "error while calling the refreshPatchManagementDevice javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the patch management device.
        /// </summary>
        /// <param name="deviceId">The device identifier.</param>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribePatchManagementDevice(string deviceId)
        {
            Guid deviceIdentifier;
            // The && short-circuits, so an id that does not parse returns false without calling
            // the engine.
            return Guid.TryParse(deviceId, out deviceIdentifier) && _engine.Unsubscribe<PatchManagementDeviceSubscription>(SessionId, s => s.DeviceIdentifier == deviceIdentifier);
        }

        /// <summary>
        /// Unsubscribes the patch management devices.
        /// </summary>
        /// <param name="devicesIds">The devices identifiers.</param>
        /// <returns>The identifiers whose unsubscription succeeded.</returns>
        public string[] UnsubscribePatchManagementDevices(string[] devicesIds)
        {
            // Each id is unsubscribed while it is filtered. Ids that are not GUIDs are dropped
            // from the result.
            return devicesIds.Where(UnsubscribePatchManagementDevice).ToArray();
        }

        #endregion Patch management device – [end]

        #region Patch management group

        /// <summary>
        /// Subscribes the patch management group.
        /// </summary>
        /// <param name="groupId">The group identifier.</param>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool SubscribePatchManagementGroup(int groupId)
        {
            // The group id is not validated; any int, including zero or negative values, is handed
            // to the engine.
            var groupSubscription = new PatchManagementGroupSubscription()
            {
                SessionId = SessionId,
                Callback = RefreshPatchManagementGroup,
                GroupId = groupId
            };

            return _engine.Subscribe(groupSubscription);
        }

        /// <summary>
        /// Refreshes the patch management group.
        /// </summary>
        /// <param name="eventArgs">The <see cref="PatchManagementGroupEventArgs" /> instance containing the event data.</param>
        private void RefreshPatchManagementGroup(PatchManagementGroupEventArgs eventArgs)
        {
            try
            {
                CallJavascriptMethod(cs => cs.refreshPatchManagementGroup(eventArgs.GroupId));
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "RefreshPatchManagementGroup", "error while calling the refreshPatchManagementGroup javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the patch management group.
        /// </summary>
        /// <param name="groupId">The group identifier.</param>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribePatchManagementGroup(int groupId)
        {
            // Only the subscription with the matching GroupId is targeted. There is no parsing
            // step here, so the result depends only on the engine.
            return _engine.Unsubscribe<PatchManagementGroupSubscription>(SessionId, s => s.GroupId == groupId);
        }

        /// <summary>
        /// Unsubscribes the patch management groups.
        /// </summary>
        /// <param name="groupsIds">The groups identifiers.</param>
        /// <returns>The identifiers whose unsubscription succeeded.</returns>
        public int[] UnsubscribePatchManagementGroups(int[] groupsIds)
        {
            // Each group id is unsubscribed while it is filtered. The returned array holds only
            // the ids the engine reports as removed.
            return groupsIds.Where(UnsubscribePatchManagementGroup).ToArray();
        }

        #endregion Patch management group – [end]

        #region Device reboot required

        /// <summary>
        /// Subscribes the device reboot required.
        /// </summary>
        /// <param name="deviceId">The device identifier.</param>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool SubscribeDeviceRebootRequired(string deviceId)
        {
            Guid deviceIdentifier;
            // An id that does not parse returns false before any subscription object is built.
            if(!Guid.TryParse(deviceId, out deviceIdentifier))
            {
                return false;
            }

            var deviceSubscription = new DeviceRebootRequiredSubscription()
            {
                SessionId = SessionId,
                Callback = RefreshDeviceRebootRequired,
                DeviceIdentifier = deviceIdentifier
            };

            return _engine.Subscribe(deviceSubscription);
        }

        /// <summary>
        /// Refreshes the device reboot required state.
        /// </summary>
        /// <param name="eventArgs">The <see cref="DeviceRebootRequiredEventArgs" /> instance containing the event data.</param>
        private void RefreshDeviceRebootRequired(DeviceRebootRequiredEventArgs eventArgs)
        {
            try
            {
                // Device id comes before the reboot flag, so the script function must take its
                // arguments in this order.
                CallJavascriptMethod(cs => cs.refreshDeviceRebootRequired(eventArgs.DeviceIdentifier, eventArgs.RebootRequired));
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "InvokeForEverybody", "error while calling the refreshDeviceRebootRequired javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the device reboot required.
        /// </summary>
        /// <param name="deviceId">The device identifier.</param>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeDeviceRebootRequired(string deviceId)
        {
            Guid deviceIdentifier;
            // The && short-circuits, so only a parsed GUID is matched against DeviceIdentifier.
            return Guid.TryParse(deviceId, out deviceIdentifier) && _engine.Unsubscribe<DeviceRebootRequiredSubscription>(SessionId, s => s.DeviceIdentifier == deviceIdentifier);
        }

        #endregion Device reboot required – [end]

        #region Connected user

        /// <summary>
        /// Subscribes the connected user.
        /// </summary>
        /// <param name="deviceId">The device identifier.</param>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool SubscribeConnectedUser(string deviceId)
        {
            Guid deviceIdentifier;
            // An id that does not parse returns false before any subscription object is built.
            if(!Guid.TryParse(deviceId, out deviceIdentifier))
            {
                return false;
            }

            var deviceSubscription = new ConnectedUserSubscription()
            {
                SessionId = SessionId,
                Callback = RefreshConnectedUser,
                DeviceIdentifier = deviceIdentifier
            };

            return _engine.Subscribe(deviceSubscription);
        }

        /// <summary>
        /// Subscribes the connected users.
        /// </summary>
        /// <param name="devicesIds">The devices identifiers.</param>
        /// <returns>The identifiers whose subscription succeeded.</returns>
        public string[] SubscribeConnectedUsers(string[] devicesIds)
        {
            // Each id is subscribed while it is filtered. The returned array lists only the
            // successful ids, so the page can tell which devices are being watched.
            return devicesIds.Where(SubscribeConnectedUser).ToArray();
        }

        /// <summary>
        /// Refreshes the connected user.
        /// </summary>
        /// <param name="eventArgs">The <see cref="ConnectedUserEventArgs" /> instance containing the event data.</param>
        private void RefreshConnectedUser(ConnectedUserEventArgs eventArgs)
        {
            try
            {
                // Device id comes before the user value, so the script function must take its
                // arguments in this order.
                CallJavascriptMethod(cs => cs.refreshConnectedUser(eventArgs.DeviceIdentifier, eventArgs.ConnectedUser));
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "RefreshConnectedUser", "error while calling the refreshConnectedUser javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the connected user.
        /// </summary>
        /// <param name="deviceId">The device identifier.</param>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeConnectedUser(string deviceId)
        {
            Guid deviceIdentifier;
            // The && short-circuits, so only a parsed GUID is matched against DeviceIdentifier.
            return Guid.TryParse(deviceId, out deviceIdentifier) && _engine.Unsubscribe<ConnectedUserSubscription>(SessionId, s => s.DeviceIdentifier == deviceIdentifier);
        }

        /// <summary>
        /// Unsubscribes the connected users.
        /// </summary>
        /// <param name="devicesIds">The devices identifiers.</param>
        /// <returns>The identifiers whose unsubscription succeeded.</returns>
        public string[] UnsubscribeConnectedUsers(string[] devicesIds)
        {
            // Each id is unsubscribed while it is filtered. Only ids whose unsubscription
            // succeeded are returned.
            return devicesIds.Where(UnsubscribeConnectedUser).ToArray();
        }

        #endregion Connected user – [end]

        #region User columns changed

        /// <summary>
        /// Subscribes the user columns changed.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c></returns>
        public bool SubscribeUserColumnsChanged()
        {
            var subscription = new UserColumnsChangedSubscription()
            {
                SessionId = SessionId,
                Callback = UserColumnsChanged
            };

            return _engine.Subscribe(subscription);
        }

        /// <summary>
        /// Called when the user columns changed need to be updated.
        /// </summary>
        private void UserColumnsChanged()
        {
            try
            {
                // The script function name starts with an upper-case R, unlike the other
                // callbacks; the page has to define it with exactly that name.
                CallJavascriptMethod(cs => cs.RefreshUserColumnsChanged());
            }
            catch(Exception ex)
            {
                Logger.LogError(_logger, "refreshUserColumnsChanged", "error while calling the refreshUserColumnsChanged javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the user columns changed.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c></returns>
        public bool UnsubscribeUserColumnsChanged()
        {
            return _engine.Unsubscribe(SessionId, AsyncEventType.UserColumnsChanged);
        }

        #endregion

        #region Android

        /// <summary>
        /// Subscribes the Android.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool SubscribeAndroid()
        {
            var androidSubscription = new AndroidSubscription()
            {
                SessionId = SessionId,
                Callback = RefreshAndroid
            };

            return _engine.Subscribe(androidSubscription);
        }

        /// <summary>
        /// Called when the Android changes.
        /// </summary>
        /// <param name="eventArgs">The <see cref="AndroidEventArgs" /> instance containing the event data.</param>
        private void RefreshAndroid(AndroidEventArgs eventArgs)
        {
            try
            {
                // The whole event-args object is passed to the page, so every public property it
                // exposes is sent to the script.
                CallJavascriptMethod(cs => cs.refreshAndroid(eventArgs));
            }
            catch (Exception ex)
            {
                Logger.LogError(_logger, "refreshAndroid", "error while calling the refreshAndroid javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the Android.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeAndroid()
        {
            return _engine.Unsubscribe(SessionId, AsyncEventType.Android);
        }

        #endregion Android – [end]


        #region Conformity

        /// <summary>
        /// Subscribes the conformity.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool SubscribeConformity()
        {
            var conformitySubscription = new ConformitySubscription()
            {
                SessionId = SessionId,
                Callback = RefreshConformity
            };

            return _engine.Subscribe(conformitySubscription);
        }

        /// <summary>
        /// Refreshes the conformity.
        /// </summary>
        /// <param name="eventArgs">The <see cref="ConformityEventArgs"/> instance containing the event data.</param>
        private void RefreshConformity(ConformityEventArgs eventArgs)
        {
            try
            {
                CallJavascriptMethod(cs => cs.refreshConformity(eventArgs.Templates));
            }
            catch (Exception ex)
            {
                Logger.LogError(_logger, "RefreshConformity", "error while calling the refreshConformity javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the conformity.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeConformity()
        {
            return _engine.Unsubscribe(SessionId, AsyncEventType.Conformity);
        }

        #endregion

        #region Automations

        /// <summary>
        /// Subscribes the automations.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool SubscribeAutomations()
        {
            var automationsSubscription = new AutomationsSubscription()
            {
                SessionId = SessionId,
                Callback = RefreshAutomations
            };

            return _engine.Subscribe(automationsSubscription);
        }

        /// <summary>
        /// Refreshes the automations.
        /// </summary>
        /// <param name="eventArgs">The <see cref="AutomationsEventArgs"/> instance containing the event data.</param>
        private void RefreshAutomations(AutomationsEventArgs eventArgs)
        {
            try
            {
                CallJavascriptMethod(cs => cs.refreshAutomations(eventArgs.Automations));
            }
            catch (Exception ex)
            {
                Logger.LogError(_logger, "RefreshAutomations", "error while calling the refreshAutomations javascript method", ex);
            }
        }

        /// <summary>
        /// Unsubscribes the automations.
        /// </summary>
        /// <returns><c>true</c> if the function is a success; <c>false</c> otherwise.</returns>
        public bool UnsubscribeAutomations()
        {
            return _engine.Unsubscribe(SessionId, AsyncEventType.Automations);
        }

        #endregion
    }
}
