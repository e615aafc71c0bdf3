/*
 * Checks whether any of three Windows write filters (EWF, FBWF or UWF) is active in the current
 * session and reduces the result to one integer code. HasWriteFiltersEnabled runs the three checks
 * in turn. The EWF check reads the volume config through ewfapi.dll, the FBWF check calls
 * fbwflib.dll, and the UWF check reads the UWF_Filter WMI class through GetWmiObject. Each check
 * logs its result and any exception to the log file, which only HasWriteFiltersEnabled sets, so
 * other callers log nothing until that method has run once with a path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
namespace WfCheckerLib
{
  public class WfCheckerLib
  {
    [DllImport("fbwflib.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ulong FbwfIsFilterEnabled(out bool currentSession, out bool nextSession);

    [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr EwfMgrOpenProtected(string lpVolume);

    [DllImport("ewfapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr EwfMgrGetProtectedVolumeConfig(IntPtr hDevice);

    private FileInfo _logFile;

    /// <summary>
    /// Device path of the C: volume, opened for the EWF query and also shown in the EWF log line.
    /// </summary>
    private const string volumeProtected = @"\\.\c:";

    public WfCheckerLib()
    {
    }

    /// <summary>
    /// Returns 0 when no filter is active, -1 when at least one is, and -2 when an exception
    /// reaches this method.
    /// </summary>
    public int HasWriteFiltersEnabled(string logFile)
    {
      // A null or empty path keeps any log file set by an earlier call.
      if (!string.IsNullOrEmpty(logFile))
        _logFile = new FileInfo(logFile);
      var detected = 0;
      try
      {
        // All three checks run before the test, so each one writes its own log line even when an
        // earlier filter is already enabled.
        bool ewfOnCurrentSession = IsEwfEnabledOnCurrentSession(volumeProtected);
        bool fbwfOnCurrentSession = IsFbwfEnabledOnCurrentSession();
        bool uwfOnCurrentSession = IsUwfEnabledOnCurrentSession();
        if (ewfOnCurrentSession || fbwfOnCurrentSession || uwfOnCurrentSession)
          detected = -1;
      }
      catch (Exception ex)
      {
        LogException(ex);
        detected = -2;
      }
      return detected;
    }

    private void LogException(Exception exception)
    {
      if (_logFile != null && exception != null)
      {
        Log(exception.Message);
      }
    }

    /// <summary>
    /// Opens, appends one line and closes on every call. FileMode.Append creates the file if it is
    /// missing, and write failures are swallowed so logging never throws.
    /// </summary>
    private void Log(string text)
    {
      if (_logFile != null && !string.IsNullOrEmpty(text))
      {
        try
        {
          using (FileStream fs = _logFile.Open(FileMode.Append, FileAccess.Write))
          {
            using (var sw = new StreamWriter(fs))
            {
              sw.WriteLine(text);
            }
          }
        }
        catch (Exception)
        {
        }
      }
    }

    public bool IsUwfEnabledOnCurrentSession()
    {
      bool result = false;
      try
      {
        List<Dictionary<string, string>> dictionaries = GetWmiObject("UWF_Filter");
        if (dictionaries != null && dictionaries.Count > 0)
        {
          foreach (var dictionary in dictionaries)
          {
            if (dictionary.ContainsKey("CurrentEnabled"))
            {
              // When several UWF_Filter instances exist, the last one with CurrentEnabled decides.
              // Text other than "True" or "False" makes Parse throw, which is logged and keeps the
              // earlier value.
              result = Boolean.Parse(dictionary["CurrentEnabled"]);
            }
          }
        }
      }
      catch (Exception exception)
      {
        LogException(exception);
      }
      Log("UWF Enabled : " + result);
      return result;
    }

    private bool IsFbwfEnabledOnCurrentSession()
    {
      bool result = false;
      try
      {
        bool nextSession;
        // The current-session flag is written straight into result, and the next-session flag is
        // ignored.
        FbwfIsFilterEnabled(out result, out nextSession);
      }
      catch (Exception exception)
      {
        LogException(exception);
      }
      Log("FBWF Enabled : " + result);
      return result;
    }

    /// <summary>
    /// s is used only in the log message.
    /// </summary>
    private bool IsEwfEnabledOnCurrentSession(string s)
    {
      bool result = false;
      try
      {
        EwfVolumeConfig volumeConfig = GetEwfVolumeConfig();
        if (volumeConfig.State == EwfState.EWF_ENABLED)
        {
          result = true;
        }
      }
      catch (Exception exception)
      {
        LogException(exception);
      }
      Log("EWF Enabled on " + s + " : " + result);
      return result;
    }

    private EwfVolumeConfig GetEwfVolumeConfig()
    {
      // Opens the protected C: volume and casts the returned pointer to the managed struct.
      IntPtr pointer = EwfMgrGetProtectedVolumeConfig(EwfMgrOpenProtected(volumeProtected));
      return (EwfVolumeConfig)Marshal.PtrToStructure(pointer, typeof(EwfVolumeConfig));
    }

    /// <summary>
    /// No values are given, so EWF_ENABLED is 0 and EWF_DISABLED is 1. The native values read
    /// through PtrToStructure are compared against these.
    /// </summary>
    private enum EwfState
    {
      EWF_ENABLED,
      EWF_DISABLED
    }

    private enum EwfCmd
    {
      EWF_NO_CMD,
      EWF_ENABLE,
      EWF_DISABLE,
      EWF_SET_LEVEL,
      EWF_COMMIT,
      EWF_COMMIT_DISABLE
    }

    [Serializable]
    private enum EwfType
    {
      EWF_DISK,
      EWF_RAM,
      EWF_RAM_REG
    }

    /// <summary>
    /// Structs use sequential layout by default, so this field order must match the native layout
    /// that PtrToStructure reads.
    /// </summary>
    private struct EwfVolumeConfig
    {
      public EwfType Type;
      public EwfState State;
      public EwfCmd BootCommand;
    }

    /// <summary>
    /// Returns one dictionary per WMI instance, mapping property name to its value as a string. A
    /// null property value becomes an empty string through Convert.ToString.
    /// </summary>
    public static List<Dictionary<string, string>> GetWmiObject(string wmiClassName)
    {
      List<Dictionary<string, string>> result = new List<Dictionary<string, string>>();
      // The namespace where the UWF classes live.
      var scope = new ManagementScope(@"\root\standardcimv2\embedded");
      var query = new ObjectQuery(string.Format("select * from {0}", wmiClassName));
      var searcher = new ManagementObjectSearcher(scope, query);
      ManagementObjectCollection objects = searcher.Get();

      try
      {
        foreach (ManagementObject queryObj in objects)
        {
          var resultDictionary = new Dictionary<string, string>();

          foreach (PropertyData propertyData in queryObj.Properties)
          {
            if (propertyData != null)
            {
              resultDictionary.Add(propertyData.Name, Convert.ToString(queryObj[propertyData.Name]));
            }
          }
          result.Add(resultDictionary);
        }
      }
      catch (ManagementException)
      {
        // A ManagementException during enumeration makes the method return null rather than a
        // partial list.
        result = null;
      }
      return result;
    }
  }
}
