/*
 * Intercepts NHibernate updates of LastPulsePoco and compares the new and old values of IsOnline
 * and MqttConnected. When one has changed, it notifies the monitoring engine with an event name
 * plus both new values. An online change takes precedence: when both change, only
 * "IsOnlineChanged" is reported. It always returns false, so the update is never vetoed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NHibernate;
using NHibernate.Event;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Monitoring;

namespace Miletia.Dao.EventListeners
{
  public class PreUpdateListener : IPreUpdateEventListener
  {
    private readonly IMonitoringEngine _onOffMonitoringEngine;

    public PreUpdateListener(IMonitoringEngine engine)
    {
      _onOffMonitoringEngine = engine;
    }

    public bool OnPreUpdate(PreUpdateEvent @event)
    {
      var lastPulse = @event.Entity as LastPulsePoco;

      // Other entity types pass through without any check.
      if (lastPulse != null)
        return MonitorOnlineOfflineState(@event, lastPulse);

      return false;
    }

    /// <summary>
    /// Runs the same synchronous check and wraps its result; the cancellation token is not
    /// observed.
    /// </summary>
    public Task<bool> OnPreUpdateAsync(PreUpdateEvent @event, CancellationToken cancellationToken)
    {
      return Task.FromResult(OnPreUpdate(@event));
    }

    private bool MonitorOnlineOfflineState(PreUpdateEvent @event, LastPulsePoco lastPulse)
    {
      // The entity with id 1 is skipped. The id is unboxed as int, so this works only with an int
      // identifier.
      if (_onOffMonitoringEngine == null || (int)@event.Id == 1)
        return false;

      bool newOnline;
      bool onlineStateChanged = PropertyChanged(@event, "IsOnline", out newOnline);

      bool newMqttConnected;
      bool mqttStateChanged   = PropertyChanged(@event, "MqttConnected", out newMqttConnected);

      if (onlineStateChanged)
      {
        _onOffMonitoringEngine.Process("IsOnlineChanged", lastPulse, newOnline, newMqttConnected);
      }
      else if(mqttStateChanged)
      {
        _onOffMonitoringEngine.Process("MqttConnectedChanged", lastPulse, newOnline, newMqttConnected);
      }

      return false;
    }

    /// <summary>
    /// Finds the property by name in the persister's property list and throws if the name is
    /// absent. It always outputs the new value. A change is reported only when the old value is
    /// also of type T and differs; an old value of null, as after an insert, counts as unchanged.
    /// </summary>
    private bool PropertyChanged<T>(PreUpdateEvent @event, string property, out T state)
    {
      var index = Array.IndexOf(@event.Persister.PropertyNames, property);

      if (index == -1)
      {
        throw new PropertyNotFoundException(@event.Entity.GetType(), property);
      }

      state = (T)@event.State[index];
      var previousState = @event.OldState[index];

      if (previousState is T)
      {
        T cast_previous = (T)previousState;
        return !(state.Equals(cast_previous));                    
      }
      return false;
    }
  }
}
