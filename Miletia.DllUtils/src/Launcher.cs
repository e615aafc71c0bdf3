/*
 * Command-line helper that loads an assembly from a path, creates an instance of a named public
 * type and calls one of its public instance methods, writing the return value to the console. Main
 * checks the four required arguments, sets the shared base directory and log switch, then turns
 * any further arguments into the method's parameters. Process does the reflection work and passes
 * the base directory to a DirectoryInfo constructor when the type has one. Log depends on both
 * static fields, so it writes nothing until Main has set them. The exit code is 0 on success and
 * -1 on any exception, whose message goes to the console.
 */
namespace Miletia.DllUtils
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Runtime.InteropServices;
	using System.Text;

	public static class Launcher
	{
		#region Fields

		private const string LOGFILE_NAME = "dllUtils.log";

		/// <summary>
		/// Set once in Main from the user environment variable; while false, Log writes nothing.
		/// </summary>
		private static bool _logsAllowed;
		/// <summary>
		/// Used both as the log file location and as the argument to a DirectoryInfo constructor of
		/// the invoked type.
		/// </summary>
		private static DirectoryInfo _baseDirectory;

		#endregion Fields

		#region Methods

		[DllImport("shell32.dll", SetLastError = true)]
		private static extern IntPtr CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string lpCmdLine, out int pNumArgs);

		[DllImport("kernel32.dll")]
		private static extern IntPtr LocalFree(IntPtr hMem);

		private static bool GetLogStatusFromEnvironmentVariable()
		{
			// Precaution against a typo in the environment variable or a machine on which it isn't set.
			try
			{
				// Logging is on only for a value bool.TryParse reads as true, such as "TRUE"; a
				// missing or unparsable value gives false.
				return
					bool.TryParse(
						Environment.GetEnvironmentVariable("WPSETUP_ALLOW_LOGS", EnvironmentVariableTarget.User),
						out bool canLog) && canLog;
			}
			catch
			{
				return false;
			}
		}

		private static object[] ExtractMethodParametersFromBase64(string base64EncodedParameters)
		{
			if (base64EncodedParameters.Length % 4 != 0)
			{
				throw new ArgumentException("Bad base64 encoded parameters");
			}

			IntPtr argv = IntPtr.Zero;

			try
			{
				byte[] parametersBytes = Convert.FromBase64String(base64EncodedParameters);

				string parameterString = Encoding.UTF8.GetString(parametersBytes);

				// An empty decoded string becomes one empty-string parameter without calling
				// CommandLineToArgvW.
				if (parameterString.Length == 0)
				{
					return new object[] { parameterString };
				}
				// Splits by Windows command-line rules, so the decoded text a "b c" gives two
				// parameters, a and b c.
				argv = CommandLineToArgvW(parameterString, out int argc);
				if (argv == IntPtr.Zero)
				{
					throw new ArgumentException("Unable to split parameters");
				}
				object[] parameters = new object[argc];

				for (int i = 0; i < argc; i++)
				{
					// The returned block holds argc pointers to UTF-16 strings, read at offsets of
					// one pointer size each.
					IntPtr arg = Marshal.ReadIntPtr(argv, i * IntPtr.Size);

					parameters[i] = Marshal.PtrToStringUni(arg);
				}

				return parameters;
			}
			catch (FormatException ex)
			{
				throw new ArgumentException("Bad base64 encoded parameters", ex);
			}
			finally
			{
				if (argv != IntPtr.Zero)
				{
					// The array is freed here even when reading it throws.
					LocalFree(argv);
				}
			}
		}

		public static int Main(string[] arguments)
		{
			try
			{
				if (arguments == null)
				{
					throw new ArgumentNullException(nameof(arguments));
				}
				if (arguments.Length < 4)
				{
					throw new ArgumentException(
						@"Missing arguments, usage: DllUtil.exe ""installationDirectory"" ""dllPath"" ""typeName"" ""methodName"" [methodParameters]");
				}

				// Set installation directory to a default value in case it is not specified.
				if (!string.IsNullOrWhiteSpace(arguments[0]))
				{
					_baseDirectory = new DirectoryInfo(arguments[0]);	
				}
				else
				{
					_baseDirectory = new DirectoryInfo(Directory.GetCurrentDirectory());
				}

				// Logs can cause issues in specific environments, hence this environment-dependent deactivation to not 
				// break anything.
				_logsAllowed = GetLogStatusFromEnvironmentVariable();

				// Logging of the command, but also, acts as a separator with the previous log entries.
				Log(string.Join("=", new string[51]), false);
				// The separator above joins 51 null entries into 50 equals signs; this line quotes
				// each argument.
				Log("Run: DllUtil.exe " + string.Join(" ", arguments.Select(x => "\"" + x + "\"")), true);

				string dllPath = arguments[1];
				string typeName = arguments[2];
				string methodName = arguments[3];

				// One extra argument with a length that is a multiple of four is decoded as
				// base64, while "abc" would be passed as is; with two or more extra arguments,
				// each is passed as a plain string.
				object[] methodParameters = (arguments.Length == 5 && (arguments[4].Length % 4 == 0))
					? ExtractMethodParametersFromBase64(arguments[4])
					: arguments.Skip(4).Cast<object>().ToArray();

				object res = Process(dllPath, typeName, methodName, methodParameters);
				Log($"Execution result: {res}", true);
				Console.Write(res);
				return 0;
			}
			catch (Exception exn)
			{
				Log(exn.ToString(), true);
				Console.Write(exn.Message);
				return -1;
			}
		}

		private static object Process(
			string dllPath,
			string typeName,
			string methodName,
			params object[] methodParameters)
		{
			if (string.IsNullOrEmpty(dllPath))
			{
				throw new ArgumentNullException(nameof(dllPath));
			}
			if (string.IsNullOrEmpty(typeName))
			{
				throw new ArgumentNullException(nameof(typeName));
			}
			if (string.IsNullOrEmpty(methodName))
			{
				throw new ArgumentNullException(nameof(methodName));
			}
			FileInfo dllFile = new FileInfo(dllPath);
			if (!dllFile.Exists)
			{
				throw new FileNotFoundException("Dll not found", dllFile.FullName);
			}
			// Matches the namespace-qualified name among the assembly's public types only.
			Type type = Assembly.LoadFrom(dllFile.FullName).GetExportedTypes().FirstOrDefault(x => x.FullName == typeName);

			if (type == null)
			{
				throw new TypeLoadException("Type [" + typeName + "] not found");
			}
			// Static methods are not found, and several overloads of one name make GetMethod throw
			// AmbiguousMatchException.
			MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public);

			if (method == null)
			{
				throw new MissingMethodException(typeName, methodName);
			}
			ParameterInfo[] parameters = method.GetParameters();

			if (parameters.Length != methodParameters.Length)
			{
				throw new TargetParameterCountException($"Parameter count mismatch, {parameters.Length} expected, {methodParameters.Length} found");
			}
			object instance;
			ConstructorInfo constructor;

			// A DirectoryInfo constructor is preferred; otherwise a parameterless one is used.
			constructor = type.GetConstructor(new[] { typeof(DirectoryInfo) });
			if (constructor != null)
			{
				Log("Creating instance for type: " + typeName);
				instance = constructor.Invoke(new object[] { _baseDirectory });
			}
			else
			{
				ConstructorInfo parameterlessConstructor = type.GetConstructor(Type.EmptyTypes);
				if (parameterlessConstructor != null)
				{
					Log("Creating instance using the parameterless constructor for type: " + typeName);
					instance = parameterlessConstructor.Invoke(null);
				}
				else
				{
					Log("Creating instance using the default constructor for type: " + typeName);
					instance = Activator.CreateInstance(type);
				}
			}
			Log("Invoking method: " + methodName + " on instance of type: " + typeName);

			try
			{
				return method.Invoke(instance, methodParameters);
			}
			catch (TargetInvocationException ex)
			{
				// Rethrows the method's own exception, so Main logs and prints its message instead
				// of the wrapper's.
				throw ex.InnerException ?? ex;
			}
		}

		// Be aware of the performance impact of logging:
		// - No-op when logs are not allowed or the base directory does not exist
		// - Opens and closes the file each time
		private static void Log(string data, bool includeTimestamp = true)
		{
			if (!_logsAllowed || _baseDirectory == null || !_baseDirectory.Exists)
			{
				return;
			}

			// Creates dllUtils.log in the base directory if needed and appends to it on every
			// call.
			using (var writer = File.AppendText(Path.Combine(_baseDirectory.FullName, LOGFILE_NAME)))
			{
				writer.WriteLine(
					includeTimestamp
					? $"{DateTime.Now:G} - {data}"
					: data);
			}
		}

		#endregion Methods
	}
}
