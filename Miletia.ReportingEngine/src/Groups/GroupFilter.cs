using System;
using System.Linq;
using System.Runtime.Serialization;

namespace Miletia.ReportingEngine.Groups
{
  /// <summary>
  /// This is the Data Transfer Object of a filter for a group property. Because this is a REST interface this class is decorated for reading
  /// from a JSON object. This means that it must be simple as otherwise the automatic mapping will not work. Currently a serialized 
  /// instance of this type is used in the reporting API.
  /// </summary>
  [DataContract]
  public class GroupFilter
  {
    /// <summary>
    /// This is the filter group id. 0 is for no group and negative numbers indicate arbitrary filter groups.
    /// </summary>
    [DataMember(Name = "group")]
    public int GroupId;
    /// <summary>
    /// This is the group property which must be part of the supported group properties of
    /// <see cref="Miletia.Manager.Plugins.Query.UserQueryParameters.GroupProperties"/>. Currently following properties are supported:
    /// <ul>
    /// <li>Level&lt;x&gt;: where x is 1-7</li>
    /// </ul>
    /// </summary>
    [DataMember(Name = "name")]
    public string Property { get; set; }
    /// <summary>
    /// This is the filter value for the given property. In case of level &lt;x&gt; (x 1-7) this is the group id of the parent group on the
    /// given group hierarchy level.
    /// </summary>
    [DataMember(Name = "value")]
    public string Value { get; set; }
    /// <summary>
    /// This is the value type for the given property. It should be something like Miletia.Manager.Common.Domain.Config.Status.
    /// </summary>
    [DataMember(Name = "type")]
    public string Type { get; set; }
  }
}
