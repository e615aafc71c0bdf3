namespace Miletia.Manager.Common.UISettings
{
  /// <summary>
  /// Members take their implicit order from 0 for None, so appending keeps stored values stable and
  /// inserting shifts them.
  /// </summary>
  public enum UserPagingConfiguration
  {
    None,
    DevicesListPaging,
    TaskHistoryPaging,
    TaskPaging,
    CommandPaging,
    AgentCustomFieldPaging,
    IncidentPaging,
    UploadPaging,
    DownloadPaging
  }
}
