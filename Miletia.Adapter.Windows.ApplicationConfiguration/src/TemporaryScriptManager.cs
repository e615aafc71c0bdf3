/*
 * Creates a script file with a random name, in a given working directory or in the system temp
 * folder, writes text into it and deletes it on Dispose. A constructor fixes the extension and the
 * ScriptType. WriteContent creates or overwrites the file at TempFileName and, for DosBatchScript
 * built from a ScriptType, puts @echo off first when the content lacks it. Dispose retries the
 * delete while the file is locked.
 */
using System;
using System.IO;
using System.Threading;
using Miletia.Common.Logging;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Common.Utils;

namespace Miletia.Adapter.Windows.ApplicationConfiguration
{
    public sealed class TemporaryScriptManager : IDisposable
    {
        private const string DOS_BATCH_EXTENSION = ".bat";
        private const string DOS_BATCH_SHEBANG = "@echo off";
        private const string POWERSHELL_EXTENSION = ".ps1";
        private const string VB_SCRIPT_EXTENSION = ".vbs";
        private const string WINDOWS_BATCH_EXTENSION = ".cmd";
        private const string WINDOWS__BATCH_SHEBANG = "@echo off";

        private readonly ILogger _logger;
        private readonly string _randomFilePath;
        private readonly string _scriptExtension;
        private readonly bool _addShebang;

        /// <summary>
        /// GetRandomFileName returns a name that has its own extension, which is replaced here:
        /// C:\Temp\ab12cd34.x9z becomes C:\Temp\ab12cd34.ps1.
        /// </summary>
        public string TempFileName => Path.ChangeExtension(_randomFilePath, _scriptExtension);
        public ScriptType Type { get; set; }

        
        private TemporaryScriptManager(string workingDirectory = null)
        {
            // Must be set before ResolveTargetDirectory runs, because that method logs through it.
            _logger = Logger.GetLogger(this);
            string targetDirectory = this.ResolveTargetDirectory(workingDirectory);
            _randomFilePath = Path.Combine(targetDirectory, Path.GetRandomFileName());
        }


        /// <summary>
        /// Null or blank input gives the system temp path. Otherwise the path is made absolute
        /// against the current directory, and it falls back to temp with a warning if the directory
        /// is missing or GetFullPath throws.
        /// </summary>
        private string ResolveTargetDirectory(string workingDirectory)
        {
            string systemTemp = Path.GetTempPath();
            
            if (string.IsNullOrWhiteSpace(workingDirectory))
            {
                return systemTemp;
            }

            try
            {
                string resolvedPath = Path.GetFullPath(workingDirectory.Trim());

                if (!Directory.Exists(resolvedPath))
                {
                    _logger.Warn("Specified working directory does not exist: " + resolvedPath + 
                        ". Using temp directory instead.");
                    return systemTemp;
                }

                _logger.Info("Using working directory for temporary script: " + resolvedPath);
                return resolvedPath;
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to resolve working directory '" + workingDirectory + 
                    "': " + ex.Message + ". Using temp directory instead.");
                return systemTemp;
            }
        }
        
        /// <summary>
        /// The extension must match exactly, so .PS1, a missing dot or null throws. A .bat created
        /// here never gets the header, because _addShebang stays false.
        /// </summary>
        public TemporaryScriptManager(string scriptExtension, string workingDirectory = null) : this(workingDirectory)
        {
            switch (scriptExtension)
            {
                case DOS_BATCH_EXTENSION:
                    _scriptExtension = DOS_BATCH_EXTENSION;
                    Type = ScriptType.DosBatchScript;
                    break;

                case WINDOWS_BATCH_EXTENSION:
                    _scriptExtension = WINDOWS_BATCH_EXTENSION;
                    Type = ScriptType.WindowsBatchScript;
                    break;
                
                case VB_SCRIPT_EXTENSION:
                    _scriptExtension = VB_SCRIPT_EXTENSION;
                    Type = ScriptType.VBScript;
                    break;

                case POWERSHELL_EXTENSION:
                    _scriptExtension = POWERSHELL_EXTENSION;
                    Type = ScriptType.Powershell;
                    break;

                default:
                    throw new LocalizedException(3149849, scriptExtension);
            }
        }

        /// <summary>
        /// DosBatchScript is written as .cmd and is the only case that turns the header on. Any
        /// type other than DosBatchScript or Powershell throws before Type is set.
        /// </summary>
        public TemporaryScriptManager(ScriptType type, string workingDirectory = null) : this(workingDirectory)
        {
            switch (type)
            {
                case ScriptType.DosBatchScript:
                    _scriptExtension = WINDOWS_BATCH_EXTENSION;
                    _addShebang = true;
                    break;
                
                case ScriptType.Powershell:
                    _scriptExtension = POWERSHELL_EXTENSION;
                    break;
                
                default:
                    throw new LocalizedException(3149848, type);
            }

            Type = type;
        }
        
        public void WriteContent(string content)
        {
            _logger.Info("Create temporary script file: " + this.TempFileName);
            // Opened with append false, so an existing file is overwritten; blank content still
            // leaves an empty file.
            using (var scriptFile = new StreamWriter(this.TempFileName, false))
            {
                if (this.NeedShebang(content, out string	shebang))
                {
                    _logger.Info("Add missing shebang to script: " + shebang);
                    scriptFile.WriteLine(shebang);
                }

                if (!string.IsNullOrWhiteSpace(content))
                {
                    scriptFile.WriteLine(content);
                }

                scriptFile.Close();
            }
        }
        
        private bool NeedShebang(string content, out string shebang)
        {
            shebang = null;
            
            if (!_addShebang)
            {
                return false;
            }

            if (this.Type == ScriptType.DosBatchScript)
            {
                shebang = DOS_BATCH_SHEBANG;
            }
            else
            {
                return false;
            }

            return !string.IsNullOrWhiteSpace(content) && !content.StartsWith(shebang + Environment.NewLine);
        }
        
        /// <summary>
        /// On the tenth attempt, lock and access errors fall through to the general catch, which
        /// stops the loop, as any other exception does. The failure is logged and nothing is
        /// thrown.
        /// </summary>
        public void Dispose()
        {
            if (!File.Exists(this.TempFileName))
            {
                GC.SuppressFinalize(this);
                return;
            }

            _logger.Info("Attempting to delete temporary script file: " + this.TempFileName);
            
            for (int i = 1; i <= 10; i++)	//	Retry up to 10 times
            {
                try
                {
                    File.Delete(this.TempFileName);
                    _logger.Info("Temporary script file deleted successfully: " + this.TempFileName);
                    GC.SuppressFinalize(this);
                    return;
                }
                catch (IOException) when (i < 10)
                {
                    _logger.Warn(string.Format("Temporary script file is locked on attempt {0}/{1}: {2}. Retrying...", i, 10, this.TempFileName));
                    Thread.Sleep(100);
                }
                catch (UnauthorizedAccessException) when (i < 10)
                {
                    _logger.Warn(string.Format("Access denied on attempt {0}/{1}: {2}. Retrying...", i, 10, this.TempFileName));
                    Thread.Sleep(100);
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Failed to delete temporary script file after {0} attempts: {1}", i, this.TempFileName), ex);
                    break;
                }
            }

            _logger.Error(string.Format("Unable to delete temporary script file after all {0} attempts: {1}", 10, this.TempFileName));
            GC.SuppressFinalize(this);
        }
    }
}
