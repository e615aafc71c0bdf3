namespace Miletia.Manager.Common.Monitoring
{
  /// <summary>
  /// Interface that allows the implementation of generic monitoring engine.
  /// </summary>
  public interface IMonitoringEngine
  {
    /// <summary>
    /// This method is just to avoid putting all method into interface which may cause class conversion exception
    /// </summary>
    /// 
    /// <param name="parameters">The custom parameter that may be given to the agent, can be NULL too</param>
    void Process(params object[] parameters);
  }
}
