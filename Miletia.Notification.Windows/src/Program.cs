using System.Configuration;
using System.Collections;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.IO;
using System;
using System.Security;
using System.Security.Permissions;
using System.Threading;
using System.Diagnostics;

using Microsoft.Win32;

using Miletia.Adapter.Common;
using Miletia.Common;
using Miletia.Common.NativeModels;
using Miletia.Common.Logging;
using Miletia.Common.Notification;
using Miletia.Common.Utils;
using Miletia.Common.Models;
using Miletia.Common.Command;
using Miletia.Common.Windows;

using Miletia.Notification.Windows.Forms;
using Miletia.Notification.Windows.Remoting;

namespace Miletia.Notification.Windows
{
	/// <summary>
	/// Main program
	/// </summary>
	public static class Program
	{
		[STAThread]
		private static void Main()
		{
			// log4net.config beside the program
			Logger.ConfigureBeside(Assembly.GetEntryAssembly());
			//Attached console, in case we are in Debug mode ...
			WinApiUtils.AttachConsole();
			string path = Path.GetDirectoryName(Application.ExecutablePath);
			if (!String.IsNullOrEmpty(path))
			{
				Environment.CurrentDirectory = path;
				Logger.GetLogger().Debug("Set the current directory to : {0}", path);
			}
			Logger.GetLogger().Debug("Start Notification Tray");
			//check if we have already an instance of this programm running.
			if (IsUniqueInstance())
			{
                if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
                {
                    try
                    {
                        UtilsFtpUpdate.KillPreviousUpdate(OemConfiguration.UpdateAchieverName, false);
                    }
                    catch (Exception exc)
                    {
                        Logger.GetLogger().Error("Unable to kill previous update...", exc);
                    }
                }
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().GetName().CodeBase);
				string directory = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
				if (!String.IsNullOrEmpty(directory))
				{
					Environment.CurrentDirectory = directory;						
				}
				//Check if agent is started in persistant mode
				if (CheckPersistantMode() && IsPersistantMode())
				{
					LaunchInstallScreen();
				}
				MainForm form = MainForm.GetInstance();
				Logger.GetLogger().Info("Mainform was created");
				NotificationUtils.StartClientRemoting();
				Logger.GetLogger().Info("Remoting client was started");

				//Check if the user has been closed
				Application.ApplicationExit += new EventHandler(Application_ApplicationExit);

				Application.Run(form);
			}
		}

		private static void Application_ApplicationExit(object sender, EventArgs e)
		{
			Logger.GetLogger().Info("Application ending");
			NotificationUtils.StopClientRemoting();
		}

		/// <summary>
		/// Get whether this instance of the tray is the only instance for 
		/// this session or not.
		/// </summary>
		/// <value>
		/// <see langword="true"/> if this instance of the tray is the only 
		/// one for this session; otherwise <see langword="false"/>.
		/// </value>
		private static bool IsUniqueInstance()
		{
			bool isUnique = false;

			// Get the process of the current tray.
			Process trayProcess = Process.GetCurrentProcess();

			// Get the number of processes with the same name as the tray.
			Process[] trayProcesses = 
				Process.GetProcessesByName(trayProcess.ProcessName);

			// If no processes with the same names were found, try logging a 
			// warning that something seems to be wrong.
			if (trayProcesses.Length == 0)
			{
				Logger.GetLogger().Warn("Error during starting Tray.");
			}

			// If only 1 process with this name was found, this has to be the 
			// current instance.
			else if (trayProcesses.Length == 1)
			{
				isUnique = true;
			}

			// If more then 1 process with the same name was found, check the 
			// process' session ID. If it's 1, this is the only process 
			// running for this session.
			else
			{
				int count = 0;

				foreach (Process process in trayProcesses)
				{
					if (process.SessionId == trayProcess.SessionId)
					{
						count++;
					}
				}

				if (count == 1)
				{
					isUnique = true;
				}
			}

			if (!isUnique)
			{
				Logger.GetLogger().Info("Notification Tray is already started for this session");
			}

			return isUnique;
		}

		/// <summary>
		/// Check if the agent is in persistant mode
		/// </summary>
		/// <remarks>
		/// Check all files in folder persistant mode
		/// </remarks>
		/// <returns>True or false if some files are in folder</returns>
		private static bool IsPersistantMode()
		{
			bool persistantMode = false;
            string folder = ConfigurationManager.AppSettings["Miletia.Path.Script"];
			if (!String.IsNullOrEmpty(folder))
			{
				DirectoryInfo directoryPersistantMode = new DirectoryInfo(folder);
				if (directoryPersistantMode.Exists)
				{
					persistantMode = (directoryPersistantMode.GetFiles().Length > 0);
				}
			}
			Logger.GetLogger().Info("IsPersistantMode: {0}", persistantMode);
			return persistantMode;
		}

		private static bool CheckPersistantMode()
		{
			Logger.GetLogger().Info("Begin CheckPersistantMode");
			bool enabled = true;
			try
			{
                string filePath = Path.Combine(new DirectoryInfo(Utils.SetCurrentDirectoryFromAssembly()).Parent.Parent.FullName,
                    "MileTiaWfActivated");
				Logger.GetLogger().Info("Path to file WF: {0}", filePath);
				if (File.Exists(filePath))
				{
					enabled = false;
				}
				else
				{
					Logger.GetLogger().Info("File WF not exist");
				}
			}
			catch (Exception exc)
			{
				Logger.GetLogger().Error(exc);
			}
			Logger.GetLogger().Info("End CheckPersistantMode, is Persistant Mode {0}", enabled);
			return enabled;
		}

		private static void LaunchInstallScreen()
		{
			Logger.GetLogger().Info("LaunchInstallScreen");
            UtilsShell.SetShellValue(Path.Combine(Environment.CurrentDirectory, OemConfiguration.InstallScreenLauncherName + ".exe"));
			Process.Start("shutdown", "-l -t 0");
		}
	}

	internal static class NotificationUtils
	{
		///<summary>
		/// Unique ID to identifie a client
		/// </summary>
		private static readonly Guid clientGuid = Guid.NewGuid();

		/// <summary>
		/// Port name of remoting channel
		/// </summary>
		private static readonly string portName = "Miletia.Notification.Client_" + clientGuid.ToString();

		/// <summary>
		/// Observer notification for AgentService
		/// </summary>
		private static WindowsNotificationObserver observer;

		private static SponsorCocaCola sponsor;

		/// <summary>
		/// Notifier for AgentService
		/// </summary>
		private static INotifier notifier;

		/// <summary>
		/// Define if the connection is started
		/// </summary>
		private static bool started = true;

		/// <summary>
		/// Defines if the thread watch started
		/// </summary>
		private static bool run = true;

		/// <summary>
		/// Thread checking the channel and notifier
		/// </summary>
		private static readonly Thread threadWatcher =
			new Thread(Watcher);

		/// <summary>
		/// Enum status of AgentService possible values are Stopped, Started, Stopping and Starting
		/// </summary>
		public enum ServiceState { Stopped, Started, Stopping, Starting }

		/// <summary>
		/// Gets observer
		/// </summary>
		public static INotificationObserver NotificationObserver
		{
			get { return observer; }
		}

		/// <summary>
		/// Start client remoting
		/// </summary>
		[SecurityPermissionAttribute(SecurityAction.Demand)]
		public static void StartClientRemoting()
		{
			Logger.GetLogger().Debug("Intialize client remoting");
			SystemEvents.SessionSwitch += OnSessionSwitch;
			SystemEvents.SessionEnded += SystemEvents_SessionEnded;
			//Start channel
			CreateChannel();
			if (NotificationHelper.CROSS_REMOTING)
			{
				StartObserverRemotingServer();
			}
			Logger.GetLogger().Debug("Starting remoting");
			threadWatcher.Start();
		}

		/// <summary>
		/// Start observer remoting server
		/// </summary>
		[SecurityPermissionAttribute(SecurityAction.Demand)]
		private static void StartObserverRemotingServer()
		{
			Logger.GetLogger().Info("Start notification");

			NTAccount account = (NTAccount)new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount));

			IDictionary properties = new System.Collections.Hashtable();
			properties["name"] = "Miletia.Observer" + clientGuid.ToString();
			properties["authorizedGroup"] = account.ToString();
			properties["priority"] = "10";
			properties["portName"] = "Miletia.Observer" + clientGuid.ToString();
			BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
			serverProvider.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;
			BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();
			try
			{
				ChannelServices.RegisterChannel(new IpcChannel(properties, clientProvider, serverProvider), false);
			}
			catch (Exception e)
			{
				Logger.GetLogger().Error(e);
			}
			//Register service type
			RemotingConfiguration.RegisterWellKnownServiceType(typeof(WindowsNotificationObserver), "Observer", WellKnownObjectMode.SingleCall);
		}

		/// <summary>
		/// Create channel
		/// </summary>
		private static void CreateChannel()
		{
			//Defines settings
			BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
			serverProvider.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;
			BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();
			NTAccount account = (NTAccount)new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount));
			IDictionary properties = new System.Collections.Hashtable();
			properties["name"] = "Miletia.Notification";
			properties["portName"] = portName;
			properties["authorizedGroup"] = account.ToString(); /*Any user can connect the channel*/
			Logger.GetLogger().Debug("Create ipc channel : {0} | {1} | {2}", "Miletia.Notification", portName, account.ToString());
			try
			{
				ChannelServices.RegisterChannel(new IpcChannel(properties, clientProvider, serverProvider), false);
			}
			catch (Exception exception)
			{
				Logger.GetLogger().Error("Error during creation of ipc channel");
				Logger.GetLogger().Error(exception);
			}
		}

		/// <summary>
		/// Observe status of channel and connect notifier
		/// </summary>
		private static void Watcher()
		{
			Utils.SetThreadName("AgentServiceWatcher");
			while (run)
			{
				if (started)
				{
					if (ChannelServices.GetChannel("Miletia.Notification") == null)
					{
						Logger.GetLogger().Warn("Ipc channel is broken, recreate it");
						CreateChannel();
					}
					if (notifier == null)
					{
						Logger.GetLogger().Warn("Remote client is disconnected, reconnect it");
						try
						{
							notifier = (INotifier)Activator.GetObject(typeof(INotifier), "ipc://Miletia.Notification/Notifier");
							if (observer == null)
							{
								observer = new WindowsNotificationObserver();
								observer.SessionLock = false;
								observer.ObserverChannel = portName;
								observer.Username = Environment.UserDomainName + "\\" + Environment.UserName;
							}
							notifier.Subscribe(observer);
							sponsor = new SponsorCocaCola(observer.GetLifetimeService() as System.Runtime.Remoting.Lifetime.ILease, TimeSpan.FromMinutes(2));
							sponsor.Register();
							Logger.GetLogger().Debug("Remote client is connected");
						}
						catch (Exception)
						{
							notifier = null;
							started = false;
							Logger.GetLogger().Warn("Remoting connection failed");
						}
					}
				}
				Thread.Sleep(2000);
				started = (IsServiceStarted() == ServiceState.Started);
				if (!started)
				{
					notifier = null;
				}
				MainForm.GetInstance().UpdateNotifyIcon();
			}
		}

		/// <summary>
		/// Stop client remoting
		/// </summary>
		public static void StopClientRemoting()
		{
			Logger.GetLogger().Debug("StopClient Remoting");
			SystemEvents.SessionSwitch -= OnSessionSwitch;
			try
			{
				if (notifier != null)
				{
					observer.ExecuteCommand(new Miletia.Common.Commands.ApplicationConfiguration.StopConnectionsCommand());
					notifier.UnSubscribe(observer);
					sponsor.Unregister();
				}
				IChannel channel = ChannelServices.GetChannel("Miletia.Notification");
				if (channel != null)
				{
					ChannelServices.UnregisterChannel(channel);
				}
				Logger.GetLogger().Info("Remote client disconnected");
			}
			catch (Exception e)
			{
				Logger.GetLogger().Warn("Error during remote client disconnecting");
				Logger.GetLogger().Error(e);
			}
			run = false;
			threadWatcher.Abort();
		}

		/// <summary>
		/// Get in parameter SessionSwitchReason and sent the status to AgentServices
		/// </summary>
		/// <param name="reason">Status</param>
		private static void OnSwitchSession(SessionSwitchReason reason)
		{
			if (reason == SessionSwitchReason.SessionLock
				|| reason == SessionSwitchReason.ConsoleDisconnect)
			{
				observer.SessionLock = true;
			}
			else if (reason == SessionSwitchReason.SessionUnlock
				|| reason == SessionSwitchReason.ConsoleConnect)
			{
				observer.SessionLock = false;
			}
		}

		/// <summary>
		/// Get the reason and send true if session lock, and false if it is session switch
		/// </summary>
		/// <param name="reason">Reason</param>
		private static void OnCloseSession(SessionEndReasons reason)
		{
			observer.SessionLock = false;
			Logger.GetLogger().Info("The session has been close for the reason : {0}", reason);
			if (reason == SessionEndReasons.Logoff || reason == SessionEndReasons.SystemShutdown)
			{
				observer.SessionLock = true;
			}
		}

		/// <summary>
		/// Check service state
		/// </summary>
		/// <returns><see cref="ServiceState"/></returns>
		public static ServiceState IsServiceStarted()
		{
			ServiceState state = ServiceState.Stopped;
            ServiceController service = GetService();
			if (service != null && service.Status == ServiceControllerStatus.Running)
			{
				state = ServiceState.Started;
			}
			else if (service != null && service.Status == ServiceControllerStatus.StopPending)
			{
				state = ServiceState.Stopping;
			}
            if (Process.GetProcessesByName(OemConfiguration.AgentName).Length > 0)
			{
				Logger.GetLogger().Debug("process agent find, service state = {0}", state);
				if (state != ServiceState.Stopping)
				{
					state = ServiceState.Started;
				}
			}
			return state;
		}

		/// <summary>
		/// Get AgentService
		/// </summary>
		/// <returns></returns>
        private static ServiceController GetService()
		{
            ServiceController controller = null;
			// Only Windows has a service control manager; elsewhere the agent is found by its
			// process alone (see IsServiceStarted).
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
			{
				return null;
			}
            foreach (ServiceController service in ServiceController.GetServices())
			{
                if (service.ServiceName == OemConfiguration.AgentServiceName)
				{
					controller = service;
					break;
				}
			}
			return controller;
		}

		/// <summary>
		/// Start AgentService
		/// </summary>
		/// <param name="o">Thread parameter</param>
		public static void RestartService(object o)
		{
			Logger.GetLogger().Debug("Trying to restart service");
            ServiceController service = GetService();
			if (service != null)
			{
				lock (service)
				{
					while (service.Status == ServiceControllerStatus.StopPending) { Thread.Sleep(250); service.Refresh(); }
					if (service.Status != ServiceControllerStatus.StartPending
						&& service.Status != ServiceControllerStatus.Running)
					{
						try
						{
							service.Start();
							service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
						}
						catch (Exception)
						{
							MessageBox.Show(Localization.Instance["Tray_Global_ErrorStartAgent"],
								Localization.Instance["Tray_Global_ErrorStartAgent"]);
							Logger.GetLogger().Info("Failed to restart service");
						}
					}
				}
			}
		}

		/// <summary>
		/// Stop Service on a thread
		/// </summary>
		/// <param name="o">Thread parameter</param>
		public static void StopService(object o)
		{
			Logger.GetLogger().Info("Trying to stop service");
            ServiceController service = GetService();
			if (service != null)
			{
				lock (service)
				{
					if (service.Status == ServiceControllerStatus.Running)
					{
						try
						{
							service.Stop();
							service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
						}
						catch (Exception e)
						{
							MessageBox.Show(Localization.Instance["Tray_Global_ErrorStartAgent"],
								Localization.Instance["Tray_Global_ErrorStartAgent"]);
							Logger.GetLogger().Warn("Failed to stop service");
							Logger.GetLogger().Warn(e);
						}
					}
				}
			}
		}

		/// <summary>
		/// Check user runing tray state
		/// </summary>
		/// <returns>True is it is administrators</returns>
		public static bool IsUserAdministrator()
		{
			bool isAdmin = false;
			try
			{
				WindowsIdentity user = WindowsIdentity.GetCurrent();
				if (user != null)
				{
					Logger.GetLogger().Debug("Get the current user, {0}", user.Name);
					WindowsPrincipal principal = new WindowsPrincipal(user);
					isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
				}
			}
			catch (Exception exception)
			{
				Logger.GetLogger().Warn("Error during check if user is administrator");
				Logger.GetLogger().Warn(exception);
			}
			return isAdmin;
		}

		/// <summary>
		/// Check write filter state
		/// </summary>
		/// <returns>True if the filter is activated ...</returns>
		public static bool IsWriteFilterEnabled()
		{
			bool activated = false;
			if (observer != null && observer.AgentInfo != null)
			{
				activated = observer.AgentInfo.WriteFilterState;
				Logger.GetLogger().Debug("WriteFilter is activated = {0}", activated);
			}
			else
			{
				Logger.GetLogger().Debug("This AgentInfo is null");
			}
			return activated;
		}

		/// <summary>
		/// Check write filter available
		/// </summary>
		/// <returns>Returns if write filter is available</returns>
		public static bool IsWriteFilterAvailable()
		{
			bool available = false;
			if (observer != null && observer.AgentInfo != null)
			{
				available = observer.AgentInfo.WriteFiltersAvailable;
				Logger.GetLogger().Debug("WriteFilters available = {0}", available);
			}
			else
			{
				Logger.GetLogger().Debug("This AgentInfo is null");
			}
			return available;
		}

		/// <summary>
		/// Check whether an agent is a local or remote
		/// </summary>
		/// <returns>True is it is local</returns>
		public static bool IsLocalServer()
		{
			bool isLocalServer = true;
			if (observer != null && observer.AgentInfo != null)
			{
				isLocalServer = observer.AgentInfo.IsLocalServer;
			}
			return isLocalServer;
		}

		/// <summary>
		/// Get the manager url Host
		/// </summary>
		/// <returns>The manager Host</returns>
		public static string GetManagerUrl()
		{
			string url = string.Empty;
			if (observer != null && observer.AgentConfiguration != null)
			{
				url = observer.AgentConfiguration.ManagerHandlerURL.Host;
			}
			return url;
		}

		/// <summary>
		/// Get the write filter type
		/// </summary>
		/// <returns>The write filter type</returns>
		public static string GetWriteFilterType()
		{
			string type = "#";
			if (observer != null && observer.AgentInfo != null)
			{
				type = observer.AgentInfo.WriteFilterType.ToString();
			}
			return type;
		}

		/// <summary>
		/// Check whether to display the tray or not
		/// </summary>
		/// <returns></returns>
		public static bool ShowTray()
		{
			try
			{
                string applicationName = OemConfiguration.ApplicationName;
				// Define the path of the key
				string[] subkeyPaths = 
                { 
                    String.Format("SOFTWARE\\WOW6432Node\\{0}", applicationName),
                    String.Format("SOFTWARE\\{0}", applicationName)
                };
				// Open the key
				foreach (string subkeyPath in subkeyPaths)
				{
					Logger.GetLogger().Debug("Show tray - Path of the key: " + subkeyPath);
					using (RegistryKey subkey = Registry.LocalMachine.OpenSubKey(subkeyPath))
					{
						if (subkey != null)
						{
							object value = subkey.GetValue("ShowTray");
							Logger.GetLogger().Debug(String.Format("Show tray - Value of the key: {0}", value));
							if (value is int)
							{
								int intValue = (int)value;
								return intValue == 1 ? true : false;
							}
							else
							{
                                Logger.GetLogger().Error(String.Format("Show tray - Value is not an int: {0}", value));
							}
						}
					}
				}
				Logger.GetLogger().Error("Key or value not found for ShowTray");
			}
			catch (Exception e)
			{
				Logger.GetLogger().Error(e);
			}
			return true;
		}

		/// <summary>
		/// Handler of SessionSwitch event of SystemEvents
		/// </summary>
		/// <param name="sender">Sender</param>
		/// <param name="e">EventArgs</param>
		private static void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
		{
			OnSwitchSession(e.Reason);
		}

		/// <summary>
		/// Handler of SessionEnded event of SystemEvents
		/// </summary>
		/// <param name="sender">Sender</param>
		/// <param name="e">EventArgs</param>
		private static void SystemEvents_SessionEnded(object sender, SessionEndedEventArgs e)
		{
			Logger.GetLogger().Info("Close session user");
			OnCloseSession(e.Reason);
			StopClientRemoting();
		}
	}
}
