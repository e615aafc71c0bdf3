/*
 * Enumerations for jqGrid settings: request method, sort order, alignment, data type, sort type,
 * cell formatter and format options. Many members are aliases that hold the same value as another
 * member. Aliases compare equal, a single switch cannot use both as case labels, and ToString may
 * return either name.
 */
namespace Miletia.Manager.Common.Grid
{
  public enum JQGridMType
  {
    GET,
    POST
  }

  public enum JQGridSortOrder
  {
    Asc,
    Desc,
    ASC = Asc
  }

  public enum GridAlign
  {
    Left,
    Right,
    Center,
    left = Left,
    center = Center,
    LEFT = Left,
    RIGHT = Right
  }

  public enum JQGridDataType
  {
    Local,
    JSon,
    JsonString,
    Json = JSon,
    JSON = JSon,
    /// <summary>
    /// 3 is the next value after JsonString (2), so xml is a separate member and not an alias.
    /// </summary>
    xml = 3
  }

  public enum GridSortType
  {
    Text,
    Float,
    Int,
    str = Text,
    STRING = Text,
    Default = Text
  }
  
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
    /// The values jump from GroupValueFormatter (26) to 30, which leaves 27 to 29 unused. The next
    /// three members take 31 to 33.
    /// </summary>
    InventoryListCountFormatter = 30,
    CustomFieldAgentListFormatter,
    BooleanEnabled,
    Default,
    // Names the inventory controller uses.
    ShortDate = inventoryFormatDate,
    BooleanYesNo = booleanFormatter,
    Date = date,
    RuleSeverity = alertLevelFormatter,
    FormatterPluginstate = agentPluginStateFormatter,
    AllowUnkown = bitlockerFormatter,
    DiskTypeKeys = diskTypeFormatter,
    JsonKeys = smartStatusFormatter,
    // Names the library and reporting controllers use.
    fileState = downloadsStateFormatter,
    size = sizeFormatter,
    CUSTOMFIELDTYPE = CustomFieldTypeFormatter,
    YMD_DATE = date,
    /// <summary>
    /// 34 follows Default (33), so hyperlink is a separate formatter and not an alias.
    /// </summary>
    hyperlink = 34
  }

  public enum GridFormatOptions
  {
    shortEnglishDate
  }
}
