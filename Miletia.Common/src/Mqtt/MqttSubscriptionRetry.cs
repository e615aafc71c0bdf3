using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Client;
using MQTTnet.Exceptions;

namespace Miletia.Common.Mqtt
{
    /// <summary>Retries an MQTT subscribe request until every topic filter is acknowledged.</summary>
    public sealed class MqttSubscriptionRetry
    {
        /// <summary>
        /// Matches the "60 seconds" text in the retry warning; change both together.
        /// </summary>
        private static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(1);
        private const string LogPrefix = "[MQTT_Topics_Subscription]";
        private readonly Func<MqttClientSubscribeOptions, CancellationToken, Task<MqttClientSubscribeResult>> _subscribe;
        private readonly Func<bool> _canSubscribe;
        private readonly Action<string> _info;
        private readonly Action<string> _warn;
        private readonly Action<string, Exception> _error;
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;
        private readonly Func<string, bool> _topicValidator;
        private readonly Func<TimeSpan> _subscriptionTimeout;
        private readonly object _sync = new object();
        /// <summary>
        /// Starts as a completed task so the first Start has a predecessor to await.
        /// </summary>
        private Task<bool> _task = Task.FromResult(false);
        private CancellationTokenSource _cancellation;

        public MqttSubscriptionRetry(Func<MqttClientSubscribeOptions, CancellationToken, Task<MqttClientSubscribeResult>> subscribe,
            Func<bool> canSubscribe, Action<string> info, Action<string> warn, Action<string, Exception> error,
            MqttSubscriptionRetryOptions options = null)
        {
            _subscribe = subscribe;
            _canSubscribe = canSubscribe;
            _info = info;
            _warn = warn;
            _error = error;
            _delay = options?.Delay ?? Task.Delay;
            _topicValidator = options?.TopicValidator ?? (topic => true);
            _subscriptionTimeout = options?.SubscriptionTimeout ?? (() => new MqttClientOptions().Timeout);
        }

        /// <summary>
        /// Each call cancels the running loop and chains a new one after it, so two loops never run
        /// at once; the returned task yields false on cancellation or error.
        /// </summary>
        public Task<bool> Start(IEnumerable<string> topics, string context)
        {
            // Snapshot and validation happen on the caller's thread, outside the lock, so invalid
            // topics are logged at once.
            var snapshot = CreatePendingTopics(topics, context).ToArray();

            lock (_sync)
            {
                // A new connection means a new IMqttClient and therefore a new acknowledgement wait.
                Cancel("new MQTT connection");
                var previous = _task;
                var cancellation = new CancellationTokenSource();
                _cancellation = cancellation;
                _task = Task.Run(async () =>
                {
                    try
                    {
                        // Waits for the cancelled predecessor to unwind before subscribing on the
                        // new connection.
                        await previous.ConfigureAwait(false);
                        return await RunAsync(snapshot, context, cancellation.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                    {
                        // A reconnect or explicit disconnect owns the next retry lifecycle.
                    }
                    catch (Exception ex)
                    {
                        _error("[MQTT_Topics_Subscription] Subscription loop failed; " + context, ex);
                    }
                    finally
                    {
                        lock (_sync)
                        {
                            // Clears the field only if a newer Start has not replaced it, then
                            // disposes this run's own source.
                            if (ReferenceEquals(_cancellation, cancellation))
                            {
                                _cancellation = null;
                            }

                            cancellation.Dispose();
                        }
                    }

                    return false;
                });

                return _task;
            }
        }

        public void Stop(string reason)
        {
            lock (_sync)
            {
                Cancel(reason);
            }
        }

        private void Cancel(string reason)
        {
            if (_cancellation != null && !_cancellation.IsCancellationRequested)
            {
                _info("[MQTT_Topics_Subscription] Cancel subscription retries: " + reason);
                _cancellation.Cancel();
            }
        }

        /// <summary>
        /// Returns true only when every topic was acknowledged and the client can still subscribe;
        /// cancellation surfaces as OperationCanceledException.
        /// </summary>
        private async Task<bool> RunAsync(string[] topics, string context, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Ordinal set, so topics differing only in case are kept as separate subscriptions.
            var pending = new HashSet<string>(topics, StringComparer.Ordinal);
            var total = pending.Count;
            var attempt = 0;

            while (pending.Count > 0)
            {
                token.ThrowIfCancellationRequested();

                if (!_canSubscribe())
                {
                    _info("[MQTT_Topics_Subscription] Stop subscription retries: MQTT disconnected or client unavailable; " + context);
                    return false;
                }

                attempt++;
                // Each attempt resubscribes only the topics still pending, e.g. 2 of 5 after three
                // were granted.
                var builder = CreateSubscribeOptionsBuilder(pending);
                _info($"{LogPrefix} Subscribe attempt={attempt}; pending={pending.Count}; topics=[{string.Join(", ", pending)}]; {context}");

                try
                {
                    var result = await SubscribeWithTimeoutAsync(builder.Build(), token).ConfigureAwait(false);
                    // MQTTnet may finish SUBSCRIBE packet I/O after an MQTT DISCONNECT was already queued.
                    // Never continue assessing or applying that stale result.
                    token.ThrowIfCancellationRequested();
                    ProcessSubscribeResult(result, pending, attempt, context, token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // A failure caused by cancellation ends the loop instead of being logged as a
                    // subscribe error.
                    token.ThrowIfCancellationRequested();
                    _error($"{LogPrefix} Unable to subscribe; attempt={attempt}; topics=[{string.Join(", ", pending)}]; {context}", ex);
                }

                token.ThrowIfCancellationRequested();
                _info($"{LogPrefix} Subscription summary: confirmed={total - pending.Count}/{total}; pending={pending.Count}; attempt={attempt}; {context}");

                if (pending.Count == 0)
                {
                    _info($"{LogPrefix} All MQTT topics subscribed successfully; attempts={attempt}; {context}");
                    return !token.IsCancellationRequested && _canSubscribe();
                }

                _warn($"{LogPrefix} Retry {pending.Count} unconfirmed MQTT topics in 60 seconds; {context}");
                await _delay(RetryDelay, token).ConfigureAwait(false);
            }

            return false;
        }

        /// <summary>
        /// Bounds one SUBACK wait with the configured timeout; only a timeout becomes
        /// TimeoutException, while lifecycle cancellation passes through as cancellation.
        /// </summary>
        private async Task<MqttClientSubscribeResult> SubscribeWithTimeoutAsync(MqttClientSubscribeOptions options, CancellationToken lifecycleToken)
        {
            var timeout = _subscriptionTimeout();
            using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(lifecycleToken))
            {
                attempt.CancelAfter(timeout);
                try
                {
                    var result = await _subscribe(options, attempt.Token).ConfigureAwait(false);
                    attempt.Token.ThrowIfCancellationRequested();
                    return result;
                }
                catch (OperationCanceledException) when (!lifecycleToken.IsCancellationRequested && attempt.IsCancellationRequested)
                {
                    throw new TimeoutException($"MQTT subscription timed out after {timeout.TotalSeconds} seconds waiting for SUBACK.");
                }
                catch (MqttCommunicationTimedOutException ex)
                {
                    lifecycleToken.ThrowIfCancellationRequested();
                    throw new TimeoutException($"MQTT subscription timed out after {timeout.TotalSeconds} seconds waiting for SUBACK.", ex);
                }
            }
        }

        /// <summary>
        /// Drops duplicates, blank topics and topics rejected by the validator, logging a warning
        /// for each rejection; an empty result makes the loop return false without subscribing.
        /// </summary>
        private HashSet<string> CreatePendingTopics(IEnumerable<string> topics, string context)
        {
            var valid = new HashSet<string>(StringComparer.Ordinal);
            foreach (var topic in topics.Distinct(StringComparer.Ordinal))
            {
                if (string.IsNullOrWhiteSpace(topic) || !_topicValidator(topic))
                {
                    _warn("[MQTT_Topics_Subscription] Invalid MQTT topic, unable to subscribe: " + topic + "; " + context);
                    continue;
                }

                valid.Add(topic);
            }

            return valid;
        }

        private static MqttClientSubscribeOptionsBuilder CreateSubscribeOptionsBuilder(IEnumerable<string> topics)
        {
            var builder = new MqttClientSubscribeOptionsBuilder();
            foreach (var topic in topics)
            {
                builder.WithTopicFilter(topic);
            }

            return builder;
        }

        private void ProcessSubscribeResult(MqttClientSubscribeResult result, HashSet<string> pending, int attempt, string context, CancellationToken token)
        {
            // CR and LF are replaced so a broker reason string cannot split a log entry.
            var reason = string.IsNullOrWhiteSpace(result.ReasonString) ? "not provided by broker" : result.ReasonString.Replace('\r', ' ').Replace('\n', ' ');

            foreach (var item in result.Items)
            {
                token.ThrowIfCancellationRequested();
                var topic = item.TopicFilter.Topic;
                // Ignores acknowledgements for topics not pending, including ones already
                // confirmed.
                if (!pending.Contains(topic)) { continue; }

                var message = $"topic={topic}; attempt={attempt}; code={item.ResultCode} (0x{(int)item.ResultCode:X2}); packetId={result.PacketIdentifier}; reason={reason}; {context}";
                // Relies on the granted QoS 0-2 codes being the lowest enum values; any higher
                // code is a failure and stays pending.
                if (item.ResultCode <= MqttClientSubscribeResultCode.GrantedQoS2)
                {
                    pending.Remove(topic);
                    _info("[MQTT_Topics_Subscription] Successfully subscribed to MQTT " + message);
                    continue;
                }

                _warn("[MQTT_Topics_Subscription] Failed to subscribe to MQTT " + message);
            }
        }
    }

    /// <summary>Optional runtime dependencies of the subscription retry loop.</summary>
    public sealed class MqttSubscriptionRetryOptions
    {
        public Func<TimeSpan, CancellationToken, Task> Delay { get; set; }
        public Func<string, bool> TopicValidator { get; set; }
        public Func<TimeSpan> SubscriptionTimeout { get; set; }
    }
}
