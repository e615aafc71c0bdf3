/*
 * Launches remote desktop, VMware View and plain executable sessions from connection files, one
 * background thread per session, and relaunches them while their configuration asks for it.
 * StartConnection stores the caller's executor in a static field and starts a thread on
 * LaunchConnection, which picks a Create* method by connection type. Each Create* method parses
 * the file, starts the process, blocks until it exits, and then either relaunches it or hands over
 * to LaunchFailOverProcess, which asks the shared executor to start another connection.
 * StopConnections aborts every thread recorded so far.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Miletia.Common.Agent;
using Miletia.Common.Commands.ApplicationConfiguration;
using Miletia.Common.ConnectionLauncher;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.ApplicationConfiguration;

namespace Miletia.Adapter.Windows.ApplicationConfiguration
{
    public class ConnectionManager
    {
        /// <summary>
        /// Created on the first read of Instance and reused after that.
        /// </summary>
        private static ConnectionManager instance;
        /// <summary>
        /// Static, and overwritten by every StartConnection call, so LaunchFailOverProcess on any
        /// thread uses the executor passed most recently; it is null until the first call.
        /// </summary>
        private static IExecutor agentService;
        /// <summary>
        /// Every thread started by StartConnection, including ones that have already ended;
        /// StopConnections walks this list.
        /// </summary>
        private IList<Thread> ConnectionsThread;

        #region Constructor
        private ConnectionManager()
        {
            ConnectionsThread = new List<Thread>();
        }
        #endregion

        #region Singleton
        public static ConnectionManager Instance
        {
            get
            {
                if (instance == null)
                    instance = new ConnectionManager();

                return instance;
            }
        }
        #endregion

        #region Public
        /// <summary>
        /// Returns null as soon as the thread has started, so a null result says nothing about
        /// whether the process later launches. A ModelError comes back only when building or
        /// starting the thread throws; later failures happen on the new thread and are only logged
        /// there.
        /// </summary>
        public IModel StartConnection(FileInfo fileInfo, ConnectionType connectionType, IExecutor agent)
        {
            Logger.GetLogger(this).Info("Start new connection {0}", fileInfo.Name);
            IModel toReturn = null;
            agentService = agent;

            try
            {
                ConnectionParameter connectionParameter = new ConnectionParameter()
                {
                    ConnectionType = connectionType,
                    FileInfo = fileInfo
                };

                Thread thdReadFile = new Thread(LaunchConnection);
                thdReadFile.Name = string.Format("Thread Connection: {0} - {1}", connectionParameter.FileInfo.Name, Guid.NewGuid().ToString());
                Logger.GetLogger(this).Debug("Start the new thread");
                thdReadFile.Start(connectionParameter);
                // Added only after Start succeeds, so a thread that failed to start leaves no
                // entry to abort.
                ConnectionsThread.Add(thdReadFile);
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex);
                toReturn = new ModelError
                {
                    MessageNumber = 3153921,
                    Message = "Error during StartConnection"
                };
            }

            return toReturn;
        }
        
        /// <summary>
        /// Returns true only when every recorded thread was aborted without an exception. The first
        /// exception ends the loop, so any later threads keep running and false is returned.
        /// Nothing here kills the launched processes or empties the list.
        /// </summary>
        public bool StopConnections()
        {
            bool success = false;

            try
            {
                foreach(Thread thread in ConnectionsThread)
                {
                    Logger.GetLogger(this).Debug("Abort thread : {0}", thread.Name);
                    thread.Abort();
                    Logger.GetLogger(this).Debug("Thread aborted");
                }

                success = true;
            }
            catch(Exception ex)
            {
                Logger.GetLogger(this).Error("Can't kill all Connections Thread");
                Logger.GetLogger(this).Error(ex);
            }

            return success;
        }

        #endregion

        #region Private

        /// <summary>
        /// Runs one connection through all of its relaunches and returns when the Create* method
        /// gives up or hands over to a failover. A ConnectionType with no case here ends the thread
        /// without launching anything.
        /// </summary>
        private void LaunchConnection(object parameter)
        {
            Logger.GetLogger(this).Info("Launch new connection");
            ConnectionParameter connection = (ConnectionParameter)parameter;

            switch(connection.ConnectionType)
            {
                case ConnectionType.RDP:
                    this.CreateConnectionRDP(connection.FileInfo);
                    break;
                case ConnectionType.VMWARE:
                    this.CreateConnectionVMWARE(connection.FileInfo);
                    break;
                case ConnectionType.Executable:
                    this.CreateConnectionExecutable(connection.FileInfo);
                    break;
            }

            Logger.GetLogger(this).Debug("Thread exit");
        }    
        
        /// <summary>
        /// Starts the program named by PathExe. With AutoReconnect set, it loops back to Relaunch
        /// after each exit and counts the relaunches in cptFail, which is passed on to
        /// LaunchFailOverProcess. Any exception ends the loop without a retry.
        /// </summary>
        private void CreateConnectionExecutable(FileInfo fileInfo, int cptFail = 0)
        {
        Relaunch:
            Logger.GetLogger(this).Info("Create new connection Executable {0}", fileInfo.Name);
            try
            {
                DateTime startProcessTime;
                // Read inside the loop, so every relaunch sees the file as it is now; a file that
                // can no longer be read or parsed ends the loop through the catch.
                ConfigurationConnectionModel connectionOptionFromFileConfig = GetConnectionOptionFromFileConfig(fileInfo);
                Process cmd = new Process();
                ProcessStartInfo processStartInfo = new ProcessStartInfo();
                processStartInfo.FileName = connectionOptionFromFileConfig.PathExe;

                if (!String.IsNullOrEmpty(connectionOptionFromFileConfig.WorkingDirectory))
                    processStartInfo.WorkingDirectory = connectionOptionFromFileConfig.WorkingDirectory;

                // A null Arguments formats as an empty string rather than throwing.
                processStartInfo.Arguments = string.Format("{0}", connectionOptionFromFileConfig.Arguments);
                cmd.StartInfo = processStartInfo;
                cmd.EnableRaisingEvents = true;
                Logger.GetLogger(this).Debug("Start the new process");
                startProcessTime = DateTime.Now;
                cmd.Start();
                // Blocks this connection's thread for the whole life of the process; once
                // WaitForExit returns, HasExited is true, so the check below passes.
                cmd.WaitForExit();

                if (cmd.HasExited)
                {
                    Logger.GetLogger(this).Debug("Process {0} is terminated", string.Format("{0} {1}", processStartInfo.FileName, processStartInfo.Arguments));
                    if (connectionOptionFromFileConfig.AutoReconnect)
                    {
                        // A relaunch happens only when no failover was started. Each relaunch goes
                        // back to the start of this method with cptFail one higher.
                        if (!this.LaunchFailOverProcess(connectionOptionFromFileConfig, cptFail, cmd, startProcessTime))
                        {
                            cptFail++;
                            Logger.GetLogger(this).Debug("Re launch the connection");
                            goto Relaunch;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex);
            }
        }

        /// <summary>
        /// Same loop as CreateConnectionExecutable, but the program is the fixed mstsc.exe path and
        /// the connection file itself is passed to it as the session file.
        /// </summary>
        private void CreateConnectionRDP(FileInfo fileInfo, int cptFail = 0)
        {
        Relaunch:
            Logger.GetLogger(this).Info("Create new connection RDP {0}", fileInfo.Name);
            try
            {
                DateTime startProcessTime;
                ConfigurationConnectionModel connectionOptionFromFileConfig = GetConnectionOptionFromFileConfig(fileInfo);
                Process processLauncher = new Process();
                ProcessStartInfo processStartInfo = new ProcessStartInfo();
                processStartInfo.FileName = @"c:\windows\system32\mstsc.exe";

                if (!String.IsNullOrEmpty(connectionOptionFromFileConfig.WorkingDirectory))
                    processStartInfo.WorkingDirectory = connectionOptionFromFileConfig.WorkingDirectory;

                // The path is quoted so spaces survive, and the extra arguments follow: with
                // Arguments /f this gives "C:\Conn\Office.rdp" /f.
                processStartInfo.Arguments = string.Format("\"{0}\" {1}", fileInfo.FullName, connectionOptionFromFileConfig.Arguments);
                processLauncher.StartInfo = processStartInfo;
                processLauncher.EnableRaisingEvents = true;
                Logger.GetLogger(this).Debug("Start the new process");
                startProcessTime = DateTime.Now;
                processLauncher.Start();
                processLauncher.WaitForExit();

                if (processLauncher.HasExited)
                {
                    Logger.GetLogger(this).Debug("Process {0} is terminated", string.Format("{0} {1}", processStartInfo.FileName, processStartInfo.Arguments));
                    if (connectionOptionFromFileConfig.AutoReconnect)
                    {
                        if(!this.LaunchFailOverProcess(connectionOptionFromFileConfig, cptFail, processLauncher, startProcessTime))
                        {
                            cptFail++;
                            Logger.GetLogger(this).Debug("Re launch the connection");
                            goto Relaunch;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex);
            }
        }
        
        /// <summary>
        /// Same loop again, launching the VMware View client at a fixed path with a command line
        /// built from the parsed HostName, Port, Login, Password and Domain.
        /// </summary>
        private void CreateConnectionVMWARE(FileInfo fileInfo, int cptFail = 0)
        {
        Relaunch:
            Logger.GetLogger(this).Info("Create new connection VMWARE {0}", fileInfo.Name);
            try
            {
                DateTime startProcessTime;
                ConfigurationConnectionModel connectionOptionFromFileConfig = GetConnectionOptionFromFileConfig(fileInfo);
                Process processLauncher = new Process();
                ProcessStartInfo processStartInfo = new ProcessStartInfo();
                processStartInfo.FileName = @"c:\Program Files\VMWare\VMWare View\Client\bin\wswc.exe";

                if (!String.IsNullOrEmpty(connectionOptionFromFileConfig.WorkingDirectory))
                    processStartInfo.WorkingDirectory = connectionOptionFromFileConfig.WorkingDirectory;

                // The colon is added only when a port is set: HostName srv with Port 443 gives
                // -serverURL "srv:443", and with no Port it gives "srv".
                string port = string.IsNullOrEmpty(connectionOptionFromFileConfig.Port) ? string.Empty : ":" + connectionOptionFromFileConfig.Port;
                // {4} is the port suffix and {5} the free Arguments, which go last; the decrypted
                // password is part of this command line.
                processStartInfo.Arguments = string.Format("-serverURL \"{0}{4}\" -userName \"{1}\" -password \"{2}\" -domainName \"{3}\" {5}", connectionOptionFromFileConfig.HostName, connectionOptionFromFileConfig.Login, connectionOptionFromFileConfig.Password, connectionOptionFromFileConfig.Domain, port, connectionOptionFromFileConfig.Arguments);
                processLauncher.StartInfo = processStartInfo;
                processLauncher.EnableRaisingEvents = true;
                Logger.GetLogger(this).Debug("Start the new process");
                startProcessTime = DateTime.Now;
                processLauncher.Start();
                processLauncher.WaitForExit();

                if (processLauncher.HasExited)
                {
                    // Only the program path is logged here, so the arguments that carry the
                    // password stay out of the log.
                    Logger.GetLogger(this).Debug("Process {0} is terminated", processStartInfo.FileName);
                    if (connectionOptionFromFileConfig.AutoReconnect)
                    {
                        if (!this.LaunchFailOverProcess(connectionOptionFromFileConfig, cptFail, processLauncher, startProcessTime))
                        {
                            cptFail++;
                            Logger.GetLogger(this).Debug("Re launch the connection");
                            goto Relaunch;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Error(ex);
            }
        }

        /// <summary>
        /// Returns true only when a failover connection was requested, which tells the caller to
        /// stop relaunching. This needs a Failover name, cptFail above 2, an exited process and a
        /// run shorter than five minutes. Starting from cptFail 0, the first three quick exits
        /// return false and relaunch, and the fourth, at cptFail 3, starts the failover. With no
        /// Failover entry, this returns false every time and the caller relaunches without limit.
        /// </summary>
        private bool LaunchFailOverProcess(ConfigurationConnectionModel connectionOptionFromFileConfig, int cptFail, Process process, DateTime startTime)
        {
            bool success = false;

            try
            {
                if (!String.IsNullOrEmpty(connectionOptionFromFileConfig.Failover) && cptFail > 2 && process.HasExited)
                {
                    TimeSpan processDurationTime = DateTime.Now.Subtract(startTime);

                    if (processDurationTime.TotalMinutes < 5)
                    {
                        // The failover name is a file name in the agent's connection folder, and
                        // it goes through the same parser, so it needs a readable file with the
                        // same Key:= lines.
                        FileInfo fileInfo = new FileInfo(Path.Combine(agentService.AgentConfiguration.MiletiaConnectionFolder, connectionOptionFromFileConfig.Failover));
                        ConfigurationConnectionModel connectionOption = GetConnectionOptionFromFileConfig(fileInfo);

                        agentService.ExecuteCommand(new StartConnectionCommand
                        {
                            Model = new InfoConnectionLauncher()
                            {
                                ConnectionName = connectionOption.ConnectionName,
                                ConnectionType = connectionOption.ConnectionType
                            }
                        });

                        success = true;
                    }
                    else
                        cptFail = 0;
                }
            }
            catch (Exception ex)
            {
                // A failure here, such as a missing failover file or no executor yet, returns
                // false, so the caller relaunches the original connection instead.
                Logger.GetLogger(this).Error(ex);
            }

            return success;
        }

        /// <summary>
        /// Parses lines of the form Key:=value. Lines that match no key are skipped, and a repeated
        /// key keeps its last value. HostName, Port, Login, Domain, Failover, WorkingDirectory and
        /// Arguments become empty strings when blank. A blank Type, PathExe, Password or boolean
        /// throws, as does text that int.Parse or bool.Parse rejects; the exception ends the
        /// caller's loop through its catch.
        /// </summary>
        private ConfigurationConnectionModel GetConnectionOptionFromFileConfig(FileInfo fileInfo)
        {
            List<string> fileContentList = new List<string>();

            using (StreamReader fileContent = new StreamReader(fileInfo.FullName))
            {
                while (!fileContent.EndOfStream)
                    fileContentList.Add(fileContent.ReadLine());
            }

            ConfigurationConnectionModel connectionOption = new ConfigurationConnectionModel();
            // Text before the first dot, so Office.rdp and Office.backup.rdp both give Office.
            connectionOption.ConnectionName = fileInfo.Name.Split('.')[0];

            foreach (string parameter in fileContentList)
            {
                if (parameter.StartsWith("Type:="))
                    connectionOption.ConnectionType = (ConnectionType)int.Parse(parameter.Split(new string[] { "Type:=" }, StringSplitOptions.RemoveEmptyEntries)[0]);
                else if (parameter.StartsWith("PathExe:="))
                    connectionOption.PathExe = parameter.Split(new string[] { "PathExe:=" }, StringSplitOptions.RemoveEmptyEntries)[0];
                else if (parameter.StartsWith("Failover:="))
                {
                    string[] splitted = parameter.Split(new string[] { "Failover:=" }, StringSplitOptions.RemoveEmptyEntries);
                    connectionOption.Failover = splitted.Length != 0 ? splitted[0] : string.Empty;
                }
                else if (parameter.StartsWith("FullScreen:="))
                    connectionOption.FullScreen = bool.Parse(parameter.Split(new string[] { "FullScreen:=" }, StringSplitOptions.RemoveEmptyEntries)[0]);
                else if (parameter.StartsWith("AutoStart:="))
                    connectionOption.AutoStart = bool.Parse(parameter.Split(new string[] { "AutoStart:=" }, StringSplitOptions.RemoveEmptyEntries)[0]);
                else if (parameter.StartsWith("ShortcutDesktop:="))
                    connectionOption.ShortcutDesktop = bool.Parse(parameter.Split(new string[] { "ShortcutDesktop:=" }, StringSplitOptions.RemoveEmptyEntries)[0]);
                else if (parameter.StartsWith("ShortcutStartMenu:="))
                    connectionOption.ShortcutStartMenu = bool.Parse(parameter.Split(new string[] { "ShortcutStartMenu:=" }, StringSplitOptions.RemoveEmptyEntries)[0]);
                else if (parameter.StartsWith("HostName:="))
                {
                    string[] str = parameter.Split(new string[] { "HostName:=" }, StringSplitOptions.RemoveEmptyEntries);
                    connectionOption.HostName = str.Length != 0 ? str[0] : string.Empty;
                }
                else if (parameter.StartsWith("Port:="))
                {
                    string[] str = parameter.Split(new string[] { "Port:=" }, StringSplitOptions.RemoveEmptyEntries);
                    connectionOption.Port = str.Length != 0 ? str[0] : string.Empty;
                }
                else if (parameter.StartsWith("Login:="))
                {
                    string[] str = parameter.Split(new string[] { "Login:=" }, StringSplitOptions.RemoveEmptyEntries);
                    connectionOption.Login = str.Length != 0 ? str[0] : string.Empty;
                }
                else if (parameter.StartsWith("Password:="))
                {
                    // The stored text is turned into bytes and passed to Unprotect, and the result
                    // is kept as the password used on the VMware command line.
                    byte[] password = Miletia.Common.Utils.Utils.ConvertEncryptedPasswordStringToBytes(parameter.Split(new string[] { "Password:=" }, StringSplitOptions.RemoveEmptyEntries)[0]);
                    connectionOption.Password = Miletia.Common.Utils.Utils.Unprotect(password);
                }
                else if (parameter.StartsWith("Domain:="))
                {
                    string[] str = parameter.Split(new string[] { "Domain:=" }, StringSplitOptions.RemoveEmptyEntries);
                    connectionOption.Domain = str.Length != 0 ? str[0] : string.Empty;
                }
                else if (parameter.StartsWith("AutoReconnect:="))
                    connectionOption.AutoReconnect = bool.Parse(parameter.Split(new string[] { "AutoReconnect:=" }, StringSplitOptions.RemoveEmptyEntries)[0]);
                else if (parameter.StartsWith("WorkingDirectory:="))
                {
                    string[] splitted = parameter.Split(new string[] { "WorkingDirectory:=" }, StringSplitOptions.RemoveEmptyEntries);
                    connectionOption.WorkingDirectory = splitted.Length != 0 ? splitted[0] : string.Empty;
                }
                else if (parameter.StartsWith("Arguments:="))
                {
                    // Split removes every occurrence of the key, so Arguments:=/v Arguments:=x
                    // keeps only "/v ".
                    string[] str = parameter.Split(new string[] { "Arguments:=" }, StringSplitOptions.RemoveEmptyEntries);
                    connectionOption.Arguments = str.Length != 0 ? str[0] : string.Empty;
                }
            }

            return connectionOption;
        }

        #endregion
    }

    /// <summary>
    /// Carries the file and the type to LaunchConnection through the single object argument of
    /// Thread.Start.
    /// </summary>
    class ConnectionParameter
    {
        public FileInfo FileInfo { get; set; }
        public ConnectionType ConnectionType { get; set; }
    }
}
