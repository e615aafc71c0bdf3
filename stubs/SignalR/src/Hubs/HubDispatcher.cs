// Replacement for the pre-1.0 SignalR API (not served here): the server side of the hubs. It keeps
// the open connections, runs hub methods called by browsers and queues the client calls made
// through Hub.Clients until the browser's long poll collects them.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SignalR.Hubs
{
    /// <summary>
    /// One call of a client (browser) method: its name and arguments.
    /// </summary>
    public class ClientMessage
    {
        public string Method { get; set; }

        public object[] Args { get; set; }
    }

    public class HubDispatcher
    {
        private class Connection
        {
            public Type HubType;
            public HubCallerContext Context;
            public readonly Queue<ClientMessage> Messages = new Queue<ClientMessage>();
        }

        private readonly Dictionary<string, Connection> _connections = new Dictionary<string, Connection>();

        public static HubDispatcher Default { get; } = new HubDispatcher();

        /// <summary>
        /// Serializer of the messages sent to the browsers; Json.NET defaults when null.
        /// </summary>
        public IJsonSerializer Serializer { get; set; }

        /// <summary>
        /// Opens a connection to the hub class named <paramref name="hubName"/> (case ignored) and
        /// runs its <see cref="IConnected.Connect"/>. Returns the connection id.
        /// </summary>
        public string Connect(string hubName, HttpCookieCollection cookies, IPrincipal user)
        {
            var connection = new Connection { HubType = FindHubType(hubName) };
            var connectionId = Guid.NewGuid().ToString();
            connection.Context = new HubCallerContext(connectionId, cookies, user);
            lock (_connections)
            {
                _connections[connectionId] = connection;
            }

            (CreateHub(connection) as IConnected)?.Connect()?.Wait();
            return connectionId;
        }

        /// <summary>
        /// Known id: returns it. Unknown id (the server restarted): opens it again and runs
        /// <see cref="IConnected.Reconnect"/>.
        /// </summary>
        public string Reconnect(string hubName, string connectionId, HttpCookieCollection cookies, IPrincipal user)
        {
            Connection connection;
            lock (_connections)
            {
                if (_connections.ContainsKey(connectionId))
                {
                    return connectionId;
                }

                connection = new Connection { HubType = FindHubType(hubName), Context = new HubCallerContext(connectionId, cookies, user) };
                _connections[connectionId] = connection;
            }

            (CreateHub(connection) as IConnected)?.Reconnect(new string[0])?.Wait();
            return connectionId;
        }

        /// <summary>
        /// Runs the public hub method <paramref name="method"/> (case ignored) with the JSON
        /// arguments and returns its result.
        /// </summary>
        public object Invoke(string connectionId, string method, JArray args)
        {
            var connection = GetConnection(connectionId);
            args = args ?? new JArray();
            var target = connection.HubType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => string.Equals(m.Name, method, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Count && m.DeclaringType != typeof(object) && m.DeclaringType != typeof(Hub));
            if (target == null)
            {
                throw new MissingMethodException(connection.HubType.Name, method);
            }

            var parameters = target.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType)).ToArray();
            var result = target.Invoke(CreateHub(connection), parameters);
            var task = result as Task;
            if (task != null)
            {
                task.Wait();
                result = task.GetType().IsGenericType ? task.GetType().GetProperty("Result").GetValue(task) : null;
            }
            return result;
        }

        /// <summary>
        /// Waits up to <paramref name="timeout"/> for client calls queued for the connection and
        /// returns them all (empty when none came).
        /// </summary>
        public IList<ClientMessage> Poll(string connectionId, TimeSpan timeout)
        {
            var connection = GetConnection(connectionId);
            lock (connection.Messages)
            {
                if (connection.Messages.Count == 0)
                {
                    Monitor.Wait(connection.Messages, timeout);
                }

                var result = connection.Messages.ToList();
                connection.Messages.Clear();
                return result;
            }
        }

        /// <summary>
        /// Closes the connection after running <see cref="IDisconnect.Disconnect"/>.
        /// </summary>
        public void Disconnect(string connectionId)
        {
            var connection = GetConnection(connectionId);
            (CreateHub(connection) as IDisconnect)?.Disconnect()?.Wait();
            lock (_connections)
            {
                _connections.Remove(connectionId);
            }
        }

        /// <summary>
        /// Serializes messages for a browser.
        /// </summary>
        public string Stringify(object value)
        {
            return Serializer != null ? Serializer.Stringify(value) : JsonConvert.SerializeObject(value);
        }

        private Connection GetConnection(string connectionId)
        {
            lock (_connections)
            {
                Connection connection;
                if (connectionId == null || !_connections.TryGetValue(connectionId, out connection))
                {
                    throw new KeyNotFoundException("Unknown connection: " + connectionId);
                }
                return connection;
            }
        }

        /// <summary>
        /// Looks in the loaded assemblies, then loads those of the application's folders.
        /// </summary>
        private static Type FindHubType(string hubName)
        {
            var type = FindHubType(hubName, AppDomain.CurrentDomain.GetAssemblies());
            if (type == null)
            {
                var folders = new[] { AppDomain.CurrentDomain.BaseDirectory }.Concat((AppDomain.CurrentDomain.RelativeSearchPath ?? string.Empty).Split(';').Where(x => x.Length > 0).Select(x => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, x)));
                var assemblies = folders.Where(System.IO.Directory.Exists).SelectMany(x => System.IO.Directory.GetFiles(x, "*.dll")).Select(x =>
                {
                    try { return Assembly.LoadFrom(x); }
                    catch (Exception) { return null; }
                }).Where(x => x != null).ToArray();
                type = FindHubType(hubName, assemblies);
            }
            if (type == null)
            {
                throw new ArgumentException("Unknown hub: " + hubName, nameof(hubName));
            }
            return type;
        }

        private static Type FindHubType(string hubName, IEnumerable<Assembly> assemblies)
        {
            return assemblies
                .SelectMany(a =>
                {
                    try { return a.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
                    catch (Exception) { return new Type[0]; }
                })
                .FirstOrDefault(t => typeof(Hub).IsAssignableFrom(t) && !t.IsAbstract && string.Equals(t.Name, hubName, StringComparison.OrdinalIgnoreCase));
        }

        private Hub CreateHub(Connection connection)
        {
            var hub = (Hub)Activator.CreateInstance(connection.HubType);
            hub.Context = connection.Context;
            hub.Clients = new ClientsProxy(this, connection.HubType, null);
            return hub;
        }

        private void Send(Type hubType, string connectionId, ClientMessage message)
        {
            Connection[] targets;
            lock (_connections)
            {
                targets = _connections.Where(c => c.Value.HubType == hubType && (connectionId == null || c.Key == connectionId)).Select(c => c.Value).ToArray();
            }

            foreach (var connection in targets)
            {
                lock (connection.Messages)
                {
                    connection.Messages.Enqueue(message);
                    Monitor.PulseAll(connection.Messages);
                }
            }
        }

        /// <summary>
        /// Any member call becomes a message to every connection of the hub, or to one connection
        /// once indexed by its id.
        /// </summary>
        private class ClientsProxy : DynamicObject
        {
            private readonly HubDispatcher _dispatcher;
            private readonly Type _hubType;
            private readonly string _connectionId;

            public ClientsProxy(HubDispatcher dispatcher, Type hubType, string connectionId)
            {
                _dispatcher = dispatcher;
                _hubType = hubType;
                _connectionId = connectionId;
            }

            public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
            {
                result = new ClientsProxy(_dispatcher, _hubType, indexes[0] as string);
                return true;
            }

            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                _dispatcher.Send(_hubType, _connectionId, new ClientMessage { Method = binder.Name, Args = args });
                result = Task.FromResult<object>(null);
                return true;
            }
        }
    }
}
