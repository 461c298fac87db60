/*
 * Finds the single attached USB device that matches the vendor and product identifiers through
 * WinRT device enumeration, and opens it as a communication context. Open throws NoDevice when
 * nothing matches or the device cannot be opened, and MultipleDevicesFound when the match is
 * ambiguous.
 */
namespace WinRuntimeUsb
{
  using Essential;
  using MorseCode.ITask;
  using Pipe;
  using Windows.Devices.Enumeration;
  using Windows.Devices.Usb;

  public class WinRuntimeUsbDeviceCommunicator : DeviceCommunicator<WinRuntimeUsbDeviceCommunicationContext>
  {
    public int VendorIdentifier { get; private set; }
    public int ProductIdentifier { get; private set; }
    public WinRuntimeUsbDeviceCommunicator(int vendorIdentifier, int productIdentifier)
    {
      this.VendorIdentifier = vendorIdentifier;
      this.ProductIdentifier = productIdentifier;
    }

    public async ITask<WinRuntimeUsbDeviceCommunicationContext> Open(Progress progress)
    {
      // The identifiers are cast to uint to build the selector, so negative values wrap around.
      var collection = await DeviceInformation.FindAllAsync(UsbDevice.GetDeviceSelector((uint)this.VendorIdentifier, (uint)this.ProductIdentifier));
      foreach(var device in collection)
      {
        var deviceInstanceId = device.Properties["System.Devices.DeviceInstanceId"];
      }
      if(collection == null || collection.Count == 0)
      {
        throw new PipeError.NoDevice();
      }
      if(collection.Count > 1)
      {
        throw new PipeError.MultipleDevicesFound();
      }
      var usbDevice = await UsbDevice.FromIdAsync(collection[0].Id) ?? throw new PipeError.NoDevice(); // Null when the device is busy or access is denied.
      // The returned context owns the UsbDevice, and disposing the context releases the device.
      return new WinRuntimeUsbDeviceCommunicationContext(usbDevice);
    }
  }
}
