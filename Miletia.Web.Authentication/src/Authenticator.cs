/*
 * Picks one IAuthentication implementation, caches it in a static field and sends every
 * authentication request through it. The type comes from the "Authentication" app setting. If that
 * setting is unset or does not resolve, a manager-supplied authenticator is tried, then a Windows
 * implementation by type name, and finally the forms-based FileAuthentication. ResetAuthenticator
 * clears the cache so that the next request repeats the selection.
 */
using System;
using System.IO;
using System.Reflection;
using System.Configuration;

namespace Miletia.Web.Authentication
{
    /// <summary>
    /// Windows or forms authentication helper
    /// </summary>
    public static class Authenticator
    {
        /// <summary>
        /// Null means not yet chosen or just reset.
        /// </summary>
        private static IAuthentication authentication;

        private static IAuthentication GetAuthentication()
        {
            if (authentication == null)
            {
                Type type = null;

                // Expected as an assembly-qualified name such as "Namespace.Type, AssemblyName".
                var authenticationName = ConfigurationManager.AppSettings["Authentication"];

                if (authenticationName != null)
                {
                    type = Type.GetType(authenticationName);

                    // A configured type that did not resolve is looked up again after loading its
                    // named assembly from this assembly's folder.
                    if (type == null && authenticationName.Contains(","))
                    {
                        var split = authenticationName.Split(',');

                        // Only names with exactly one comma are retried; names that also carry
                        // version or culture parts are not.
                        if (split.Length == 2)
                        {
                            // Spaces are stripped, so "X.Y, My.Asm" loads My.Asm.dll.
                            LoadAssembly($"{split[1].Replace(" ", "")}.dll");

                            type = Type.GetType(authenticationName);
                        }
                    }
                }

                object obj = null;

                if (type == null)
                {
                    type = Type.GetType("Miletia.Web.Manager.Engine.WpAuthentication, Miletia.Web.Manager");
                    if (type != null)
                    {
                        // The manager type acts as a factory, and the IAuthentication it returns
                        // is used in place of the manager instance itself.
                        if (Activator.CreateInstance(type) is IAuthenticator authenticator)
                        {
                            obj = authenticator.GetAuthentication();
                        }
                    }

                    if (type == null)
                    {
                        type = Type.GetType("Miletia.Web.Authentication.WindowsAuthentication, Miletia.Web.Authentication.Windows");
                    }
                }

                // This also runs when the manager factory returned null, which creates the manager
                // type itself; that instance is kept only if it implements IAuthentication.
                if (obj == null && type != null)
                {
                    obj = Activator.CreateInstance(type);
                }

                // Any result that is not an IAuthentication, including null, falls back to
                // FileAuthentication, so this never returns null.
                authentication = obj as IAuthentication ?? new FileAuthentication();
            }

            return authentication;
        }

        public static AuthenticationUser Authenticate(AuthenticationUser user)
        {
            var auth = GetAuthentication().IsValid(user);
            // The administrator check receives the validated result rather than the input. Because
            // &= does not short-circuit, it is called even after validation fails.
            auth.IsAuthenticated &= GetAuthentication().IsAdministrator(auth);
            return auth;
        }

        public static void ResetAuthenticator()
        {
            authentication = null;
        }

        /// <summary>
        /// Load referenced assembly
        /// </summary>
        private static void LoadAssembly(string assembly)
        {
            var assemblyUri = new UriBuilder(Assembly.GetExecutingAssembly().GetName().CodeBase);
            // CodeBase is a file URI, so its path is unescaped before use as a disk folder.
            var assemblyFolder = Path.GetDirectoryName(Uri.UnescapeDataString(assemblyUri.Path));

            if (assemblyFolder != null)
            {
                assembly = Path.Combine(assemblyFolder, assembly);

                // A missing DLL is skipped, and the retried lookup then yields null.
                if (File.Exists(assembly))
                {
                    Assembly.LoadFile(assembly);
                }
            }
        }
    }
}
