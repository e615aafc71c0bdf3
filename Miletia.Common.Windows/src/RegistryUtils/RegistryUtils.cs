using System;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using Miletia.Common.Logging;
using Miletia.Common.Utils;

namespace Miletia.Common.Windows.RegistryUtils
{
    /// <summary>
    /// Executes an action that takes exactly two parameters.
    /// </summary>
    /// <typeparam name="T1">Type of the first parameter.</typeparam>
    /// <typeparam name="T2">Type of the second parameter.</typeparam>
    /// <param name="param1">Parameter value.</param>
    /// <param name="param2">Parameter value.</param>
    public delegate void Action<in T1, in T2>(T1 param1, T2 param2);
}
