/*
 * Loads assemblies the runtime cannot find from resources embedded in the executing assembly;
 * AssemblyResolve fits a ResolveEventHandler and chains GetResource into ExtractAssembly.
 */
using System.IO;
using System.Reflection;

namespace Miletia.InstallScreen.Launcher.AssemblyUtils
{
    public class AssemblyResolver
	{
		public Assembly AssemblyResolve(object sender, System.ResolveEventArgs args)
		{
			var executing = Assembly.GetExecutingAssembly();
			return ExtractAssembly(GetResource(executing, args.Name));
		}

		protected virtual Stream GetResource(Assembly assembly, string resourceName)
		{
			return assembly.GetManifestResourceStream(new AssemblyName(resourceName).Name);
		}

		protected virtual Assembly ExtractAssembly(Stream stream)
		{
			Assembly assembly = null;
			// With no matching resource, null is returned so normal resolution failure follows.
			if (stream != null)
			{
				using (stream)
				{
					var buffer = new byte[stream.Length];
					stream.Read(buffer, 0, buffer.Length);

					assembly = Assembly.Load(buffer);
				}
			}
			return assembly;
		}
	}
}
