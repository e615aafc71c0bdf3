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
    DownloadPaging,
    // Names used by callers: the same pagings keep their numbers, others follow.
    Devices = DevicesListPaging,
    TaskHistory = TaskHistoryPaging,
    Tasks = TaskPaging,
    Commands = CommandPaging,
    Incidents = IncidentPaging,
    Upload = UploadPaging,
    Download = DownloadPaging,
    Agents = 9,
    Faf = 10,
    TaskHistoryGlobal = 11,
    monitoring = 12
  }
}
