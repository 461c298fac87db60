/*
 * Opens a USB printing-class device matched by vendor and product identifier as a FileStream. If
 * several devices match, it asks the user through a progress alert which one to use. Cancelling
 * the alert throws OperationCanceledException.
 */
using Essential;
using MorseCode.ITask;
using System;
using System.IO;
using System.Linq;

namespace Pipe;

public class UsbPrintDeviceCommunicator : DeviceCommunicator<StreamDeviceCommunicationContext<FileStream>> {
	public int VendorIdentifier { get; private set; }
	public int ProductIdentifier { get; private set; }

	public UsbPrintDeviceCommunicator(int vendorIdentifier, int productIdentifier) {
		VendorIdentifier = vendorIdentifier;
		ProductIdentifier = productIdentifier;
	}

	public async ITask<StreamDeviceCommunicationContext<FileStream>> Open(Progress progress) {
		// Sorting by FilePath keeps the button order steady, and the first device becomes the
		// default button.
		var deviceInfos = UsbDeviceEnumerator.GetDeviceInfos(UsbClassGuids.UsbPrint).Where((info) => info.VendorIdentifier == VendorIdentifier && info.ProductIdentifier == ProductIdentifier).OrderBy((info) => info.FilePath).ToArray();
		string filePath;
		#pragma warning disable IDE0072 // Add missing cases
		switch (deviceInfos.Length) {
			case 0:
				throw new PipeError.NoDevice();
			case 1:
				filePath = deviceInfos[0].FilePath;
				break;
			default:
				// Each button is labelled with the device's last four serial digits, or "Device
				// _1", "Device _2" and so on. Its identifier is the device file path, which the
				// chosen result hands back.
				var result = await progress.PresentAlert(new("Multiple Devices Found", "Choose a device to connect.", "", "", null) {
					Buttons = deviceInfos.Select((info, i) => new Alert.Button {
						Header = (deviceInfos[i].SerialLastFourDigits ?? $"Device _{i + 1}"),
						Identifier = info.FilePath,
						IsDefault = (i == 0)
					}).Append(Alert.Button.CancelButton).ToArray()
				});
				if (result.IsCancel) {
					throw new OperationCanceledException();
				}
				filePath = result.Identifier;
				break;
		}
		#pragma warning restore IDE0072 // Add missing cases

		int fileName = 0;
		// The path gets a backslash and "0" appended. For example, a device path P opens as P\0.
		var path = filePath + @"\" + fileName.ToString();
		// The file is created with the shared receiving buffer size, and no owner object is passed
		// to the context.
		return new(File.Create(path, StreamDeviceCommunicationContext<FileStream>.ReceivingBufferSize, FileOptions.None), null);
	}
}
