using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using log4net.Appender;
using log4net.Config;
using Miletia.Engine.Pulse;
using Miletia.Toolkit.Time;
using Xunit;
using ToolkitLogger = Miletia.Toolkit.Logging.Logger;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Miletia.Foundation.Tests
{
	public class ToolkitTests
	{
		[Fact]
		public void LoggerWritesThroughLog4NetAndRaisesItsEvent()
		{
			MemoryAppender appender = new MemoryAppender();
			BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(ToolkitLogger).Assembly), appender);
			NtpClient.Disabled = true;
			List<string> raised = new List<string>();
			var logger = ToolkitLogger.GetLogger(this);
			logger.LoggingEventLogged += data => raised.Add(data.Message);

			logger.Warn("disk {0} full", "C");

			Assert.Equal(new[] { "disk C full" }, raised);
			Assert.Contains(appender.GetEvents(), e => e.RenderedMessage == "disk C full" && e.Level == log4net.Core.Level.Warn);
		}

		[Fact]
		public void NtpClientTakesTheOffsetOfALocalServer()
		{
			using (UdpClient server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 123)))
			{
				Thread responder = new Thread(() =>
				{
					IPEndPoint client = new IPEndPoint(IPAddress.Any, 0);
					byte[] request = server.Receive(ref client);
					byte[] reply = new byte[48];
					reply[0] = 0x1C; // version 3, mode 4 (server)
					reply[1] = 2;
					Array.Copy(request, 40, reply, 24, 8);
					byte[] ahead = NtpTime(DateTime.UtcNow.AddMinutes(10));
					Array.Copy(ahead, 0, reply, 32, 8);
					Array.Copy(ahead, 0, reply, 40, 8);
					server.Send(reply, 48, client);
				});
				responder.Start();

				NtpClient client2 = NtpClient.Create("127.0.0.1", 3600);
				client2.Synchronize();

				Assert.True(NtpClient.Synchronized);
				Assert.InRange((Clock.UtcNow - DateTime.UtcNow).TotalMinutes, 9.9, 10.1);
			}
		}

		private static byte[] NtpTime(DateTime utc)
		{
			ulong milliseconds = (ulong)(utc - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
			ulong value = ((milliseconds / 1000) << 32) | ((milliseconds % 1000) * 0x100000000UL / 1000);
			byte[] bytes = BitConverter.GetBytes(value);
			Array.Reverse(bytes);
			return bytes;
		}

		private class Engine : PulseEngine
		{
			public Engine() : base("test", 50) { }
		}

		private class Observer : IPulseObserver
		{
			public int Ticks;
			public int Ratio { get; set; } = 1;
			public bool IsAvailable { get; set; } = true;
			public bool Tick() { Interlocked.Increment(ref this.Ticks); return true; }
		}

		[Fact]
		public void PulseEngineTicksObserversUntilStopped()
		{
			Engine engine = new Engine();
			Observer observer = new Observer();
			Observer unavailable = new Observer { IsAvailable = false };
			engine.Attach(observer);
			engine.Attach(unavailable);

			engine.Start();
			Thread.Sleep(400);
			engine.Stop();
			Thread.Sleep(100);
			int ticks = observer.Ticks;
			Thread.Sleep(300);

			Assert.InRange(ticks, 2, 20);
			Assert.Equal(ticks, observer.Ticks);
			Assert.Equal(0, unavailable.Ticks);
		}
	}
}
