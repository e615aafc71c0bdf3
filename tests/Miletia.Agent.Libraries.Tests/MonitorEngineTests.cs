using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Miletia.Adapter.Common.MonitorEngine;
using Miletia.Common.Models;
using Miletia.Common.Monitoring;
using Miletia.Common.Monitoring.Triggers;
using Xunit;

namespace Miletia.Agent.Libraries.Tests
{
    /// <summary>
    /// The trigger table as a host registers it (the agent's monitoring adapter derives one).
    /// </summary>
    public class HostTriggerProperties : Miletia.Adapter.Common.Monitoring.Triggers.TriggerProperties
    {
    }

    [Collection("agent")]
    public class MonitorEngineTests
    {
        private readonly AgentFixture fixture;

        public MonitorEngineTests(AgentFixture fixture)
        {
            this.fixture = fixture;
        }

        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(15))
            {
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void AFileTriggerRaisesAnAlertWhenAMatchingFileIsCreatedAndNotBefore()
        {
            var executor = this.fixture.Executor;
            string watched = Path.Combine(this.fixture.Folder, "watched");
            Directory.CreateDirectory(watched);
            var trigger = new ConditionTrigger
            {
                Guid = Guid.NewGuid(),
                PropertyTrigger = "file.create",
                ParamsTrigger = watched + Path.DirectorySeparatorChar,
                OperatorTrigger = OperatorTrigger.Like,
                ValueTrigger = "report",
                NbOfCheckingTrigger = 1
            };
            var rule = new MonitorRule
            {
                Guid = Guid.NewGuid(),
                Enable = true,
                CheckFrequency = 1,
                FrequencyUnit = MonitorRuleFrequencyUnit.Second,
                ConditionTriggers = new List<ConditionTrigger> { trigger }
            };
            var engine = MonitorEngine.GetInstance(executor, executor.AgentPulseEngine);
            var queue = ActionnerQueueObserver.GetInstance(executor);
            Func<bool> alerted = () => executor.MonitoringResponses.Any(r => r.WebGuid == rule.Guid);

            var added = engine.AddRule(rule);
            Assert.True(!(added is ModelError), string.Join(" ", added.MessageParams ?? new string[0]));
            try
            {
                queue.ProceedMonitoringAgentCheck();
                File.WriteAllText(Path.Combine(watched, "notes.txt"), "x");
                WaitFor(() => MonitorEngine.GetAlertResult(trigger.Guid) != null);
                Assert.NotNull(MonitorEngine.GetAlertResult(trigger.Guid));
                queue.ProceedMonitoringAgentCheck();
                Assert.False(alerted());

                Thread.Sleep(1100);
                File.WriteAllText(Path.Combine(watched, "daily-report.txt"), "x");
                WaitFor(() => { queue.ProceedMonitoringAgentCheck(); return alerted(); });

                Assert.True(alerted());
            }
            finally
            {
                engine.RemoveRule(rule);
            }
        }

        [Fact]
        public void AnInvertedConditionPassesWhenEverySampleMisses()
        {
            var trigger = new ConditionTrigger
            {
                Guid = Guid.NewGuid(),
                PropertyTrigger = "sys.serv.started",
                OperatorTrigger = OperatorTrigger.Equal,
                ValueTrigger = "running",
                InvertTrigger = true,
                NbOfCheckingTrigger = 2
            };
            var rule = new MonitorRule { Guid = Guid.NewGuid(), ConditionTriggers = new List<ConditionTrigger> { trigger } };
            MonitorEngine.AddAlertResult(trigger.Guid, new MonitoringAlertResult
            {
                ConditionTriggerGuid = trigger.Guid,
                Result = new List<ResultValue> { new ResultValue("stopped", DateTime.UtcNow), new ResultValue("stopped", DateTime.UtcNow) }
            });

            Assert.True(new ActionerThread(rule).Evaluate());
        }
    }
}
