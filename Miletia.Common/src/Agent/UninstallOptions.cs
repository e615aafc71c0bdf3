/*
 * Serializable set of six uninstall choices, counted from None at 0.
 */
using System;

namespace Miletia.Common.Agent
{
    [Serializable]
    public enum UninstallOptions { None, Silent, NotSilent, QuietUninstaller, Uninstaller, NoUninstaller }
}
