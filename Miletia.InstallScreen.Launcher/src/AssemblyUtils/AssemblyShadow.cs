/*
 * Starts an object of type T in a new application domain that shadow-copies its files, then has
 * that object load the named assemblies there, so the DLL files on disk are not locked by that
 * domain. Create returns the ShadowHandle as a proxy, since the handle derives from
 * MarshalByRefObject, or null when no directory or type name is available.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Policy;

namespace Miletia.InstallScreen.Launcher.AssemblyUtils
{
    public class AssemblyShadow
    {
        public T Create<T>(string assemblyLocation, IEnumerable<string> assembliesNames) where T : ShadowHandle
        {
            var fileInfo = new FileInfo(Assembly.GetExecutingAssembly().Location);
            
            var dir = fileInfo.Directory;
            var result = default(T);
            if (dir != null)
            {
                string folder = assemblyLocation;
                // An empty or null location falls back to the folder holding the running assembly,
                // and that same folder becomes both the domain base and the place Load looks for
                // DLLs.
                if (string.IsNullOrEmpty(folder))
                    folder = dir.FullName;

                AppDomainSetup setup = new AppDomainSetup();
                setup.ShadowCopyFiles = "true";
                setup.ApplicationBase = folder;
                
                var appDomain = AppDomain.CreateDomain("loader", null, setup);

                var handlerType = typeof(T);
                
                var typeName = handlerType.FullName;
                if (!string.IsNullOrEmpty(typeName))
                {
                    // The type is instantiated from the running assembly's own file, so T must be
                    // defined in this assembly; Load is then called through the proxy, so the
                    // assemblies load in the new domain, not in the caller's.
                    var handle = (ShadowHandle)appDomain.CreateInstanceFrom(
                        Assembly.GetExecutingAssembly().Location, typeName).Unwrap();

                    handle.Load(folder, assembliesNames);
                    result = handle as T;
                }
            }

            return result;
        }
    }
}
