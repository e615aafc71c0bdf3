/*
 * Data access for TrigActSettingsPoco records keyed by int, with only the inherited DaoBase
 * operations.
 */
using Miletia.Common.Logging;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Repository.Common
{
    public class DaoTrigActSettings : DaoBase<TrigActSettingsPoco, int>
    {
        public DaoTrigActSettings(DaoTransaction transaction)
            : base(transaction, null)
        {
        }
    }
}
