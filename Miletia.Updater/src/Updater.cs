/*
 * Downloads an update package through the adapter layer, checks its file version against the
 * installed agent, and starts it as a new process. Updater acts as the executor and plugin context
 * that AdapterCommon is built with. It lazily loads the agent configuration and exposes the
 * adapter through AdapterTransfer, while its command, response, monitoring and pulse members throw
 * NotSupportedException. LaunchUpdate takes the UploadFileInfo that DownloadFile returns, and both
 * report failures through a by-reference exit code.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;

using Miletia.Adapter.Common;
using Miletia.Common;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.Common;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.Monitoring;
using Miletia.Common.Plugin;
using Miletia.Common.Update;
using Miletia.Engine.Pulse;

namespace Miletia.Updater
{
  public class Updater : IExecutor, IPluginContext
  {
    /// <summary>
    /// Created in DownloadFile with this instance as its context; stays null until the first
    /// download.
    /// </summary>
    private AdapterCommon adapterCommon;

    private Version _currentAgentVersion = null;

    /// <summary>
    /// Get version of  "Miletia Device Agent"
    /// </summary>
    private Version CurrentAgentVersion
    {
      get
      {
        // Computed once per instance. The assembly version is a fallback that is replaced by the
        // file version of the agent executable named by OemConfiguration.AgentName when that file
        // sits in the same directory as the assembly.
        if (_currentAgentVersion == null)
        {
          Assembly executingAssembly = Assembly.GetCallingAssembly();
          AssemblyName executingAssemblyName = executingAssembly.GetName();
          _currentAgentVersion = executingAssemblyName.Version;
          FileInfo updaterFileInfo = new FileInfo(executingAssembly.Location);
          if (updaterFileInfo.Exists)
          {
            DirectoryInfo updaterDirInfo = updaterFileInfo.Directory;
            if (updaterDirInfo != null && updaterDirInfo.Exists)
            {
              string wpDeviceExe = Path.Combine(updaterDirInfo.FullName, $"{OemConfiguration.AgentName}.exe");
              if (File.Exists(wpDeviceExe))
              {
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(wpDeviceExe);
                _currentAgentVersion = new Version(versionInfo.FileVersion);
              }
            }
          }
        }
        return _currentAgentVersion;
      }
    }

    /// <summary>
    /// Download file from url
    /// </summary>
    /// <param name="exitCode">set when the download or the version check fails</param>
    public UploadFileInfo DownloadFile(string file, ref UpdaterExitCode exitCode)
    {
      UploadFileInfo newVersionFile = null;

      // Configuration is loaded only on the first call per instance, and the download location is
      // pointed at the working directory.
      if (AgentConfiguration == null)
      {
        AgentConfiguration = Miletia.Common.Agent.AgentConfiguration.LoadConfiguration();
        AgentConfiguration.UpdateConfiguration(AgentConfigurationKey.UpdateAgentDownloadLocation,
          Directory.GetCurrentDirectory());
      }
      this.adapterCommon = new AdapterCommon(this);
      DownloadCommand download = new DownloadCommand();
      int resourceId = 0;
      // The last path segment serves as the resource id when it is numeric: "packages/1234" gives
      // 1234, while "packages/setup.exe" fails TryParse and leaves 0.
      string[] fileUri = file.Split('/');
      int.TryParse(fileUri[fileUri.Length - 1], out resourceId);
      download.Model = new DownloadModel
      {
        Path = file
        , TargetPath = Environment.CurrentDirectory
        , RessourceId = resourceId
        , UseP2P = false
      };
      // When a slash follows position 0, the text after it becomes the file name and the target
      // becomes that name inside the working directory; otherwise TargetPath stays the directory
      // itself.
      int lastSlashIndex = file.LastIndexOf('/');
      if (lastSlashIndex > 0 && lastSlashIndex < file.Length)
      {
        string fileNameWithExt = file.Substring(lastSlashIndex + 1);
        download.Model.Name = fileNameWithExt;
        download.Model.TargetPath = Path.Combine(Environment.CurrentDirectory, fileNameWithExt);
      }
      // The adapter's result is used only when it is an IModelTransfer whose target file exists;
      // any other outcome counts as a download failure.
      IModelTransfer downloadedFile = this.adapterCommon.Do(download) as IModelTransfer;
      if (downloadedFile != null && File.Exists(downloadedFile.TargetPath))
      {
        // Only targets ending in ".exe", matched case-sensitively, are version-checked; anything
        // else is rejected.
        if (downloadedFile.TargetPath.EndsWith(".exe"))
        {
          var newVersion = new Version(FileVersionInfo.GetVersionInfo(downloadedFile.TargetPath).FileVersion);
          Logger.GetLogger(this).Warn("Current Device Agent version : {0}", this.CurrentAgentVersion);
          Logger.GetLogger(this).Warn("Trying to update to version : {0}", newVersion);

          if (newVersion > this.CurrentAgentVersion)
          {
            newVersionFile = new UploadFileInfo { Name = downloadedFile.Name, Path = downloadedFile.TargetPath };
          }
          else if (newVersion == this.CurrentAgentVersion)
          {
            Logger.GetLogger(this).Warn("Update Device Agent to the same version is impossible");
            Logger.GetLogger(this).Warn("Update aborted");

            exitCode = UpdaterExitCode.SameVersion;
          }
          else
          {
            Logger.GetLogger(this).Warn("Device Agent downgrade unauthorized");
            Logger.GetLogger(this).Warn("Update aborted");

            exitCode = UpdaterExitCode.DowngradeVersionNotAllowed;
          }
        }
        else
        {
          Logger.GetLogger(this).Error("The upgrader provided is not compatible with this plateform");
          exitCode = UpdaterExitCode.ExeNotFound;
        }
      }
      else
      {
        Logger.GetLogger(this).Error("Error during download file {0}", file);
        exitCode = UpdaterExitCode.DownloadFailed;
      }

      return newVersionFile;
    }

    /// <summary>
    /// Launch update
    /// </summary>
    /// <param name="file">update file information</param>
    public static bool LaunchUpdate(UploadFileInfo file, ref UpdaterExitCode exitCode)
    {
      // If the file is missing, false is returned without touching exitCode, and the caller picks
      // the failure code.
      bool isLaunched = false;
      if (file != null)
      {
        Logger.GetLogger().Info(string.Format("Launch update '{0}', with parameters '{1}'", file.Path, file.Parameters));
        if (File.Exists(file.Path))
        {
          // A path without the .exe suffix is first renamed on disk, and the info object is
          // updated so the process starts the renamed file.
          if (!file.Path.EndsWith(".exe"))
          {
            Logger.GetLogger().Debug($"new file path because no extension : {file.Path}.exe");
            File.Move(file.Path, file.Path + ".exe");
            file.Path = file.Path + ".exe";
          }
          ProcessStartInfo startInfo = new ProcessStartInfo(file.Path, file.Parameters);
          Process process = new Process { StartInfo = startInfo };
          try
          {
            // Success is set whenever Start returns without an exception; an exception leaves
            // exitCode as it was and yields false.
            isLaunched = process.Start();
            exitCode = UpdaterExitCode.Success;
          }
          catch (Exception exc)
          {
            Logger.GetLogger().Error(exc);
            isLaunched = false;
          }
        }
      }
      else
      {
        Logger.GetLogger().Info("File is null, can't launch update");
      }

      return isLaunched;
    }

    public CommandResponse ExecuteCommand(ICommand<IModelCommand> command) { throw new NotSupportedException(); }
    public AgentInfo AgentInfo { get; private set; }
    public IAgentConfiguration AgentConfiguration { get; private set; }

    public void RefreshManagerCommunication()
    {
      throw new NotSupportedException();
    }


    public void SendCommandResponse(CommandResponse commandResponse)
    {
      throw new NotSupportedException();
    }

    public void SendCommandResponseMonitoring(CommandResponse commandResponse)
    {
      throw new NotSupportedException();
    }


    public IPulseEngine AgentPulseEngine
    {
      get { throw new NotSupportedException(); }
    }


    /// <summary>
    /// Returns the adapter created in DownloadFile, so it is null before the first download.
    /// </summary>
    public IAdapterTransfer AdapterTransfer
    {
      get { return this.adapterCommon; }
    }

    public bool CanReboot { get; set; }

    public void AddMonitorRuleResponseTask(MonitorRule monitorRule)
    {
      throw new NotSupportedException();
    }
  }
}
