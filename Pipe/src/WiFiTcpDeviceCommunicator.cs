/*
 * Talks TCP to a device reached over Wi-Fi, either at a given IPv4 address or at the gateway
 * address of the first working wireless interface. The context is built on a reopen handler that
 * disposes any old connection and connects anew. Read drains incoming data until the line goes
 * quiet, then reconnects. The communicator only stores the address or interface filter and builds
 * a context on each Open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Pipe;

public class WiFiTcpDeviceCommunicationContext : ReopenableDeviceCommunicationContext<StreamDeviceCommunicationContext<NetworkStream>> {
	/// <summary>
	/// Only interfaces that are wireless, pass the optional filter and are up are considered. The
	/// gateways of the first such interface with any non-empty gateway address are returned. If
	/// none qualify, an empty array is returned.
	/// </summary>
	static string[] GetWifiGatewayAddresses(Func<NetworkInterface, bool> checkNetworkInterfaceHandler) {
		var nicArray = NetworkInterface.GetAllNetworkInterfaces().Where((networkInterface) => networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);
		if (checkNetworkInterfaceHandler != null) {
			nicArray = nicArray.Where(checkNetworkInterfaceHandler);
		}
		nicArray = nicArray.Where((networkInterface) => networkInterface.OperationalStatus == OperationalStatus.Up);
		foreach (NetworkInterface nic in nicArray) {
			var array = nic.GetIPProperties().GatewayAddresses.Select((a) => a.Address.ToString()).Where((a) => !string.IsNullOrEmpty(a)).ToArray();
			if (array.Length > 0) {
				return array;
			}
		}
		return new string[0];
	}

	/// <summary>
	/// First throws on an empty array, and the catch turns that, or any other lookup failure, into
	/// NoWifiDevice.
	/// </summary>
	static string GetWifiGatewayAddressesOrThrow(Func<NetworkInterface, bool> checkNetworkInterfaceHandler) {
		try {
			return GetWifiGatewayAddresses(checkNetworkInterfaceHandler).First();
		} catch {
			throw new PipeError.NoWifiDevice();
		}
	}

	/// <summary>
	/// The returned handler accepts a null old context, as Read passes after closing it. On a
	/// failed connect it disposes both client and stream before rethrowing.
	/// </summary>
	static Func<StreamDeviceCommunicationContext<NetworkStream>, Task<StreamDeviceCommunicationContext<NetworkStream>>> MakeReopenHandler(int port, string ipAddress) {
		return new(async (StreamDeviceCommunicationContext<NetworkStream> old) => {
			if (old != null) {
				await old.DisposeAsync();
			}
			TcpClient? client = null;
			NetworkStream? stream = null;
			try {
				client = new(System.Net.Sockets.AddressFamily.InterNetwork) {
					ReceiveTimeout = 5000,
					SendTimeout = 5000,
					NoDelay = true
				};
				client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
				await client.ConnectAsync(ipAddress, port);
				stream = client.GetStream();
				return new StreamDeviceCommunicationContext<NetworkStream>(stream, client) {
					SendBufferSize = client.SendBufferSize,
				};
			} catch {
				client?.Dispose();
				if (stream != null) {
					await stream.DisposeAsync();
				}
				throw;
			}
		});
	}

	public WiFiTcpDeviceCommunicationContext(int port, string ipAddress) : base(MakeReopenHandler(port, ipAddress)) {
		ReopensBeforeSend = false;
	}

	/// <summary>
	/// The gateway is resolved here, before any connection, so a missing Wi-Fi gateway throws
	/// NoWifiDevice at construction.
	/// </summary>
	public WiFiTcpDeviceCommunicationContext(int port, Func<NetworkInterface, bool> checkNetworkInterfaceHandler) : this(port, GetWifiGatewayAddressesOrThrow(checkNetworkInterfaceHandler)) {
	}

	/// <summary>
	/// Length 0 returns an empty array, null reads until quiet, and any other length throws
	/// NotImplementedException.
	/// </summary>
	public override async Task<byte[]> Read(int? length = null) {
		if ((length ?? -1) == 0) {
			return new byte[0];
		}
		if (length == null) {
			var result = new List<byte>();
			// Received data resets the counter, so only empty reads use up the six tries. Before
			// any data arrives, each try waits 300 ms. After data, five empty reads in a row, each
			// followed by a 100 ms wait while nothing is available, end the loop. An exception on
			// the very first try is rethrown, while a later one stops the loop and keeps what was
			// read.
			for (int retryCount = 0; retryCount < 6; retryCount++) {
				try {
					var data = await base.Read();
					result.AddRange(data);
					if (data.Length != 0) {
						retryCount = 0;
					}
					if (result.Count == 0) {
						await Task.Delay(300);
						continue;
					}
					if (!Child!.Stream.DataAvailable) {
						await Task.Delay(100);
					}
				} catch {
					if (retryCount == 0) {
						throw;
					}
					break;
				}
			}
			// Every unbounded read ends by closing and reopening the connection, so the next call
			// works on a fresh socket.
			await CloseChild();
			Child = await ReopenHandler!(null!);
			return result.ToArray();
		} else {
			throw new NotImplementedException("WiFiTcpDeviceCommunicator.Read() must not have length argument.");
		}
	}
}

public class WiFiTcpDeviceCommunicator : DeviceCommunicator<WiFiTcpDeviceCommunicationContext> {
	/// <summary>
	/// A null Address means the gateway is looked up when Open runs.
	/// </summary>
	string Address;
	int Port;
	Func<NetworkInterface, bool> CheckNetworkInterfaceHandler;

	public WiFiTcpDeviceCommunicator(int port, string ipAddress) {
		Address = ipAddress;
		Port = port;
	}

	public WiFiTcpDeviceCommunicator(int port, Func<NetworkInterface, bool> checkNetworkInterfaceHandler = null) {
		Port = port;
		CheckNetworkInterfaceHandler = checkNetworkInterfaceHandler;
	}

	/// <summary>
	/// A new context is built on every call, so with no address the gateway lookup, and a possible
	/// NoWifiDevice, happens here.
	/// </summary>
	public async MorseCode.ITask.ITask<WiFiTcpDeviceCommunicationContext> Open(Essential.Progress progress) {
		if (Address == null) {
			return new(Port, CheckNetworkInterfaceHandler);
		} else {
			return new(Port, Address);
		}
	}
}
