/*
 * Defers the effect of an MQTT last will (a null state) for 30 seconds per agent and drops it if
 * an explicit state for the same agent arrives first or the guard is stopped. Handle keeps one
 * PendingState per normalized agent key in a concurrent dictionary and starts at most one delayed
 * ApplyWillAsync for each entry; an explicit state cancels that wait and calls the apply callback
 * at once. Each entry is changed only under its Gate lock. An entry is removed only while its key
 * still maps to that same instance, so a finished or stale state never removes a newer one.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Miletia.ManagerMqtt
{
   /// <summary>
   /// Applies short MQTT LWT bursts only when a lost will remains unresolved.
   /// </summary>
   internal sealed class MqttAgentWillGuard
   {
      private readonly Action<string, bool?> _apply;
      private readonly Action<Exception> _logError;
      private readonly Action<string> _logInfo;
      private readonly Func<TimeSpan, CancellationToken, Task> _delay;
      /// <summary>
      /// Ordinal keys: Handle stores GUID-shaped ids in canonical form and any other id verbatim.
      /// </summary>
      private readonly ConcurrentDictionary<string, PendingState> _states =
         new ConcurrentDictionary<string, PendingState>(StringComparer.Ordinal);
      /// <summary>
      /// Read without a lock by Handle's loop and by ApplyWillAsync after its delay; once set it is
      /// never cleared, so a stopped guard ignores every later call.
      /// </summary>
      private volatile bool _stopped;

      /// <summary>
      /// The state for one agent, including its race-free local lifecycle.
      /// </summary>
      private sealed class PendingState
      {
         /// <summary>
         /// Set only when a will arrives; an entry created for an explicit state keeps it null,
         /// which CancelPending treats as nothing to cancel.
         /// </summary>
         internal CancellationTokenSource Cancellation;
         internal Task Completion;
         internal readonly object Gate = new object();
      }

      internal MqttAgentWillGuard(
         Action<string, bool?> apply,
         Action<Exception> logError,
         Func<TimeSpan, CancellationToken, Task> delay = null,
         Action<string> logInfo = null)
      {
         _apply = apply;
         _logError = logError;
         _logInfo = logInfo;
         // The delay can be injected; without one the real Task.Delay is used.
         _delay = delay ?? Task.Delay;
      }

      /// <summary>
      /// Handles an explicit state or removes only the currently expiring will.
      /// </summary>
      internal Task Handle(string agentId, bool? state)
      {
         // A malformed broker identifier must never cancel or replace a
         // well-formed agent's unresolved LWT.
         string key = Guid.TryParse(agentId, out Guid parsedAgentId)
            ? parsedAgentId.ToString("D")
            : agentId;
         // GUID ids are normalized with format D, so "{6F9619FF-8B86-D011-B42D-00C04FC964FF}" and
         // "6f9619ff-8b86-d011-b42d-00c04fc964ff" share one entry. The loop retries when the entry
         // returned by GetOrAdd was removed or replaced before its lock was taken.
         while (_stopped == false)
         {
            var pending = _states.GetOrAdd(key, _ => new PendingState());
            lock (pending.Gate)
            {
               // Another thread removed this instance between GetOrAdd and the lock; continue
               // releases the lock and fetches a fresh entry.
               if (IsCurrent(key, pending) == false) continue;
               if (_stopped)
               {
                  // Stop may have run after the loop check, so the entry just created is dropped
                  // without applying anything.
                  Remove(key, pending);
                  return Task.CompletedTask;
               }
               if (state.HasValue == false)
               {
                  // A repeated will while one is waiting returns the same task, so the 30-second
                  // window is not restarted.
                  if (pending.Completion == null)
                  {
                     // The token source must exist before the task starts, because ApplyWillAsync
                     // reads its token straight away.
                     pending.Cancellation = new CancellationTokenSource();
                     _logInfo?.Invoke(
                        $"[agent:{key}] MQTT will received; offline transition deferred for 30 seconds");
                     pending.Completion = Task.Run(() => ApplyWillAsync(key, pending));
                  }
                  return pending.Completion;
               }
               try
               {
                  // The waiting will is cancelled while this thread holds the gate, so its expiry
                  // cannot later apply a null state over this explicit one.
                  CancelPending(key, pending, $"explicit state={state.Value}; applying state immediately");
                  _apply(key, state);
               }
               finally
               {
                  // Removed in finally so the entry does not linger if the apply callback throws.
                  Remove(key, pending);
               }

               return Task.CompletedTask;
            }
         }

         return Task.CompletedTask;
      }

      /// <summary>
      /// Executes an uninterrupted expiry and removes its state afterwards.
      /// </summary>
      private async Task ApplyWillAsync(string key, PendingState pending)
      {
         try
         {
            // Only the wait runs outside the lock; the checks and the apply happen under Gate, so
            // they cannot interleave with Handle or Stop.
            await _delay(TimeSpan.FromSeconds(30), pending.Cancellation.Token).ConfigureAwait(false);
            lock (pending.Gate)
            {
               // Rechecked because an explicit state or Stop may have taken the gate while the
               // delay was finishing.
               if (_stopped || pending.Cancellation.IsCancellationRequested ||
                  IsCurrent(key, pending) == false) return;
               _logInfo?.Invoke($"[agent:{key}] MQTT will guard expired after 30 seconds; applying will state");
               _apply(key, null);
               Remove(key, pending);
            }
         }
         catch (OperationCanceledException) when (pending.Cancellation.IsCancellationRequested)
         {
            // An explicit offline/online state or engine shutdown superseded it.
         }
         catch (Exception exception)
         {
            // Errors from the delay or the apply callback are logged, not rethrown, so the task
            // returned by Handle still completes normally.
            _logError(exception);
         }
         finally
         {
            lock (pending.Gate)
            {
               // Runs on every exit path. The removal does nothing if it already happened, and
               // disposal comes only after removal under the gate, so any caller that saw this
               // entry as current never touches a disposed token source.
               Remove(key, pending);
               pending.Cancellation.Dispose();
            }
         }
      }

      /// <summary>
      /// Cancels all waiting expirations during engine shutdown.
      /// </summary>
      internal void Stop()
      {
         _stopped = true;
         // Enumerating the concurrent dictionary while entries are being removed is allowed; each
         // entry is rechecked under its own gate.
         foreach (var entry in _states)
         {
            lock (entry.Value.Gate)
            {
               if (IsCurrent(entry.Key, entry.Value) == false) continue;
               Remove(entry.Key, entry.Value);
               CancelPending(entry.Key, entry.Value, "MQTT engine is stopping");
            }
         }
      }

      private bool IsCurrent(string key, PendingState pending)
      {
         // Compares references, so a new PendingState stored under the same key does not count as
         // current.
         return _states.TryGetValue(key, out var current) && ReferenceEquals(current, pending);
      }

      private void CancelPending(string key, PendingState pending, string reason)
      {
         if (pending.Cancellation == null) return;
         _logInfo?.Invoke($"[agent:{key}] MQTT will guard canceled: {reason}");
         pending.Cancellation.Cancel();
      }

      /// <summary>
      /// Goes through the key-value-pair collection interface, which deletes the key only if it
      /// still maps to this same instance, because PendingState has no custom equality.
      /// </summary>
      private void Remove(string key, PendingState pending)
      {
         ((System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<string, PendingState>>)
            _states).Remove(
            new System.Collections.Generic.KeyValuePair<string, PendingState>(
               key,
               pending));
      }
   }
}
