/*
 * Holds the updater's command-line settings, which the CommandLine parser fills from the Option
 * attributes; only the file path is required, and each boolean flag stays false unless its switch
 * is given.
 */
using CommandLine;

namespace Miletia.Updater
{
  public sealed class Options
  {
    [Option('f', "file", Required = true, HelpText = "File path (http) to download and execute.")]
    public string File { get; set; }

    [Option('s', "silent", HelpText = "Launch update in silent mode.")]
    public bool Silent { get; set; }

    [Option('l', "logoff", HelpText = "Logoff user after update.")]
    public bool Logoff { get; set; }

    [Option('r', "reboot", HelpText = "Reboot machine after update.")]
    public bool Reboot { get; set; }

    [Option('d', "delete", HelpText = "Delete installer file after update.")]
    public bool Delete { get; set; }

    /// <summary>
    /// The long switch name is writeFilter, not the property name.
    /// </summary>
    [Option('w', "writeFilter", HelpText = "Force agent update even if UWF is enable")]
    public bool WriteFilterForceInstall { get; set; }
  }
}
