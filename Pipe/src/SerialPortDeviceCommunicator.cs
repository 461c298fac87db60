/*
 * Finds serial ports whose device names start with caller-given prefixes and opens a SerialPort
 * with three-second read and write timeouts. It can also open a fixed port by name. The lookup
 * queries WMI twice: the Win32_SerialPort class and then the Win32_PnPEntity class. FromDeviceName
 * runs that lookup inside the port factory, so it happens again on every Open and not when the
 * communicator is built.
 */
using Essential;
using MorseCode.ITask;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace Pipe;

static class SerialPortUtility {
	[System.Runtime.InteropServices.DllImport("Kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
	public static extern bool SetCommMask(Microsoft.Win32.SafeHandles.SafeFileHandle hFile, int dwEvtMask);

	/// <summary>
	/// Ports come from Win32_SerialPort first, then from Win32_PnPEntity, so one port can be
	/// yielded twice. An empty deviceNames array yields nothing.
	/// </summary>
	public static IEnumerable<string> GetPreferredSerialPortNames(string[] deviceNames) {
		using var serialPortClass = new ManagementClass("Win32_SerialPort");
		using var serialPorts = serialPortClass.GetInstances();
		foreach (ManagementBaseObject info in serialPorts) {
			var deviceID = info.GetPropertyValue("DeviceID") as string;
			if (deviceID != null) {
				var name = info.GetPropertyValue("Name") as string;
				if (name != null && deviceNames.Any(name.StartsWith)) {
					yield return deviceID;
				}
			}
		}

		using var pnpEntityClass = new ManagementClass("Win32_PnPEntity");
		using var pnpEntities = pnpEntityClass.GetInstances();
		foreach (ManagementBaseObject obj in pnpEntities) {
			var name = obj.GetPropertyValue("Name") as string;
			if (name != null && deviceNames.Any(name.StartsWith)) {
				// The pattern is anchored at both ends, so "USB Serial Device (COM3)" gives group
				// 2 "COM3", while a name with text after the parenthesis is skipped.
				var regex = new Regex(@"^(.+) \((COM[0-9]+)\)$");
				var matches = regex.Matches(name);
				if (matches.Any()) {
					yield return matches.First().Groups[2].Value;
				}
			}
		}
	}
}

public class SerialPortDeviceCommunicator : DeviceCommunicator<StreamDeviceCommunicationContext<Stream>> {
	Func<SerialPort> SerialPortFactory;

	public static SerialPortDeviceCommunicator FromDeviceName(IEnumerable<string> deviceNames, int baudRate, Parity parity, int dataBits = 8, StopBits stopBits = StopBits.One) {
		// The names are copied into an array once, so later calls of the factory do not enumerate
		// the caller's sequence again.
		var deviceNames_array = deviceNames.ToArray();

		return new(() => {
			var array = SerialPortUtility.GetPreferredSerialPortNames(deviceNames_array).Distinct().ToArray(); // Can return same device name twice.

			// No matching port throws NoDevice. Two or more distinct ports throw
			// MultipleDevicesFound. Only an exact single match is opened, with no prompt to
			// choose.
			switch (array.Length) {
				case 0:
					throw new PipeError.NoDevice();
				case 1:
					return new SerialPort(array[0], baudRate, parity, dataBits, stopBits);
				default:
					throw new PipeError.MultipleDevicesFound();
			}
		});
	}

	public SerialPortDeviceCommunicator(Func<SerialPort> serialPortFactory) {
		SerialPortFactory = serialPortFactory;
	}

	public SerialPortDeviceCommunicator(string portName, int baudRate, Parity parity, int dataBits = 8, StopBits stopBits = StopBits.One) {
		SerialPortFactory = () => new SerialPort(portName, baudRate, parity, dataBits, stopBits);
	}

	/// <summary>
	/// Each call takes a new SerialPort from the factory. The timeouts are set before Open.
	/// </summary>
	public async ITask<StreamDeviceCommunicationContext<Stream>> Open(Progress progress) {
		var serialPort = SerialPortFactory();
		serialPort.ReadTimeout = 3000;
		serialPort.WriteTimeout = 3000;
		serialPort.Open();

		var stream = serialPort.BaseStream;
		// The comm mask is set only if the base stream has a non-public "_handle" field holding a
		// SafeFileHandle. If it does not, the stream is returned with no mask.
		if (stream.GetType().GetField("_handle", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(stream) is Microsoft.Win32.SafeHandles.SafeFileHandle handle) {
			const int EV_BREAK = 0x0040;
			const int EV_CTS = 0x0008;
			const int EV_DSR = 0x0010;
			const int EV_ERR = 0x0080;
			const int EV_RING = 0x0100;
			const int EV_RLSD = 0x0020;
			const int EV_RXCHAR = 0x0001;
			SerialPortUtility.SetCommMask(handle, EV_RXCHAR | EV_CTS | EV_DSR | EV_RLSD | EV_BREAK | EV_ERR | EV_RING); // This call set a mask on the SerialPort to interrupt the new SerialPort.BaseStream.BeginRead() event.
		}

		return new(stream, serialPort);
	}
}
