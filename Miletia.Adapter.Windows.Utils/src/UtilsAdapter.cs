/*
 * Collects device identity data and picks the address the agent reports, and it turns the
 * framework's network-change notifications into the adapter's own debounced events. Identity
 * combines the hostname, a GUID built from the machine SID, hashable network adapters, WMI
 * hardware serials and any previous agent version stored in the registry. Address selection has
 * two paths. With a manager address, each up, non-loopback interface's unicast addresses are
 * probed with a UDP connect, with retries, under a shared cancellation source so that only one
 * probe runs at a time. Otherwise, or when probing finds nothing, the first IPv4 address on such
 * an interface is taken. Network events are subscribed at most once each through bound flags. Each
 * notification restarts a five-second one-shot timer, and the matching event is raised only when
 * that timer fires undisturbed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Miletia.Common;
using Miletia.Common.Adapter;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Inventory;
using Miletia.Common.Utils;
using Miletia.Common.Windows;

namespace Miletia.Adapter.Windows.Utils
{
	/// <summary>
	/// Tools for network
	/// </summary>
	[Guid("0a113aec-539a-4abd-8c72-926208f7408e")]
	[CompatiblePlatforms(PlatformID.Win32NT, PlatformID.Win32S, PlatformID.Win32Windows)]
	public partial class UtilsAdapter : IAdapterUtils, IAdapter, IAdapter<ICommand<IModelCommand>>
	{
		#region Events

		/// <inheritdoc />
		public event DeviceNetworkAddressChangedEventHandler DeviceNetworkAddressChanged;

		/// <inheritdoc />
		public event DeviceNetworkAvailabilityChangedEventHandler DeviceNetworkAvailabilityChanged;

		#endregion

		#region Properties

		/// <summary>
		/// Get the agent service link
		/// </summary>
		public IExecutor AgentService { get; private set; }

		#endregion

		#region Fields

		/// <summary>
		/// Set and cleared only under the matching bind lock, so a subscription to the framework
		/// event exists exactly when this flag is true.
		/// </summary>
		private bool _networkAvailabilityChangedBound;
		private readonly object _networkAvailabilityChangedBindLock = new object();
		private bool _networkAddressChangedBound;
		private readonly object _networkAddressChangedBindLock = new object();

		/// <summary>
		/// Quiet period a burst of framework notifications must leave before one adapter event is
		/// raised.
		/// </summary>
		private static readonly TimeSpan DEBOUNCE_DELAY = TimeSpan.FromSeconds(5);
		/// <summary>
		/// Static, so these counters are shared by every instance; they only number the timer
		/// threads for their names.
		/// </summary>
		private static int _networkAvailabilityChangedEventCounter = 0;
		private static int _networkAddressChangedEventCounter = 0;

		/// <summary>
		/// The pending one-shot timer for address changes, or null when none is waiting; read and
		/// replaced only under its debounce lock.
		/// </summary>
		private System.Threading.Timer _networkAddressChangedDebounceTimer = null;
		private readonly object _debounceNetworkAddressChangedLock = new object();

		private System.Threading.Timer _networkAvailabilityChangedDebounceTimer = null;
		private readonly object _debounceNetworkAvailabilityChangedLock = new object();
		/// <summary>
		/// Source for the manager check currently running, or null; a new managed lookup cancels it
		/// so only the latest check keeps probing.
		/// </summary>
		private System.Threading.CancellationTokenSource _checkingManagerConnectionCancellationToken = null;
		private readonly object _checkingManagerConnectionCancellationTokenLock = new object();

		#endregion

		#region Constructor

		/// <summary>
		/// Constructor
		/// </summary>
		public UtilsAdapter()
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public UtilsAdapter(IExecutor agentService) : this()
		{
			// The parameterless constructor leaves this null.
			AgentService = agentService;
		}

		#endregion

		#region Implementation IAdapter

		/// <inheritdoc />
		public bool IsAvailable()
		{
			// Reports availability unconditionally; no platform probing is done here.
			return true;
		}

		/// <summary>
		/// Get the previous agent version
		/// </summary>
		private Version GetPreviousAgentVersion()
		{
			// Returns null when neither registry location holds a usable value.
			Version previousVersion = null;
			// The WOW6432Node view is read first and the native key only when that yields no
			// string.
			string data = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\WOW6432Node\\MileTia", false)?.GetValue("PreviousAgentVersion") as string;
			if (data == null)
			{
				data = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\MileTia", false)?.GetValue("PreviousAgentVersion") as string;
			}
			// The value must be non-empty and contain a match of the pattern; the Version
			// constructor then does the actual parsing, so "2.3.1" becomes Version 2.3.1.
			if (!string.IsNullOrEmpty(data) && System.Text.RegularExpressions.Regex.IsMatch(data, "[0-9]+(?>.[0-9]+)+"))
			{
				previousVersion = new Version(data);
				Logger.GetLogger(this).Info(string.Format("The agent has been updated, previous agent version found: {0}", previousVersion));
			}
			return previousVersion;
		}

		/// <summary>
		/// Delete previous agent version key from registry
		/// </summary>
		public void DeletePreviousAgentVersion()
		{
			// Both locations are cleared because the lookup reads either one, and a leftover in
			// one view would still be reported as a previous version.
			UtilsRegistry.Delete(Microsoft.Win32.Registry.LocalMachine, "Software\\MileTia", "PreviousAgentVersion");
			UtilsRegistry.Delete(Microsoft.Win32.Registry.LocalMachine, "Software\\WOW6432Node\\MileTia", "PreviousAgentVersion");
		}
		
		/// <summary>
		/// Gets the hostname of the device. Agent would be associated with the corresponding device in the device inventory.
		/// 
		/// Indeed, SMBIOS sometimes contains hard coded values (for exemple "000-00-0000000" or system serial number on motherboards) and getting the SID on Active Directory might not be possible.
		/// Hostname would be used to match agents on a device to the device they've been installed on. So hostname must remain unchanged if the device is on or off an Active Directory.
		/// 
		/// Hostname is retrieved by the API : <see>https://msdn.microsoft.com/en-us/library/system.net.dns.gethostname(v=vs.110).aspx</see>
		/// If it can't be retrieved, the NETBIOS machine name is used instead.
		/// </summary>
		private string GetHostname()
		{
			string hostname = null;
			try
			{
				// Any failure here is logged and falls through to the NetBIOS name rather than
				// aborting identity generation.
				hostname = Dns.GetHostName();
			}
			catch (Exception ex)
			{
				Logger.GetLogger(this).Warn("Unable to get full hostname, use NETBIOS hostname instead", ex);
			}
			// An empty result is treated like a failure, so the caller always gets a non-empty
			// name when the machine name is set.
			return (string.IsNullOrEmpty(hostname)) ? Environment.MachineName : hostname;
		}

		/// <summary>
		/// Generates the device identity
		/// </summary>
		/// <returns>Device identity</returns>
		private IdentityModel GenerateIdentity()
		{
			// Hostname and SID are filled first; a SID that cannot be shaped into a GUID leaves
			// Guid.Empty.
			var identity = new IdentityModel
			{
				Hostname = GetHostname(),
				SecurityIdentifier = GetSecurityIdentifier()
			};
			var networkSearcher = new NetworkSearcher();
			var hashableAdapters = networkSearcher.GetHashableAdapters();
			// When the searcher returns null, NetworkCards is left unset rather than set to an
			// empty array.
			if (hashableAdapters != null)
			{
				// The array matches the adapter count exactly, and the Removable flag is added
				// with OR on top of Hardware or Software.
				identity.NetworkCards = new NetworkCard[hashableAdapters.Length];
				var i = 0;
				foreach (var hashableAdapter in hashableAdapters)
				{
					var nc = new NetworkCard
					{
						Name = hashableAdapter.Name,
						IPv4Address = hashableAdapter.IPv4Address,
						IPv6Address = hashableAdapter.IPv6Address,
						MacAddress = hashableAdapter.MACAddress,
						AdapterType = (hashableAdapter.HardwareAdapter ? NetworkCard.Type.Hardware : NetworkCard.Type.Software)
					};
					// A removable hardware adapter ends up as Hardware | Removable, so consumers
					// must test flags rather than compare equality.
					if (hashableAdapter.RemovableAdapter)
						nc.AdapterType = nc.AdapterType | NetworkCard.Type.Removable;
					identity.NetworkCards[i++] = nc;
				}
			}
			identity.Motherboard = UtilsWMI.GetMotherboardSerialNumber();
			identity.Bios = UtilsWMI.GetBiosSerialNumber();
			identity.DiskDrives = UtilsWMI.GetDiskDrivesInformation();
			identity.Computer = UtilsWMI.GetComputerInformation();
			// Read last, after the hardware data; it stays null on a fresh install.
			identity.PreviousAgentVersion = GetPreviousAgentVersion();
			return identity;
		}

		private Guid GetSecurityIdentifier()
		{
			Guid sid = Guid.Empty;
			Logger.GetLogger(this).Info("Get Security Identifier");
			// A domain SID such as S-1-5-21-111-222-333 splits into seven parts: S, 1, 5, 21, 111,
			// 222, 333; any other part count leaves Guid.Empty.
			var sids = UtilsWMI.GetSid().Value.Split('-');
			if (sids.Length == 7)
			{
				// For the example this gives "111222333". The last three parts are decimal digits,
				// which are also valid hex digits for the GUID.
				string identifier = string.Format("{0}{1}{2}", sids[4], sids[5], sids[6]);
				// Right-pads with zeros up to 32 characters, the digits-only GUID form; the loop
				// only pads and never truncates.
				for (int i = identifier.Length; i < 32; i++)
				{
					identifier += "0";
				}
				sid = new Guid(identifier);
				Logger.GetLogger(this).Info("Found SID : {0}", sid);
			}
			return sid;
		}

		#endregion

		#region Implementation IAdapterUtils

		/// <inheritdoc />
		public string GetIPv4Netmask(NetworkInterface network, IPAddress address)
		{
			var netmask = (string) null;
			// Takes the first IPv4 unicast entry, or the entry equal to address when one is given;
			// returns null when nothing matches, including an address absent from the interface.
			foreach (var info in network.GetIPProperties().UnicastAddresses)
			{
			    if (info.Address.AddressFamily != AddressFamily.InterNetwork)
                    continue;

                if (address != null && !address.Equals(info.Address))
                    continue;

                netmask = info.IPv4Mask.ToString();
			    break;
			}
			return netmask;
		}


		/// <inheritdoc />
		public void StartDeviceNetworkListener()
		{
			Logger.GetLogger(this).Info("Bind framework network events");
			// Unbinding before binding leaves exactly one subscription even when the listener is
			// started twice without a stop in between.
			UnbindNetworkAvailabilityChanged();
			BindNetworkAvailabilityChanged();
			UnbindNetworkAddressChanged();
			BindNetworkAddressChanged();
		}

        /// <summary>
        /// Unbind Network availability changed if it is bound
        /// </summary>
        private void UnbindNetworkAvailabilityChanged()
        {
            // The lock makes the check of the flag and the subscription change one step, so
            // concurrent start and stop calls cannot leave the flag and the actual subscription
            // out of step.
            lock (_networkAvailabilityChangedBindLock)
            {
                if (!_networkAvailabilityChangedBound)
                {
                    Logger.GetLogger(this).Info("Network availability changed framework event is not bound, skip unbind.");
                    return;
                }

                // Removing the handler matters: if it stayed subscribed, each framework
                // notification would run the debounce logic again after a later bind.
                NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
                _networkAvailabilityChangedBound = false;
                Logger.GetLogger(this).Info("Network availability changed framework event unbound.");
            }
        }

        /// <summary>
        /// Bind Network availability changed to raise DeviceNetworkAvailabilityChanged only once
        /// </summary>
        private void BindNetworkAvailabilityChanged()
        {
            lock (_networkAvailabilityChangedBindLock)
            {
                // Without this guard a second subscription would run the handler twice per
                // framework notification.
                if (_networkAvailabilityChangedBound)
                {
                    Logger.GetLogger(this).Info("Network availability changed framework event is already bound, skip bind.");
                    return;
                }

                NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
                _networkAvailabilityChangedBound = true;
                Logger.GetLogger(this).Info("Network availability changed framework event bound.");
            }
        }

        /// <summary>
        /// Unbind Network address changed if it is bound
        /// </summary>
        private void UnbindNetworkAddressChanged()
        {
            lock (_networkAddressChangedBindLock)
            {
                if (!_networkAddressChangedBound)
                {
                    Logger.GetLogger(this).Info("Network address changed framework event is not bound, skip unbind.");
                    return;
                }

                // Same flag-guarded removal as for availability, with its own lock so the two
                // events do not block each other.
                NetworkChange.NetworkAddressChanged -= NetworkAddressChanged;
                _networkAddressChangedBound = false;
                Logger.GetLogger(this).Info("Network address changed framework event unbound.");
            }
        }

        /// <summary>
        /// Bind Network address changed to raise DeviceNetworkAddressChanged only once
        /// </summary>
        private void BindNetworkAddressChanged()
        {
            lock (_networkAddressChangedBindLock)
            {
                if (_networkAddressChangedBound)
                {
                    Logger.GetLogger(this).Info("Network address changed framework event is already bound, skip bind.");
                    return;
                }

                // Only the flag set next to the subscription tells later unbinds that there is a
                // handler to remove.
                NetworkChange.NetworkAddressChanged += NetworkAddressChanged;
                _networkAddressChangedBound = true;
                Logger.GetLogger(this).Info("Network address changed framework event bound.");
            }
        }

        /// <inheritdoc />
        public void StopDeviceNetworkListener()
		{
			Logger.GetLogger(this).Info("Unbind framework network events");
			// The debounce timers are not touched here, so a timer already pending can still raise
			// its event after the stop.
			UnbindNetworkAvailabilityChanged();
            UnbindNetworkAddressChanged();
        }

        /// <inheritdoc />
        public bool GetIsNetworkAvailable()
		{
			// Delegates straight to the framework's system-wide check; no interface filtering is
			// applied.
			return NetworkInterface.GetIsNetworkAvailable();
		}

		/// <summary>
		/// Get the IP address of the current machine. The selection will depend whether the machine is managed or unmanaged
		/// </summary>
		/// <param name="ipAddress">IP address of the machine found</param>
		/// <param name="managerAddress">OpenAgent Manager address</param>
		public void SetAddress(out string ipAddress, string managerAddress = null)
		{
			string dnsAddress, netmask, networkAddress, physicalAddress;
			// Convenience form that runs the full lookup and discards every output except the IP
			// address.
			SetAddress(out ipAddress, out physicalAddress, out dnsAddress, out netmask, out networkAddress, managerAddress);
		}

		/// <inheritdoc />
		public void SetAddress(out string ipAddress, out string physicalAddress, out string dnsAddress, out string netmask, out string networkAddress, string managerAddress = null)
		{
			// A null or empty manager address selects the unmanaged path directly; otherwise the
			// managed path may still fall back to it.
			if (!string.IsNullOrEmpty(managerAddress))
			{
				SetAddressManaged(out ipAddress, out physicalAddress, out dnsAddress, out netmask, out networkAddress, managerAddress);
			}
			else
			{
				SetAddressUnManaged(out ipAddress, out physicalAddress, out dnsAddress, out netmask, out networkAddress);
			}
		}

		private void NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
		{
			// Captured per notification, so the event eventually raised carries the availability
			// of the last notification in a burst.
			var isAvailable = e.IsAvailable;
			lock (_debounceNetworkAvailabilityChangedLock)
			{
				// A pending timer means a burst is under way: it is dropped and the quiet period
				// starts again, so notifications at 0 s, 2 s and 3 s produce a single event at 8
				// s.
				if(_networkAvailabilityChangedDebounceTimer != null)
				{
					_networkAvailabilityChangedDebounceTimer.Dispose();
					_networkAvailabilityChangedDebounceTimer = null;
					Logger.GetLogger(this).Info($"Network availability change debounced, restart {DEBOUNCE_DELAY.Seconds} seconds debounce timer.");
				}
				else
				{
					Logger.GetLogger(this).Info($"Network availability change handled, start {DEBOUNCE_DELAY.Seconds} seconds debounce timer.");
				}
				Timer timer = null;
				// The local copy lets the callback recognise whether it is still the current timer
				// after the field has been replaced.
				_networkAvailabilityChangedDebounceTimer = timer = new Timer(_ =>
				{
					Miletia.Common.Utils.Utils.SetThreadName($"NetworkAvailabilityChangedTo_{(isAvailable ? "Available" : "Unavailable")}_{Interlocked.Increment(ref _networkAvailabilityChangedEventCounter)}");
					lock (_debounceNetworkAvailabilityChangedLock)
					{
						// Disposing a timer does not stop a callback that is already queued, so a
						// superseded callback can still run; this identity check makes it exit
						// without raising anything.
						if (_networkAvailabilityChangedDebounceTimer != timer)
							return;
						_networkAvailabilityChangedDebounceTimer.Dispose();
						_networkAvailabilityChangedDebounceTimer = null;
					}
					// The handler is copied and invoked outside the lock, so slow subscribers do
					// not hold up new notifications.
					var handler = DeviceNetworkAvailabilityChanged;
					if (handler == null)
						return;

					Logger.GetLogger(this).Info("Network availability changed event raised");
					// Raised on the timer's thread pool thread, not on the thread that received
					// the framework notification.
					handler.Invoke(this, new DisplayNetworkAvailabilityEventArgs()
					{
						IsAvailable = isAvailable
					});
				}, null, DEBOUNCE_DELAY, System.Threading.Timeout.InfiniteTimeSpan);
			}
		}

		private void NetworkAddressChanged(object sender, EventArgs e)
		{
			lock (_debounceNetworkAddressChangedLock)
			{
				// Same restart-on-each-notification scheme as availability, with its own timer and
				// lock so the two debounces run independently.
				if(_networkAddressChangedDebounceTimer != null)
				{
					_networkAddressChangedDebounceTimer.Dispose();
					_networkAddressChangedDebounceTimer = null;
					Logger.GetLogger(this).Info($"Network address change debounced, restart {DEBOUNCE_DELAY.Seconds} seconds debounce timer.");
				}
				else
				{
					Logger.GetLogger(this).Info($"Network address change handled, start {DEBOUNCE_DELAY.Seconds} seconds debounce timer.");
				}
				Timer timer = null;
				// One-shot timer: the infinite period means it fires once, DEBOUNCE_DELAY after
				// the last address notification.
				_networkAddressChangedDebounceTimer = timer = new Timer(_ =>
				{
					Miletia.Common.Utils.Utils.SetThreadName($"NetworkAddressChanged_{Interlocked.Increment(ref _networkAddressChangedEventCounter)}");
					lock (_debounceNetworkAddressChangedLock)
					{
						// Drops callbacks of timers that a later notification has already
						// replaced.
						if (_networkAddressChangedDebounceTimer != timer)
							return;
						_networkAddressChangedDebounceTimer.Dispose();
						_networkAddressChangedDebounceTimer = null;
					}
					var handler = DeviceNetworkAddressChanged;
					if (handler == null)
						return;

					Logger.GetLogger(this).Info("Network address changed event raised");
					// Forwards the framework's original event arguments unchanged.
					handler.Invoke(this, e);
				}, null, DEBOUNCE_DELAY, System.Threading.Timeout.InfiniteTimeSpan);
			}
		}

		private bool CheckUdpPort(IPAddress ipAddress, string target, int port, CancellationToken cancellationToken = default(CancellationToken))
		{
            if (ipAddress == null)
            {
                throw new ArgumentNullException(nameof(ipAddress));
            }
			Logger.GetLogger(this).Info($"Check UDP Connection to {target}:{port} from IP {ipAddress}");
			// Only IPv4 addresses are probed; IPv6 and other families return false without opening
			// a socket.
			if (ipAddress.AddressFamily != AddressFamily.InterNetwork)
			{
				Logger.GetLogger(this).Info($"UDP Connection - Ignore {ipAddress.AddressFamily}");
				return false;
			}
			bool result = false;
			// Port 0 lets the system choose the local port; binding to this address forces traffic
			// through its interface.
			IPEndPoint localEndPoint = new IPEndPoint(ipAddress, 0);
			try
			{
				using (UdpClient udpClient = new UdpClient(localEndPoint))
				{
					var clientToClose = udpClient;
					// Closing the client on cancellation is what interrupts a blocking Connect,
					// since Connect itself takes no token.
					using (var registration = cancellationToken.Register(() => clientToClose.Close()))
					{
						// A UDP connect sends no datagram: success shows the local address could
						// be bound and the target resolved and set as remote, not that anything
						// answers on the port.
						udpClient.Connect(target, port);
						cancellationToken.ThrowIfCancellationRequested();
						Logger.GetLogger(this).Info("UDP Connection - Successful");
						result = true;
					}
				}
			}
			catch (SocketException) when(cancellationToken.IsCancellationRequested)
			{
				cancellationToken.ThrowIfCancellationRequested();
			}
			catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
			{
				cancellationToken.ThrowIfCancellationRequested();
			}
			catch (Exception ex)
			{
				// Any other failure, such as an unresolvable target, is logged and reported as
				// false so the caller moves on to the next address.
				Logger.GetLogger(this).Error("UDP Connection - Failure", ex);
			}
			return result;
		}

		/// <summary>
		/// Set the OpenAgent address managed using trying to connect to OpenAgent Manager running for each network interface
		/// </summary>
		/// <param name="ipAddress">IP address of the machine found</param>
		/// <param name="physicalAddress">Phsycal address of the machine found</param>
		/// <param name="dnsAddress">IP address of the DNS server</param>
		/// <param name="netmask">Netmask IP address</param>
		/// <param name="networkAddress">Network IP address</param>
		/// <param name="managerAddress">OpenAgent Manager IP address</param>
		private void SetAddressManaged(out string ipAddress, out string physicalAddress, out string dnsAddress, out string netmask, out string networkAddress, string managerAddress)
		{
			#region Initialization

			//Initialize our string
			ipAddress = physicalAddress = dnsAddress = netmask = networkAddress = String.Empty;

			// Get interface addresses ip, physical, netmask, network
			Logger.GetLogger(null).Debug("Agent IS managed, manager on : {0}", managerAddress);
			// Counts failed passes; together with the loop condition this allows at most five
			// passes, each failed one followed by a 10-second wait.
			int i = 0;
			CancellationTokenSource checkingManagerConnectionCancellationToken;
			CancellationToken checkingManagerConnectionToken;
			// Cancelling the previous source makes an earlier call still probing or waiting throw
			// OperationCanceledException to its own caller.
			lock(_checkingManagerConnectionCancellationTokenLock)
			{
				if(_checkingManagerConnectionCancellationToken != null)
				{
					Logger.GetLogger(this).Info("Check UDP Connection - Check manager connection is already running, cancel previous check.");
					_checkingManagerConnectionCancellationToken.Cancel();
					_checkingManagerConnectionCancellationToken.Dispose();
					_checkingManagerConnectionCancellationToken = null;
				}
				// Kept both in the shared field, so later calls can cancel it, and in a local, so
				// this call can tell in finally whether it still owns the field.
				_checkingManagerConnectionCancellationToken = checkingManagerConnectionCancellationToken = new CancellationTokenSource();
				checkingManagerConnectionToken = checkingManagerConnectionCancellationToken.Token;
			}

			#endregion

			try
			{
				do
				{
					bool ipFound = false;
					#region Retrieve network interfaces

					try
					{
						foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
						{
							// Interfaces that are down and loopback interfaces are skipped, the
							// same filter the unmanaged path uses.
							if (network.OperationalStatus != OperationalStatus.Up || network.NetworkInterfaceType == NetworkInterfaceType.Loopback)
							{
								Logger.GetLogger(this).Debug($"Check UDP Connection - Ignore interface {network.Name} ({network.NetworkInterfaceType}): {network.OperationalStatus}");
								continue;
							}
							Logger.GetLogger(this).Info("Check UDP Connection - Try with interface " + network.Name);
							var ipProps = network.GetIPProperties();
							foreach (var unicastAddress in ipProps.UnicastAddresses)
							{
								// Only IPv4 addresses can succeed here, so a found address always
								// comes with an IPv4 mask.
								ipFound = CheckUdpPort(unicastAddress.Address, managerAddress, 1, checkingManagerConnectionToken);
								if(ipFound)
								{
									ipAddress = unicastAddress.Address.ToString();
									var phaddr = network.GetPhysicalAddress();
									physicalAddress = NetworkTools.MacAddress(phaddr);
									// DNS server of the same address family, or null when the
									// interface lists none of that family.
									dnsAddress = ipProps.DnsAddresses.FirstOrDefault(x => x.AddressFamily == unicastAddress.Address.AddressFamily)?.ToString();
									netmask = unicastAddress.IPv4Mask.ToString();
									// The network address is derived only for an IPv4 string;
									// otherwise it stays empty.
									if (!Miletia.Common.Utils.Utils.IsIPv4(ipAddress))
										break;
									networkAddress = NetworkTools.GetNetworkAddress(ipAddress, netmask);
									break;
								}
							}
							if(ipFound)
							{
								break;
							}
							Logger.GetLogger(this).Warn("Check UDP Connection - Trying next interface");
						}
					}
					catch (OperationCanceledException)
					{
						// Cancellation is rethrown so the generic handler below does not turn it
						// into a logged error and another retry.
						throw;
					}
					catch (Exception ex)
					{
						// Any other failure while enumerating ends this pass as not found and
						// falls into the retry wait.
						Logger.GetLogger(this).Error("Check UDP Connection - An error occurred while trying to retrieve the main network interface.", ex);
					}

					#endregion

					if (!ipFound)
					{
						if (i++ < 5)
						{
							Logger.GetLogger(this).Warn("Check UDP Connection - Wait 10 seconds before retry");
							try
							{
								// Waiting on the token lets a newer lookup cut the 10-second pause
								// short instead of blocking until it ends.
								System.Threading.Tasks.Task.Delay(10000, checkingManagerConnectionToken).Wait(checkingManagerConnectionToken);
							}
							catch (OperationCanceledException)
							{
								Logger.GetLogger(this).Info("Check UDP Connection - Checking manager connection cancelled while waiting.");
								throw;
							}
						}
					}
				} while (string.IsNullOrEmpty(ipAddress) && i < 5 && !checkingManagerConnectionCancellationToken.IsCancellationRequested);
				// Reached after success, after five failed passes, or when cancellation was seen
				// at the loop condition; the finally block decides about the fallback.
				return;
			}
			catch (OperationCanceledException)
			{
				Logger.GetLogger(this).Info("Check UDP Connection - Checking manager connection cancelled.");
				throw;
			}
			finally
			{
				lock(_checkingManagerConnectionCancellationTokenLock)
				{
					// A newer call may already have replaced the field with its own source; only
					// the owner clears it so that source stays cancellable.
					if(_checkingManagerConnectionCancellationToken == checkingManagerConnectionCancellationToken)
					{
						_checkingManagerConnectionCancellationToken = null;
					}
				}
				// Despite its name, this is true when nothing was found and no cancellation was
				// requested, which is the case that falls back to the first IPv4 interface.
				var checkManagerSucceedAndCancelNotRequested = !checkingManagerConnectionCancellationToken.IsCancellationRequested && string.IsNullOrEmpty(ipAddress);
				checkingManagerConnectionCancellationToken.Dispose();
				if(checkManagerSucceedAndCancelNotRequested)
				{
					// Overwrites the still-empty outputs; on cancellation the outputs stay empty
					// and the exception propagates.
					SetAddressUnManaged(out ipAddress, out physicalAddress, out dnsAddress, out netmask, out networkAddress);
				}
			}
		}

		/// <summary>
		/// Set the OpenAgent address unmanaged using ip, dns, mask and network settings of the first ethernet network interface
		/// </summary>
		/// <param name="ipAddress">IP address of the machine found</param>
		/// <param name="physicalAddress">Phsycal address of the machine found</param>
		/// <param name="dnsAddress">IP address of the DNS server</param>
		/// <param name="netmask">Netmask IP address</param>
		/// <param name="networkAddress">Network IP address</param>
		private void SetAddressUnManaged(out string ipAddress, out string physicalAddress, out string dnsAddress, out string netmask, out string networkAddress)
		{
			#region Initialization

			//Initialize our string
			ipAddress = physicalAddress = dnsAddress = netmask = networkAddress = String.Empty;

			Logger.GetLogger(null).Debug("Get the IP of the agent");

			//Get network addresses
			NetworkInterface[] network = NetworkInterface.GetAllNetworkInterfaces();
			// The logged count includes interfaces that the loop below skips.
			Logger.GetLogger(null).Debug("Found {0} interface(s)", network.Length);

			#endregion

			#region Retrieve physical address, ip and network addresses, and dns address

			Logger.GetLogger(null).Debug("Agent IS NOT managed");

			foreach (var netWork in network)
			{
				// Only interfaces that are up and not loopback are considered; they are tried in
				// the order the framework returns them.
				if (netWork.OperationalStatus == OperationalStatus.Up && netWork.NetworkInterfaceType != NetworkInterfaceType.Loopback)
				{
					var ipAddresses = netWork.GetIPProperties().UnicastAddresses;
					Logger.GetLogger(null).Info("Found {0} ip(s) for an interface", ipAddresses.Count);
					foreach (var ipAddr in ipAddresses)
					{
						string ip = ipAddr.Address.ToString();
						Logger.GetLogger(null).Info("Test ip {0}", ip);
						// The first IPv4 address on the interface wins; IPv6 entries are skipped.
						if (Miletia.Common.Utils.Utils.IsIPv4(ip))
						{
							ipAddress = ip;
							Logger.GetLogger(null).Info("Found the ip {0} for the agent", ipAddress);
							//Mac addr
							var phaddr = netWork.GetPhysicalAddress();
							physicalAddress = NetworkTools.MacAddress(phaddr);
							Logger.GetLogger(null).Info("Found mac address {0} for the agent", physicalAddress);
							//DNS addr
							var props = netWork.GetIPProperties();
							var dnsAddresses = props != null ? props.DnsAddresses : null;
							// Takes the first DNS server listed whatever its address family;
							// dnsAddress stays empty when none is listed.
							if (dnsAddresses != null && dnsAddresses.Count > 0 && dnsAddresses[0] != null)
							{
								dnsAddress = dnsAddresses[0].ToString();
								Logger.GetLogger(null).Info("Found dns address {0} for the agent", dnsAddress);
							}
							//Netmask
							if (ipAddr.IPv4Mask != null)
							{
								netmask = ipAddr.IPv4Mask.ToString();
							}
							break;
						}
					}
				}
				// Stops at the first interface that supplied an IPv4 address; if none does, every
				// output stays an empty string.
				if (!string.IsNullOrEmpty(ipAddress))
				{
					networkAddress = NetworkTools.GetNetworkAddress(ipAddress, netmask);
					break;
				}
			}

			#endregion
		}

		#endregion

		/// <inheritdoc />
		public string GetFrameworkVersion()
		{
			// Delegates to the shared Windows utilities, which determine the version.
			var utilsWindows = new Miletia.Common.Manager.Windows.Utils();
			return utilsWindows.GetFrameworkVersion();
		}
	}
}
