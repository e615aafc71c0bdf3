/*
 * Trigger settings in two forms: one where IsRunNeeded and RunOnce share one trigger data type,
 * and one that checks any class type V but returns U.
 */
using Miletia.Dao;

namespace Miletia.Manager.AutomaticPolicies
{
    public interface ITriggerSettings<T> : Miletia.Common.AutomaticPolicies.ISettings
        where T : ITriggerData
    {
        /// <summary>
        /// Because the trigger data is passed by ref, the caller's value may be replaced.
        /// </summary>
        bool IsRunNeeded(DaoTransaction transaction, ref T triggerResult);

        T RunOnce(DaoTransaction transaction, int recipeId);
    }

    public interface ITriggerSettings<T, U> : Miletia.Common.AutomaticPolicies.ISettings
        where T : ITriggerData
        where U : ITriggerData
    {
        bool IsRunNeeded<V>(DaoTransaction transaction, ref V triggerResult)
            where V : class, ITriggerData;

        U RunOnce(DaoTransaction transaction, int recipeId);
    }
}
