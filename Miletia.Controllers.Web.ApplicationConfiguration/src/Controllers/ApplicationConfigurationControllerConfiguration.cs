/*
 * Holds the two helpers the application configuration controller depends on, one for file transfer
 * and one for winget manifest lookups. Each is set through a chainable Use method that stores it
 * and returns the same instance. Default builds a new empty instance and runs Populate with the
 * shared global settings. Populate runs the base population first and then installs new production
 * wrappers, so callers can still replace either helper afterwards with another Use call.
 */
using Miletia.Common.Web;
using Miletia.Controllers.Web.Common;
using Miletia.FileTransfer.Utils;

namespace Miletia.Controllers.Web.ApplicationConfiguration.Controllers
{
    public class ApplicationConfigurationControllerConfiguration : WebControllerConfiguration
    {
        internal static ApplicationConfigurationControllerConfiguration Empty
        {
            // A new instance is built on every access, so no two callers share one through Empty.
            get { return new ApplicationConfigurationControllerConfiguration(); }
        }

        internal static ApplicationConfigurationControllerConfiguration Default
        {
            // The cast succeeds only if Populate hands back an object of this type.
            get { return (ApplicationConfigurationControllerConfiguration)Empty.Populate(GlobalCommon.Instance); }
        }

        public IFileTransferUtilsWrapper FileTransferUtils { get; set; }
        public IWingetUtilsWrapper WingetUtils { get; set; }

        public ApplicationConfigurationControllerConfiguration UseFileTransferUtils(IFileTransferUtilsWrapper fileTransferUtils)
        {
            this.FileTransferUtils = fileTransferUtils;
            return this;
        }

        public ApplicationConfigurationControllerConfiguration UseWingetUtils(IWingetUtilsWrapper wingetUtils)
        {
            this.WingetUtils = wingetUtils;
            return this;
        }

        public override WebControllerConfiguration Populate(GlobalCommon globalCommon)
        {
            // Base population runs first, then both helpers are overwritten with new default
            // wrappers, so any helper set before Populate is replaced.
            return ((ApplicationConfigurationControllerConfiguration)base.Populate(globalCommon))
                .UseFileTransferUtils(new FileTransferUtilsWrapper())
                .UseWingetUtils(new WingetUtilsWrapper());
        }
    }
}
