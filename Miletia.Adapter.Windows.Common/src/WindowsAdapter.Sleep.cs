using System;
using System.Threading;
using Miletia.Common.Commands.Common;
using Miletia.Common.Models;

namespace Miletia.Adapter.Windows.Common
{
  public partial class WindowsAdapter
  {
    /// <summary>
    /// Waits for the duration (in seconds) the command gives, so that the next commands of the
    /// queue run after it; the model is sent back as acknowledgement.
    /// </summary>
    private IModel Sleep(SleepCommand command)
    {
      var duration = Math.Max(0, command.Model.Duration);
      _logger.Info($"Sleep during {duration} second(s)");
      Thread.Sleep(TimeSpan.FromSeconds(duration));
      return command.Model;
    }
  }
}
