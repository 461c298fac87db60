/*
 * Defines an abstract printer connection that device-specific subclasses complete with print,
 * maintenance and status commands. It also supplies shared helpers to open the device, send a
 * large payload in chunks and wait for an ACK or NAK reply. GetStatus first gathers local facts
 * (time, model name, app version, operating system), then opens the device to append the elements
 * the device reports. A failure there becomes an Error element rather than an exception. Each
 * status element takes its label from the localization table by class name, and its display text
 * from the subclass's GetLocalizedValue.
 */
using Essential;
using Pipe;

namespace Print.Device;

public abstract class DeviceConnection(DeviceDescriptor deviceDescriptor, TransportType transportType) {
	public const byte ESC = 0x1b;

	public const byte STX = 0x02;
	public const byte ETX = 0x03;

	public const byte ACK = 0x06;
	public const byte NAK = 0x15;

	/// <summary>
	/// The constructor does not set this, so it must be assigned before OpenDevice or GetStatus
	/// runs, because OpenDevice calls it directly.
	/// </summary>
	public DeviceCommunicator<DeviceCommunicationContext> Communicator;

	public DeviceDescriptor DeviceDescriptor = deviceDescriptor;

	public abstract Task Print(PrintTask task, Essential.Progress progress, string customProgressTitle = null);

	public abstract Task PerformMaintenanceAction(MaintenanceAction maintenanceAction, Essential.Progress progress);

	public abstract Task<IStatusElement[]> Cmd_GetStatusElements(DeviceCommunicationContext communicationContext);

	public TransportType TransportType = transportType;

	public virtual async Task<DeviceCommunicationContext> OpenDevice(Essential.Progress progress)
	{
		await Task.Delay(300);
		return await Communicator.Open(progress);
	}

	public async Task<IStatusElement[]> GetStatus(Essential.Progress progress)
	{
		using var operatingSystemClass = new System.Management.ManagementClass("Win32_OperatingSystem");
		var processName = Essential.ApplicationType.Current.Name + $" (ver. {System.Reflection.Assembly.GetEntryAssembly().GetName().GetCleanedVersionText()})";
		using var operatingSystemsCollection = operatingSystemClass.GetInstances();
		var operatingSystems = operatingSystemsCollection.OfType<System.Management.ManagementObject>();

		var status = new List<IStatusElement>()
		{
			new StatusElementTypes.DateTime(DateTime.Now),
			new StatusElementTypes.ModelName(DeviceDescriptor.LocalizedName),
			new StatusElementTypes.App(processName),
		};

		// If the WMI query yields no instance, the runtime's OS version string is used instead.
		if (operatingSystems.TryGetFirst(out var operatingSystem))
		{
			// OfType<string> drops null or non-string property values, so a missing property is
			// simply left out of the space-joined text.
			var operatingSystemStringValues = new[] { "Caption", "OSArchitecture", "BuildNumber" }
				.Select<string, object>(key => operatingSystem[key]).OfType<string>();
			status.Add(new StatusElementTypes.OperatingSystem(string.Join(" ", operatingSystemStringValues)));
		}
		else
		{
			status.Add(new StatusElementTypes.OperatingSystem(Environment.OSVersion.VersionString));
		}

		try
		{
			// The context is disposed once the device's elements are read, including when reading
			// fails.
			using var communicationContext = await OpenDevice(progress);
			status.AddRange(await Cmd_GetStatusElements(communicationContext));
		}
		catch (Exception e) when (e as dynamic is not null)
		{
			// The error becomes a status entry, so callers still get the local elements even when
			// the device cannot be reached.
			status.Add(new StatusElementTypes.Error(e));
		}

		return [.. status];
	}

	/// <summary>
	/// Sends the payload in stride-sized fragments, counting progress in bytes and pausing 100 ms
	/// after each fragment. For example, with 2.5 MiB and the default 1 MiB stride it sends
	/// 1048576, 1048576 and 524288 bytes, and the next empty fragment ends the loop. An empty array
	/// sends nothing.
	/// </summary>
	public async Task SendLargeBytes(DeviceCommunicationContext communicationContext, byte[] bytes, Essential.Progress progress, int stride = 1048576)
	{
		progress.Kind = Essential.ProgressKind.Determinate;
		progress.TotalUnitCount = bytes.Length;
		progress.CompletedUnitCount = 0;

		var totalSentLength = 0;
		while (true)
		{
			var fragment = bytes.Skip(totalSentLength).Take(Math.Min(stride, bytes.Length - totalSentLength)).ToArray();

			if (fragment.Length == 0) break;
			await communicationContext.Send(fragment);

			totalSentLength += fragment.Length;
			progress.CompletedUnitCount = totalSentLength;

			await Task.Delay(100);
		}
	}

	/// <summary>
	/// Polls up to 30 times, 500 ms apart. It returns on an ACK first byte and throws
	/// ReceivedInvalidData on NAK or after 30 replies that are neither.
	/// </summary>
	public async Task WaitAck(DeviceCommunicationContext communicationContext)
	{
		byte[] receivedBytes = null;
		int tryCount = 0;

		while (tryCount < 30)
		{
			try
			{
				receivedBytes = await communicationContext.Read();
			}
			catch (PipeError.NoDevice e)
			{
				// Missing-device and reopen failures are rethrown at once and are not retried.
				throw e;
			}
			catch (PipeError.CouldNotReopen e)
			{
				throw e;
			}
			catch
			{
				// Any other read failure is retried, but the one on the last attempt is rethrown.
				if (tryCount == 29) throw;
				await Task.Delay(500);
				++tryCount;
				continue;
			}

			// An empty reply gives 0 here, matching neither case, so it only uses up an attempt.
			switch (receivedBytes.FirstOrDefault())
			{
				case ACK:
					Console.WriteLine("received ACK.");
					return;
				case NAK:
					var e = new ConnectionError.ReceivedInvalidData();
					Console.WriteLine($"received NAK!\n[\n{e.StackTrace}\n]");
					throw e;
			}

			await Task.Delay(500);
			++tryCount;
		}
		throw new ConnectionError.ReceivedInvalidData();
	}

	public interface IStatusElement
	{
		public static string ColonSeparator = ": ";
		string LocalizedValue { get; }
		string LocalizedLabel { get; }
	}
	public abstract class StatusElementBase<ValueType> : IStatusElement
	{
		public ValueType RawValue { get; }
		public string LocalizedValue { get; }
		public string LocalizedLabel { get; }

		/// <summary>
		/// GetType() gives the runtime subclass, so HeadTemperature looks up
		/// "DeviceStatusElement_Label_headTemperature".
		/// </summary>
		public StatusElementBase(ValueType value)
		{
			RawValue = value;
			LocalizedValue = GetLocalizedValue(value);
			LocalizedLabel = LocalizableTable.PrintModel["DeviceStatusElement_Label_" + GetType().Name.ToFirstCharacterLower()];
		}
		public abstract string GetLocalizedValue(ValueType value);
	}

	/// <summary>
	/// Used only as a container for the element classes. Its nested DateTime hides System.DateTime,
	/// which is why that type is written out in full.
	/// </summary>
	public struct StatusElementTypes
	{
		public class DateTime(System.DateTime value) : StatusElementBase<System.DateTime>(value)
		{
			/// <summary>
			/// "F" is the full date and long time pattern of the current culture.
			/// </summary>
			public override string GetLocalizedValue(System.DateTime value) => value.ToString("F");
		}

		public class App(string value) : StatusElementBase<string>(value)
		{
			public override string GetLocalizedValue(string value) => value;
		}

		public class OperatingSystem(string value) : StatusElementBase<string>(value)
		{
			public override string GetLocalizedValue(string value) => value;
		}

		public class Error(Exception value) : StatusElementBase<Exception>(value)
		{
			public override string GetLocalizedValue(Exception value)
			{
				// The message, plus the recovery suggestion for Essential.Error, is each quoted,
				// with empty ones dropped. A message "Timeout" with an empty suggestion yields
				// "\"Timeout\"".
				List<string> messages = new() { (value as dynamic).Message };
				if (value is Essential.Error error) messages.Add(error.RecoverySuggestion);
				return string.Join(" ", messages.Where(text => !string.IsNullOrEmpty(text)).Select(text => $"\"{text}\""));
			}
		}

		/// <summary>
		/// Same text as Error, but its own class name gives it a separate label.
		/// </summary>
		public class Alert(Exception value) : Error(value);

		public class ModelName(string value) : StatusElementBase<string>(value)
		{
			public override string GetLocalizedValue(string value) => value;
		}

		public class Firmware(string value) : StatusElementBase<string>(value)
		{
			public override string GetLocalizedValue(string value) => value;
		}

		public class Serial(string value) : StatusElementBase<string>(value)
		{
			public override string GetLocalizedValue(string value) => value;
		}

		public class HeadTemperature(int value) : StatusElementBase<int>(value)
		{
			public override string GetLocalizedValue(int value) => $"{value} ℃";
		}

		public class FoilTemperature(int value) : StatusElementBase<int>(value)
		{
			public override string GetLocalizedValue(int value) => $"{value} ℃";
		}

		public class MotorTemperature(int value) : StatusElementBase<int>(value)
		{
			public override string GetLocalizedValue(int value) => $"{value} ℃";
		}

		public class InkStatus(string value) : StatusElementBase<string>(value)
		{
			public override string GetLocalizedValue(string value) => value;
		}

		public class ColorInkStatus(string value) : StatusElementBase<string>(value)
		{
			public override string GetLocalizedValue(string value) => value;
		}

		public class BlackInkStatus(string value) : StatusElementBase<string>(value)
		{
			public override string GetLocalizedValue(string value) => value;
		}

		public abstract class RemainingInkBase(double value) : StatusElementBase<double>(value)
		{
			public override string GetLocalizedValue(double value)
			{
				// For values from 0 to 1 the bar has ten cells. For example, 0.47 gives
				// Math.Round(4.7) = 5 filled and 5 empty cells, shown with "47 %".
				var solidSquareCount = (int)Math.Round(value / 0.1);
				var squaresText = string.Join(null, Enumerable.Repeat("▮", solidSquareCount).Concat(Enumerable.Repeat("▯", 10 - solidSquareCount)));
				return $"[{squaresText}]   {Math.Round(value * 100)} %";
			}
		}

		/// <summary>
		/// These three subclasses share the bar formatting and differ only in the label their class
		/// name selects.
		/// </summary>
		public class RemainingInk(double value) : RemainingInkBase(value);

		public class RemainingColorInk(double value) : RemainingInkBase(value);

		public class RemainingBlackInk(double value) : RemainingInkBase(value);
	}
}
