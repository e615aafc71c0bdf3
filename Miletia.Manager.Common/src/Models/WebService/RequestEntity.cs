using System.Runtime.Serialization;

namespace Miletia.Manager.Common.Models.WebService
{
  /// <summary>
  /// The contract namespace and the member names form the wire contract, so renaming either breaks
  /// existing web service clients.
  /// </summary>
  [DataContract(Namespace = "http://www.vendor.example/ws")]
  public enum RequestEntity
  {
    /// <summary>
    /// Without a Value argument, EnumMember serializes the member name itself.
    /// </summary>
    [EnumMember]
    Agent,
    [EnumMember]
    Request,
    [EnumMember]
    Incident,
    [EnumMember]
    Plugin,
    /// <summary>
    /// The web service's name for agents (devices.json); no EnumMember, so the wire contract is unchanged.
    /// </summary>
    Device = Agent
  }

  /// <summary>
  /// Combine criteria with CriteriaOperator below.
  /// </summary>
  [DataContract(Namespace = "http://www.vendor.example/ws")]
  public enum CriterionOperator
  {
    [EnumMember]
    Equals,
    [EnumMember]
    Like,
    [EnumMember]
    LessThan,
    [EnumMember]
    GreaterThan ,
    [EnumMember]
    Not,
    /// <summary>
    /// Wrapper "In(op(value))" of the reporting query string: its inner criterion is inverted.
    /// </summary>
    [EnumMember]
    In,
    /// <summary>
    /// The field holds no value; the criterion carries no value to check.
    /// </summary>
    [EnumMember]
    IsNull
  }

  [DataContract(Namespace = "http://www.vendor.example/ws")]
  public enum CriteriaOperator
  {
    [EnumMember]
    And,
    [EnumMember]
    Or
  }

  /// <summary>
  /// Export formats a web service caller can request.
  /// </summary>
  [DataContract(Namespace = "http://www.vendor.example/ws")]
  public enum ExportType
  {
    [EnumMember]
    CSV,
    [EnumMember]
    JSON,
    [EnumMember]
    XML
  }
  [DataContract(Namespace = "http://www.vendor.example/ws")]
  public enum Order
  {
    [EnumMember]
    Asc,
    [EnumMember]
    Desc
  }
}
