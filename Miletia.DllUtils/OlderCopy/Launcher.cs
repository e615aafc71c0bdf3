/*
 * Loads a DLL named on the command line, creates an instance of one of its public types and calls
 * a public instance method with the remaining arguments as strings. Main delegates the work to
 * Process and prints either the returned value or the message of any exception. The exit code is 0
 * on success and -1 on failure.
 */
namespace DllUtil
{
    using System;
    using System.IO;
    using System.Reflection;

    public static class Launcher
    {
        /// <summary>
        /// Main entrypoint for program.
        /// </summary>
        /// <param name="args">Supplied Arguments are:
        /// <list type="bullet">
        /// <item>Path to dll</item>
        /// <item>Fully Qualified Type name to be called</item>
        /// <item>Method name to be called. Recommended to use nameof if working with Late Binding</item>
        /// <item>Arguments passed to the method</item>
        /// </list>
        /// </param>
        public static void Main(string[] args)
        {
            object result = null;
            try
            {
                // Invoke returns null for a void method, so nothing is printed in that case.
                result = Process(args);
                Environment.ExitCode = 0;
            }
            catch (Exception e)
            {
                // Failures from argument checks, loading or the called method all end here, and
                // only the message is printed.
                result = e.Message;
                Environment.ExitCode = -1;
            }

            Console.Write(result);
        }

        private static object Process(params string[] arguments)
        {
            if (arguments == null)
            {
                throw new ArgumentNullException("arguments");
            }

            // The first three entries are the DLL path, type name and method name, and everything
            // after them goes to the method.
            if (arguments.Length < 3)
            {
                throw new ArgumentException("Missing arguments");
            }

            var fi = new FileInfo(arguments[0]);
            if (fi.Exists == false)
            {
                throw new FileNotFoundException("Dll not found", fi.FullName);
            }

            Assembly asm = Assembly.LoadFrom(fi.FullName);
                    
            Type targetType = null;
            // Only public types are searched, and the full name must match exactly, including
            // case.
            foreach (Type exportedType in asm.GetExportedTypes())
            {
                if (exportedType.FullName == arguments[1])
                {
                    targetType = exportedType;
                    break;
                }
            }

            if (targetType == null)
            {
                throw new TypeLoadException(string.Format("Type [{0}] not found", arguments[1]));
            }

            // An overloaded method name makes GetMethod throw, and Main reports that like any
            // other failure.
            MethodInfo targetMethod = targetType.GetMethod(arguments[2], BindingFlags.Instance | BindingFlags.Public);
            if (targetMethod == null)
            {
                throw new MissingMethodException(arguments[1], arguments[2]);
            }

            ParameterInfo[] expectedParms = targetMethod.GetParameters();
            // Example: with five arguments, the method must take exactly two parameters.
            if (expectedParms.Length != arguments.Length - 3)
            {
                throw new TargetParameterCountException(string.Format("Parameter count mismatch, {0} expected, {1} found", expectedParms.Length, arguments.Length -  3));
            }

            // Create instance of target.
            object target = Activator.CreateInstance(targetType);

            // Arguments are passed as strings without conversion, so each parameter must accept a
            // string, and the type needs a public parameterless constructor.
            object[] targetArguments = new object[arguments.Length - 3];
            for (int parmIndex = 3; parmIndex < arguments.Length; parmIndex++)
            {
                targetArguments[parmIndex - 3] = arguments[parmIndex];
            }

            // Exceptions thrown inside the method arrive wrapped in a TargetInvocationException.
            return targetMethod.Invoke(target, targetArguments);
        }
    }
}
