/*
 * The connection to a MiScreen screen maker (printer type "apollon"). It reaches the device
 * through the communicator its transport names and speaks a small command protocol (see the
 * README): ESC 's' asks the status (STX "firmware,serial,headTemperature,state" ETX), ESC 'd'
 * sets the density, ESC STX <x> <columns> <column bytes> ETX sends one image part, ESC ETX
 * closes the job, ESC 'm' <identifier> ETX performs a maintenance action; every command but the
 * status query is answered by ACK (NAK on refusal). The parts come from the image splitter.
 */
using Essential;
using Pipe;
using Print;
using Print.Device;
using System.IO.Ports;
using System.Text;
using WinRuntimeUsb;

namespace MiScreenConnect.Device {
	public class MiScreenDeviceConnection : DeviceConnection, IImageSplittable_px {
		// The device's USB ids are not in the repository: set them here.
		public const int UsbVendorIdentifier = 0x0000;
		public const int UsbProductIdentifier = 0x0000;
		public const int TcpPort = 9100;
		public static readonly string[] SerialDeviceNames = ["MiScreen"];
		public const int SerialBaudRate = 115200;

		enum State { Ready = 0, Busy = 1, HeadIsTooHot = 2 }

		public MiScreenDeviceConnection(DeviceDescriptor deviceDescriptor, TransportType transportType) : base(deviceDescriptor, transportType) {
			Communicator = transportType.Identifier switch {
				"usbprint" => new UsbPrintDeviceCommunicator(UsbVendorIdentifier, UsbProductIdentifier),
				"wifi" => new WiFiTcpDeviceCommunicator(TcpPort),
				"serial" => SerialPortDeviceCommunicator.FromDeviceName(SerialDeviceNames, SerialBaudRate, Parity.None),
				_ => new WinRuntimeUsbDeviceCommunicator(UsbVendorIdentifier, UsbProductIdentifier),
			};
		}

		public override async Task Print(PrintTask task, Progress progress, string customProgressTitle = null) {
			progress.Title = customProgressTitle ?? DeviceDescriptor.PrintProgressTitle;
			progress.IsCancellable = true;

			progress.SetLocalizedDescription(PrintProgressDescription.ProcessingImage);
			var bitmapInfos = await ((IImageSplittable_px)this).GenerateBitmaps_px(task, progress);
			ThrowIfCancelled(progress);

			progress.SetLocalizedDescription(PrintProgressDescription.CheckingPrinterStatus);
			await using var communicationContext = await OpenDevice(progress);
			switch ((await ReadStatus(communicationContext)).State) {
				case State.Busy:
					throw new ConnectionError.PrinterIsBusy();
				case State.HeadIsTooHot:
					throw new ConnectionError.HeadIsTooHighTemperature();
			}

			progress.SetLocalizedDescription(PrintProgressDescription.SettingParametersForScreenMaking);
			await communicationContext.Send([ESC, (byte)'d', (byte)(sbyte)task.DeviceSetting<int>("density")]);
			await WaitAck(communicationContext);

			foreach (var bitmapInfo in bitmapInfos) {
				ThrowIfCancelled(progress);
				progress.SetLocalizedDescription(PrintProgressDescription.SendingImageData);
				var x = (ushort)Math.Max(0, Math.Round(bitmapInfo.Location_px.X));
				var columnCount = (ushort)bitmapInfo.Bitmap.PixelWidth;
				await communicationContext.Send([ESC, STX, (byte)x, (byte)(x >> 8), (byte)columnCount, (byte)(columnCount >> 8)]);
				await ((IBlackWhiteSendable)this).SendBlackWhiteColumns(communicationContext, bitmapInfo.Bitmap, progress);
				await communicationContext.Send([ETX]);
				await WaitAck(communicationContext);
			}
			progress.SetLocalizedDescription(PrintProgressDescription.FinishingPrint);
			await communicationContext.Send([ESC, ETX]);
			await WaitAck(communicationContext);
		}

		public override async Task PerformMaintenanceAction(MaintenanceAction maintenanceAction, Progress progress) {
			progress.SetLocalizedDescription(PrintProgressDescription.SendingCommand);
			await using var communicationContext = await OpenDevice(progress);
			await communicationContext.Send([ESC, (byte)'m', .. Encoding.ASCII.GetBytes(maintenanceAction.Identifier), ETX]);
			await WaitAck(communicationContext);
		}

		public override async Task<IStatusElement[]> Cmd_GetStatusElements(DeviceCommunicationContext communicationContext) {
			var status = await ReadStatus(communicationContext);
			List<IStatusElement> elements = [
				new StatusElementTypes.Firmware(status.Firmware),
				new StatusElementTypes.Serial(status.Serial),
				new StatusElementTypes.HeadTemperature(status.HeadTemperature),
			];
			switch (status.State) {
				case State.Busy:
					elements.Add(new StatusElementTypes.Alert(new ConnectionError.PrinterIsBusy()));
					break;
				case State.HeadIsTooHot:
					elements.Add(new StatusElementTypes.Alert(new ConnectionError.HeadIsTooHighTemperature()));
					break;
			}
			return [.. elements];
		}

		/// <summary>Sends ESC 's' and reads the reply STX "firmware,serial,headTemperature,state" ETX.</summary>
		async Task<(string Firmware, string Serial, int HeadTemperature, State State)> ReadStatus(DeviceCommunicationContext communicationContext) {
			await communicationContext.Send([ESC, (byte)'s']);
			var reply = new List<byte>();
			for (int readCount = 0; readCount < 30 && !reply.Contains(ETX); readCount++) {
				reply.AddRange(await communicationContext.Read());
			}
			var start = reply.IndexOf(STX);
			var end = reply.IndexOf(ETX);
			var fields = (start >= 0 && end > start) ? Encoding.ASCII.GetString(reply.ToArray(), start + 1, end - start - 1).Split(',') : [];
			if (fields.Length != 4 || !int.TryParse(fields[2], out var headTemperature) || !int.TryParse(fields[3], out var state)) {
				throw new ConnectionError.CouldNotGetPrinterStatus();
			}
			return (fields[0], fields[1], headTemperature, (State)state);
		}

		static void ThrowIfCancelled(Progress progress) {
			if (progress.IsCancelled) {
				throw new OperationCanceledException();
			}
		}
	}
}
