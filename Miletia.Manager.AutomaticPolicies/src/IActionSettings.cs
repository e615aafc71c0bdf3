/*
 * Action settings run for a recipe and its trigger data inside a DAO transaction, returning a
 * command that may be null.
 */
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Dao;

namespace Miletia.Manager.AutomaticPolicies
{
    public interface IActionSettings : Miletia.Common.AutomaticPolicies.ISettings
    {
        CommandPoco RunAction(RecipePoco recipe, ITriggerData triggerData, DaoTransaction transaction);
    }
}
