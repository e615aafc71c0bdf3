/*
 * Entry point of the updater: it sets up logging, rejects an empty command line, and parses the
 * rest into Options, then either runs ProcessUpdater or prints help. ProcessUpdater has an Updater
 * download the package, appends installer switches chosen by the options, and launches it. The
 * UpdaterExitCode that results becomes the process exit code.
 */
using System;
using System.Reflection;

using CommandLine;
using CommandLine.Text;

using Miletia.Common;
using Miletia.Common.Update;
using Miletia.Common.Logging;

namespace Miletia.Updater
{

  public static class Program
  {
    private static readonly ILogger _logger = null;

    static Program()
    {
      _logger = Logger.GetLogger(typeof(Program));
    }

    public static int Main(string[] args)
    {
      // log4net.config beside the program
      Logger.ConfigureBeside(Assembly.GetEntryAssembly());
      _logger.Info("Start Updater");
      // An empty command line exits with 1 and never reaches the parser, so no help text is
      // printed.
      if (args.Length == 0)
      {
        _logger.Error("Updater have not arguments");
        return 1;
      }
      ParserResult<Options> parserResult = Parser.Default.ParseArguments<Options>(args);
      // Both branches yield an UpdaterExitCode, which is cast to the integer process exit code.
      return (int)parserResult
        .MapResult(
          ProcessUpdater,
          errors => DisplayHelp(parserResult));
    }

    private static UpdaterExitCode ProcessUpdater(Options options)
    {
      UploadFileInfo fileInfo = null;
      // Both Updater calls take exitCode by reference and overwrite it on success or on a specific
      // failure; Unknown means nothing set it.
      UpdaterExitCode exitCode = UpdaterExitCode.Unknown;
      try
      {
        _logger.Info("Begin installer download");
        Updater updater = new Updater();
        fileInfo = updater.DownloadFile(options.File, ref exitCode);
        if (fileInfo != null)
        {
          // Switches are appended in this fixed order; for example, Reboot and Silent alone give "
          // /WPREBOOT /S /WPOLDOEM " followed by the product name.
          if (options.Delete)
          {
            fileInfo.Parameters += " /WPDELETE";
          }
          if (options.Logoff)
          {
            fileInfo.Parameters += " /WPLOGOFF";
          }
          if (options.Reboot)
          {
            fileInfo.Parameters += " /WPREBOOT";
          }
          if (options.Silent)
          {
            fileInfo.Parameters += " /S";
          }
          if (options.WriteFilterForceInstall)
          {
            fileInfo.Parameters += " /WPFILTER";
          }
          fileInfo.Parameters += " /WPOLDOEM " + OemConfiguration.ProductName;
          Logger.GetLogger().Debug($"Start update with parameters: {fileInfo.Parameters}");
          if (!Updater.LaunchUpdate(fileInfo, ref exitCode))
          {
            Logger.GetLogger().Info("Updater not launched");
            exitCode = UpdaterExitCode.LaunchFailed;
          }
        }
      }
      catch (Exception exc)
      {
        _logger.Error(exc);
      }
      // Reached when an exception stopped the steps before any code was set, so the process never
      // exits with Unknown.
      if (exitCode == UpdaterExitCode.Unknown)
      {
        exitCode = UpdaterExitCode.Failed;
      }
      return exitCode;
    }

    private static UpdaterExitCode DisplayHelp<T>(ParserResult<T> result)
    {
      // 80 is the display width AutoBuild wraps to, and the handler adds the parse errors to the
      // generated text.
      var helpText = HelpText.AutoBuild(result, current => HelpText.DefaultParsingErrorsHandler(result, current), 80);
      Console.WriteLine(helpText);
      return UpdaterExitCode.ArgumentError;
    }
  }
}
