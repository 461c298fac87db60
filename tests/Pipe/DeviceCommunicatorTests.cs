/*
 * Pipe's communicators against devices on this machine: a loopback TCP listener for Wi-Fi, a socat pseudo-terminal
 * pair for the serial port, and an in-memory child for the reopenable context.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using Pipe;
using Xunit;

namespace Tests.Pipe;

public class DeviceCommunicatorTests
{
	[Fact]
	public async Task WiFiExchangesBytesAndReconnectsAfterEachAnswer()
	{
		// Port 0 lets the system pick a free port, which is read back from LocalEndpoint when the
		// communicator is made.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		// The loop runs until listener.Stop makes the pending accept throw, which ends the
		// discarded task.
		_ = Task.Run(async () => {
			while (true) {
				using var client = await listener.AcceptTcpClientAsync();
				var stream = client.GetStream();
				var buffer = new byte[16];
				var count = await stream.ReadAsync(buffer);
				if (count > 0) {
					await stream.WriteAsync((byte[])[0x06, .. buffer[..count]]); // ACK, the request echoed, then close: a second exchange needs a new connection
				}
			}
		});
		try {
			DeviceCommunicator<DeviceCommunicationContext> communicator = new WiFiTcpDeviceCommunicator(((IPEndPoint)listener.LocalEndpoint).Port, "127.0.0.1");
			await using var context = await communicator.Open(null!);
			await context.Send([1, 2, 3]);
			Assert.Equal([0x06, 1, 2, 3], await context.Read());
			// The server closed the first connection, so getting [0x06, 4] back shows the context
			// opened a new one for this send.
			await context.Send([4]);
			Assert.Equal([0x06, 4], await context.Read());
		} finally {
			listener.Stop();
		}
	}

	[Fact]
	public async Task WiFiWithoutAWirelessInterfaceGivesNoWifiDevice()
	{
		// The second argument reports no wireless interface, so Open fails before trying any
		// connection.
		var error = await Assert.ThrowsAsync<PipeError.NoWifiDevice>(async () => await new WiFiTcpDeviceCommunicator(9100, _ => false).Open(null!));
		Assert.DoesNotContain("pipe error", error.Message);
	}

	[Fact]
	public async Task SerialPortExchangesBytesAndItsReadsTimeOut()
	{
		var folder = Directory.CreateTempSubdirectory().FullName;
		string app = Path.Combine(folder, "app"), device = Path.Combine(folder, "device");
		// socat joins two raw pseudo-terminals with echo off and links them at the two paths. One
		// end serves the communicator and the other plays the device.
		using var socat = Process.Start("socat", $"pty,raw,echo=0,link={app} pty,raw,echo=0,link={device}");
		try {
			// The links appear asynchronously, so the test waits up to 50 × 100 ms = 5 s for both.
			for (var i = 0; i < 50 && !(File.Exists(app) && File.Exists(device)); i++) {
				await Task.Delay(100);
			}
			using var devicePort = new SerialPort(device, 115200) { ReadTimeout = 3000 };
			devicePort.Open();
			await using var context = await new SerialPortDeviceCommunicator(app, 115200, Parity.None).Open(null!);
			await context.Send([0x1b, (byte)'S']);
			var request = new byte[2];
			// A serial Read may return fewer bytes than asked for, so the loop reads until both
			// request bytes have arrived.
			for (var count = 0; count < 2;) {
				count += devicePort.Read(request, count, 2 - count);
			}
			Assert.Equal([0x1b, (byte)'S'], request);
			devicePort.Write([0x06, 1, 2, 3], 0, 4);
			// Reads take a byte count, so the four written bytes are taken as 1 + 3.
			Assert.Equal([0x06], await context.Read(1));
			Assert.Equal([1, 2, 3], await context.Read(3));
			// With nothing pending, a further read ends in TimeoutException.
			await Assert.ThrowsAsync<TimeoutException>(() => context.Read(1));
		} finally {
			socat.Kill();
			Directory.Delete(folder, true);
		}
	}

	[Fact]
	public async Task TheReopenableContextReopensItsChildBeforeEachSendAndAFailedReopenGivesCouldNotReopen()
	{
		var streams = new List<MemoryStream>();
		var fails = false;
		// The factory receives the previous child, or null on the first call. It disposes that
		// child and returns a new one backed by a memory stream, or throws once fails is set.
		using var context = new ReopenableDeviceCommunicationContext<StreamDeviceCommunicationContext<MemoryStream>>(async (old) => {
			old?.Dispose();
			if (fails) {
				throw new IOException();
			}
			streams.Add(new MemoryStream());
			return new(streams[^1], null);
		});
		// Each Send reopens first, so two sends create two children.
		await context.Send([1]);
		await context.Send([2, 3]);
		Assert.Equal(2, streams.Count);
		Assert.False(streams[0].CanRead); // the first child was disposed by the reopen
		Assert.Equal([2, 3], streams[1].ToArray());
		// Rewinding the second stream lets Read see the bytes that Send wrote into it.
		streams[1].Position = 0;
		Assert.Equal([2, 3], await context.Read(2)); // reads stay on the open child
		Assert.Equal(2, streams.Count);
		fails = true;
		// The IOException thrown by the factory surfaces as PipeError.CouldNotReopen.
		await Assert.ThrowsAsync<PipeError.CouldNotReopen>(() => context.Send([4]));
	}
}
