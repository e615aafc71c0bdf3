using Miletia.Common.Adapter;
using Miletia.Common.Command;
using Miletia.Common.Models;

namespace Miletia.Adapter.Common.Adapters
{
    /// <summary>
    /// Special adapter for Write Filter that supports Command and Sheduler execution
    /// </summary>
    public interface IAdapterWriteFilter : IAdapter, IAdapter<ICommand<IModelCommand>>
    {
        /// <summary>
        /// Retreive current report of driver state
        /// </summary>
        /// <returns>Model{WriteFilterModel}</returns>
        Miletia.Common.Models.IModel GetWriteFilterInfo();

        /// <summary>
        /// Save write filder config (operation EndWork does not restore them)
        /// </summary>
        void SaveWriteFilterState();

        /// <summary>
        /// Completly disable the Write Filter without restart
        /// </summary>
        /// <returns></returns>
        Miletia.Common.Models.IModel DisableWriteFilter();

        /// <summary>
        /// Enable the Write Filter without restart
        /// </summary>
        /// <returns></returns>
        Miletia.Common.Models.IModel EnableWriteFilter();

        /// <summary>
        /// Call a special startup command to solve cached driver problem and immorital computers
        /// </summary>
        void WriteFilterStartupCommand();
    }
}
