/*
 * Loads a list of assemblies by file name from one folder into the application domain where the
 * handle lives, which AssemblyShadow makes a separate shadow-copying domain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Miletia.InstallScreen.Launcher.AssemblyUtils
{
    public class ShadowHandle : MarshalByRefObject
    {
        public void Load(string assembliesLocation, IEnumerable<string> assembliesNames)
        {
            foreach (string assemblyName in assembliesNames)
            {
                string withDllAssemblyName = assemblyName;
                // The check is case-sensitive, so "Foo.DLL" becomes "Foo.DLL.dll".
                if (!withDllAssemblyName.EndsWith(".dll"))
                {
                    withDllAssemblyName += ".dll";
                }

                var fullPath = Path.Combine(assembliesLocation, withDllAssemblyName);
                // Names with no matching file are skipped without any error.
                if (File.Exists(fullPath))
                {
                    Assembly.LoadFrom(fullPath);
                }
            }
        }
    }
}
