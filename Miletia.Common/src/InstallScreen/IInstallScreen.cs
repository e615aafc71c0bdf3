/*
 * An adapter that controls an install screen and the shell: showing or hiding the screen, checking
 * whether it is active or visible, setting it as the shell, starting or killing it, and starting
 * or reading the current shell.
 */
using Miletia.Common.Adapter;
using Miletia.Common.Command;
using Miletia.Common.Models;

namespace Miletia.Common.InstallScreen
{
    public interface IInstallScreen : IAdapter, IAdapter<ICommand<IModelCommand>>
    {
        void HideInstallScreen(string shell, string paramPath);
        void ShowInstallScreen(bool autolog, string paramPath);
        bool IsInstallScreenActivate();
        bool IsVisible();

        void SetInstallScreenShell();
        void KillInstallScreen();

        IModel StartInstallScreen(bool replaceShell);
        bool StartCurrentShell(bool launchByTray = false);
        string GetShell();
    }
}
