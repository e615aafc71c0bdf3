/*
 * Runs Windows-specific agent commands and reports whether the machine needs a reboot. Do picks a
 * handler by the GUID of the command's runtime type: uptime, sleep, update check, or an error for
 * retired commands. A null command or an unknown GUID returns null. Once StartListeners is called,
 * each MqttConnected event restarts a timer that runs the reboot check at once and then every five
 * minutes. The check publishes through AgentService, which must also be an IAgentService, only
 * when the status differs from the last one stored.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.Common;
using Miletia.Common.Commands.PatchManagement;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.PatchManagement;
using Miletia.Common.Utils;
using Miletia.Common.Windows;
using Miletia.PatchManagement;
using WUApiLib;

namespace Miletia.Adapter.Windows.Common
{
  [CompatiblePlatforms(PlatformID.Win32NT, PlatformID.Win32S, PlatformID.Win32Windows)]
  [Guid("871C5F38-EEEE-45BE-A165-74B1E3606F74")]
  public partial class WindowsAdapter : IAdapter, IAdapter<ICommand<IModelCommand>>, IAdapterListener
  {
    private readonly ILogger _logger;
    /// <summary>
    /// Last reboot status published. It stays null until the first successful check, so that first
    /// result is always published.
    /// </summary>
    private bool? _rebootRequired;
    private readonly Timer _checkRebootRequiredTimer;

    public WindowsAdapter(IExecutor agentService)
    {
      _logger = Logger.GetLogger(this);
      AgentService = agentService;
      _rebootRequired = null;
      // No due time is given, so the timer does not fire until Change is called.
      _checkRebootRequiredTimer = new Timer(state => CheckRebootRequired());
    }

    /// <summary>
    /// Execute given command
    /// </summary>
    /// <param name="command"></param>
    /// <returns></returns>
    public IModel Do(ICommand<IModelCommand> command)
    {
      IModel result = null;

      if (command != null)
      {
        // Commands are dispatched by the GUID of their runtime type, compared in upper case to
        // match the GUIDs below.
        string guid =
          command.GetType().GUID.ToString()
            .ToUpper();

        // Any GUID not listed leaves result null, which is what the caller gets back.
        switch (guid)
        {
          case UptimeCommand.GUID:
            result = GetUptime();
            break;
          case SleepCommand.GUID:
            result = Sleep(command as SleepCommand);
            break;
          case UpdateAchieverCommand.GUID:
          // This literal GUID gets the same retired-command error as UpdateAchieverCommand.
          case "223E8B3B-2F93-41A6-98A6-D65445F9565B":
            result = new ModelError
                     {
                       MessageNumber = 268435455,
                       Message = "This command is no more used !"
                     };
            break;
          case CheckWindowsUpdatesCommand.GUID:
            // If the model is not a CheckWindowsUpdatesModel, the as cast passes null on to
            // CheckUpdates.
            result = PatchManagementSupervisor.CheckUpdates(
              command.Model as CheckWindowsUpdatesModel);
            break;
        }
      }
      return result;
    }

    /// <summary>
    /// The IAgentService object
    /// </summary>
    public IExecutor AgentService { get; set; }

    /// <summary>
    /// WindowsAdapter is always available
    /// </summary>
    /// <returns></returns>
    public bool IsAvailable()
    {
      return true;
    }

    /// <summary>
    /// Return current system uptime
    /// </summary>
    /// <returns></returns>
    private IModel GetUptime()
    {
      TimeSpan? time = UtilsWMI.GetUptime();

      // A null uptime from WMI becomes a ModelError instead of a model.
      return time.HasValue
               ? new UptimeModel {Uptime = time.Value}
               : new ModelError
                 {
                   MessageNumber = 1060913,
                   Message = "Unable to get uptime"
                 };
    }

    /// <summary>
    /// Start any listeners needed for this adapter
    /// </summary>
    public void StartListeners()
    {
      ((IAgentService)AgentService).MqttConnected += () =>
      {
        _logger.Info("Start timer for checking each 5 minutes if a reboot is required");
        // Every connection event, including a reconnect, restarts the schedule.
        RunCheckRebootRequiredAndResetTimer();

      };
    }

    private void RunCheckRebootRequiredAndResetTimer()
    {
      // A zero due time runs the check right away on a timer thread, and calling Change again
      // resets the five-minute period.
      _checkRebootRequiredTimer.Change(TimeSpan.Zero, TimeSpan.FromMinutes(5));

    }
    
    private void CheckRebootRequired()
    {
      Utils.SetThreadName("CheckRebootRequired");
      bool rebootRequired;
      try
      {
        // On any failure the method returns without changing the stored status, so the next tick
        // tries again.
        SystemInformation systemInfo = (SystemInformation)Activator.CreateInstance(
          Marshal.GetTypeFromCLSID(new Guid("C01B9BA0-BEA7-41BA-B604-D0A36F469133")));
        rebootRequired = systemInfo.RebootRequired;
      }
      catch (Exception e)
      {
        _logger.Warn("Unable to check if a reboot is required: " + e.Message);
        _logger.Debug(e.StackTrace);
        return;
      }

      // For example, a stored true and a new true stop here, while a stored null or a stored false
      // against a new true go on to publish.
      if (_rebootRequired.HasValue && _rebootRequired == rebootRequired)
      {
        // No update needed
        return;
      }
      
      Logger.GetLogger(typeof(Utils)).Info(
        $"Reboot required status has been updated : {_rebootRequired} => {rebootRequired}");
      _rebootRequired = rebootRequired;
      ((IAgentService)AgentService).PublishRebootRequiredStatus(rebootRequired);
    }
  }
}
