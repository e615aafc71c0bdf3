using System;
using System.Security.Principal;
using System.Threading;
using System.Web;
using Miletia.Async;
using Miletia.Async.EventArgs;
using Newtonsoft.Json.Linq;
using SignalR.Hubs;
using Xunit;

namespace Miletia.Server.Services.Tests
{
    public class AsyncRequestEngineTests
    {
        private static HttpCookieCollection Session(string id)
        {
            return new HttpCookieCollection { new HttpCookie("ASP.NET_SessionId", id) };
        }

        [Fact]
        public void RefreshReachesTheSubscribedSessionOnly()
        {
            var dispatcher = new HubDispatcher();
            var user = new GenericPrincipal(new GenericIdentity("alice"), new string[0]);
            var subscribed = dispatcher.Connect("AsyncRequestHub", Session("session-a"), user);
            var other = dispatcher.Connect("AsyncRequestHub", Session("session-b"), user);

            Assert.Equal(true, dispatcher.Invoke(subscribed, "SubscribeDevicesList", new JArray()));
            AsyncRequestEngine.Instance.RefreshDevicesList();

            Assert.Contains(dispatcher.Poll(subscribed, TimeSpan.FromSeconds(5)), m => m.Method == "refreshDevicesList");
            Assert.DoesNotContain(dispatcher.Poll(other, TimeSpan.FromSeconds(1)), m => m.Method == "refreshDevicesList");
        }

        [Fact]
        public void TasksListNotificationsGoOnWhileTheDelayedSendFires()
        {
            var type = typeof(AsyncRequestEngine).Assembly.GetType("Miletia.Async.TasksListSubscription");
            var subscription = (IDisposable)Activator.CreateInstance(type);
            var sent = 0;
            type.GetProperty("Callback").SetValue(subscription, new Action<TasksListEventArgs>(e => Interlocked.Increment(ref sent)));
            var notify = (Action<TasksListEventArgs>)Delegate.CreateDelegate(typeof(Action<TasksListEventArgs>), subscription, type.GetMethod("Notify"));
            try
            {
                // Notifications keep coming until the delayed send of the first one has fired.
                var end = DateTime.UtcNow + AsyncRequestEngine.AsyncSleepTime + TimeSpan.FromSeconds(3);
                var eventArgs = new TasksListEventArgs { Type = TaskType.All };
                var notifier = new Thread(() =>
                {
                    while (DateTime.UtcNow < end)
                    {
                        notify(eventArgs);
                    }
                }) { IsBackground = true };
                notifier.Start();

                Assert.True(notifier.Join(end - DateTime.UtcNow + TimeSpan.FromSeconds(30)));
                Assert.Equal(2, sent);
            }
            finally
            {
                subscription.Dispose();
            }
        }

        [Fact]
        public void UnauthenticatedConnectionIsToldToLeave()
        {
            var dispatcher = new HubDispatcher();
            var anonymous = new GenericPrincipal(new GenericIdentity(string.Empty), new string[0]);

            var connection = dispatcher.Connect("AsyncRequestHub", Session("session-c"), anonymous);

            Assert.Contains(dispatcher.Poll(connection, TimeSpan.FromSeconds(1)), m => m.Method == "leave" && (string)m.Args[0] == connection);
        }
    }
}
