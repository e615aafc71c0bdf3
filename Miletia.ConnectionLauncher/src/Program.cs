/*
 * Starts a launcher that waits for a notification tray process to be running, then passes a
 * connection name and type to an agent over .NET Remoting IPC. Main checks for the tray and starts
 * it when it is missing, repeating until it is found. After that, ConnectToIpcServer parses the
 * two arguments and resends them until the agent accepts.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Security.Principal;
using System.Threading;
using System.Reflection;
using Miletia.Common;
using Miletia.Common.ConnectionLauncher;
using Miletia.Common.Logging;
using Miletia.Common.Utils;

namespace Miletia.ConnectionLauncher
{
  internal class Program
  {
    private static void Main(string[] args)
    {
      // log4net.config beside the program
      Logger.ConfigureBeside(Assembly.GetEntryAssembly());
      try
      {
        Logger.GetLogger(typeof (Program)).Info("Start Connection Launcher");
        Logger.GetLogger(typeof (Program)).Debug("args.Lenght = {0}", args.Length);
        // Both arguments are needed, one carrying "/name=" and one carrying "/type=". Any other
        // count only logs a warning and exits.
        if (args.Length == 2)
        {
          Logger.GetLogger(typeof (Program)).Debug("args[0] = {0}", args[0]);
          Logger.GetLogger(typeof (Program)).Debug("args[1] = {0}", args[1]);
          bool tray = false;
          // TrayStarted returns false right after it starts the tray. The loop then checks again,
          // so a tray that never shows up is started over and over, with a 5-second pause each
          // time.
          while (!tray)
          {
            tray = TrayStarted();
          }
          Logger.GetLogger(typeof (Program)).Debug("Tray is started, launch the connection to ipc");
          ConnectToIpcServer(args[0], args[1]);
        }
        else
          Logger.GetLogger(typeof (Program)).Warn("Call ConnectionLauncher.exe with incorrect parameter number");
      }
      catch (Exception ex)
      {
        Logger.GetLogger((string) null).Error(ex);
      }
    }

    private static void LaunchTray()
    {
      string directory = Utils.SetCurrentDirectoryFromAssembly();
      string trayFileName = string.Format("{0}.exe", OemConfiguration.NotificationTrayName);
      string fileName = Path.Combine(directory, trayFileName);
      Logger.GetLogger(typeof (Program)).Info("Launch tray: {0}", fileName);
      Process.Start(fileName);
      // The pause gives the new process time to appear before the next process-name check.
      Thread.Sleep(5000);
    }

    private static bool TrayStarted()
    {
      bool result = false;
      // The lookup uses the same configured name as the executable, without ".exe", so it only
      // matches if the tray's process name is that name.
      if (Process.GetProcessesByName(OemConfiguration.NotificationTrayName).Length != 0)
      {
        result = true;
      }
      else
      {
        Logger.GetLogger(typeof (Program)).Warn("Tray is not started, launch it");
        LaunchTray();
      }
      return result;
    }

    private static void ConnectToIpcServer(string connectionName, string connectionType)
    {
      Logger.GetLogger(typeof (Program)).Debug("ConnectToIpcServer");
      IpcChannel ipcChannel = null;
      try
      {
        BinaryServerFormatterSinkProvider formatterSinkProvider = new BinaryServerFormatterSinkProvider();
        formatterSinkProvider.TypeFilterLevel = TypeFilterLevel.Low;
        BinaryClientFormatterSinkProvider clientSinkProvider = new BinaryClientFormatterSinkProvider();
        string userName = WindowsIdentity.GetCurrent().Name;
        // The GUID suffix gives each run its own port name. Access to the port is limited to the
        // current user's account name.
        ipcChannel = new IpcChannel(new Hashtable()
        {
          {
            "authorizedGroup",
            userName
          },
          {
            "name",
            "Miletia.ConnectionLauncher.IpcServer"
          },
          {
            "portName",
            "Miletia.ConnectionLauncher.IpcServer" + Guid.NewGuid().ToString()
          }
        }, clientSinkProvider, formatterSinkProvider);
        Logger.GetLogger(typeof (Program)).Debug("Register channel {0}", ipcChannel.ChannelName);
        ChannelServices.RegisterChannel(ipcChannel, false);
        // This creates a proxy only. Nothing connects until SendInfo is called, so a missing
        // server shows up there as a RemotingException.
        IRemoteObject remoteObject = (IRemoteObject) Activator.GetObject(typeof (IRemoteObject), "ipc://Miletia.ConnectionLauncher.IpcServer/Miletia.ConnectionLauncher.RemotingObject");
        bool sent = false;
        InfoConnectionLauncher launcher = new InfoConnectionLauncher();
        // The text after the marker is used, so "/name=Office" gives "Office". If the marker is
        // missing, indexing [1] throws, and the outer catch logs it.
        launcher.ConnectionName = connectionName.Split(new string[1]
        {
          "/name="
        }, StringSplitOptions.None)[1];
        // "/type=2" is parsed to 2 and cast to ConnectionType. Non-numeric text throws
        // FormatException, which the outer catch also logs.
        launcher.ConnectionType = (ConnectionType) int.Parse(connectionType.Split(new string[1]
        {
          "/type="
        }, StringSplitOptions.None)[1]);
        // This retries every 10 seconds, whether the server is unreachable or SendInfo returns
        // false.
        while (!sent)
        {
          try
          {
            Logger.GetLogger(typeof (Program)).Info("Send launch connection to the agent via ipc");
            sent = remoteObject.SendInfo(launcher);
          }
          catch (RemotingException ex)
          {
            Logger.GetLogger(typeof (Program)).Warn("The server IPC is not started on the agent");
            Logger.GetLogger(typeof (Program)).Warn(ex);
          }
          if (!sent)
            Thread.Sleep(10000);
        }
      }
      catch (Exception ex)
      {
        Logger.GetLogger(typeof (Program)).Error(ex);
      }
      finally
      {
        // The channel is unregistered on both success and error, so its port is released.
        if (ipcChannel != null)
          ChannelServices.UnregisterChannel(ipcChannel);
      }
    }
  }
}
