namespace Miletia.Manager.Common.Grid
{
  /// <summary>
  /// The member names GET and POST are kept as spelled, so converting one to a string yields that
  /// exact text.
  /// </summary>
  public enum JQGridMType
  {
    GET,
    POST
  }

  public enum JQGridSortOrder
  {
    Asc,
    Desc
  }

  public enum GridAlign
  {
    Left,
    Right,
    Center
  }

  public enum JQGridDataType
  {
    Local,
    JSon
  }

  public enum GridSortType
  {
    Text,
    Float,
    Int
  }
  
  /// <summary>
  /// Members up to GroupValueFormatter take the implicit values 0 to 26.
  /// </summary>
  public enum GridFormatter
  {
    DateFormatter,
    numberFormatter,
    inventoryFormatDate,
    booleanFormatter,
    date,
    setFormatter,
    AgentInventoryApplicationsRunningMemoryUsed_ColumnFormatter,
    originFormatter,
    stateformatter,
    downloadsStateFormatter,
    recurrentsStatusFormatter,
    recurrentsActiveFormatter,
    recurrentsUnitFormatter,
    nextRecurrenceFormatter,
    recurrentsActionsFormatter,
    uploadProgressBarFormatter,
    sizeFormatter,
    statusFormatter,
    alertLevelFormatter,
    agentPluginStateFormatter,
    treeFormatter,
    bitlockerFormatter,
    diskTypeFormatter,
    smartStatusFormatter,
    CustomFieldValueFormatter,
    CustomFieldTypeFormatter,
    GroupValueFormatter,
    /// <summary>
    /// The explicit value 30 leaves 27 to 29 unused and makes the next member 31, so inserting a
    /// member above this line shifts only the values before it.
    /// </summary>
    InventoryListCountFormatter = 30,
    CustomFieldAgentListFormatter
  }

  /// <summary>
  /// Member names keep their casing, so converting one to a string yields it exactly.
  /// </summary>
  public enum GridFormatOptions
  {
    shortEnglishDate
  }
}
