/*
 * Maps condition triggers to the wp_monitoring_condition_trigger table, one column per property,
 * with Guid stored through StringBackedGuidUserType as a required, unique value.
 */
using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.Dao.Mapping.Monitoring
{
  #region ConditionTriggerMap

  /// <summary>
  ///   Table qui contient les conditions(événements déclencheurs)
  /// </summary>
  public class ConditionTriggerMap : ClassMap<ConditionTriggerPoco>
  {
    private const string suffixe = "monitoring_condition_trigger";

    public ConditionTriggerMap()
    {
      Table("wp_monitoring_condition_trigger");
      Id(x => x.Id);
      Map(x => x.Guid).CustomType<StringBackedGuidUserType>().Not.Nullable().Unique();
      Map(x => x.Operator);
      Map(x => x.Params);
      Map(x => x.Property);
      Map(x => x.Value);
      Map(x => x.Invert);
      Map(x => x.Removed);
      Map(x => x.CheckFrequency);
      Map(x => x.FrequencyUnit);
      Map(x => x.NbOfCheckingTrigger);
      Map(x => x.PluginName);
      Map(x => x.PluginAction);

      // Because this column is ReadOnly, NHibernate loads FileBasePoco_id into ScriptId but never
      // inserts or updates it from this property, so setting ScriptId on an entity leaves the
      // stored key unchanged.
      Map(x => x.ScriptId).Column("FileBasePoco_id").ReadOnly();
    }
  }

  #endregion  
}
