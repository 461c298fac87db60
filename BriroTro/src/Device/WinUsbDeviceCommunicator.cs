using System;
using System.Linq;
using MadWizard.WinUSBNet;
using Microsoft.Win32;

namespace BriroTro.Device
{
    public class WinUsbDeviceCommunicator: DeviceCommunicator
    {
        int VendorIdentifier;
        int ProductIdentifier;

        USBDevice UsbDevice;
        USBInterface UsbInterface;

        public WinUsbDeviceCommunicator(int vendorIdentifier, int productIdentifier)
        {
            VendorIdentifier = vendorIdentifier;
            ProductIdentifier = productIdentifier;
        }
        
        public override void ClearReadPipeStall()
        {
            UsbInterface.InPipe.Flush();
        }

        public override void OpenDeviceAndPerformCommands(Action commands)
        {
            string deviceGUID = null;

            // retrieve GUID from Windows Registry
            try
            {
                // open key
                // get VID, PID from key
                using (var deviceKey = Registry.LocalMachine.OpenSubKey(string.Format(@"SYSTEM\CurrentControlSet\Enum\USB\VID_{0:X4}&PID_{1:X4}", VendorIdentifier, ProductIdentifier)))
                {
                    // if device sub key exists
                    if (deviceKey != null && deviceKey.SubKeyCount > 0)
                    {
                        using (var firstChildKey = deviceKey.OpenSubKey(deviceKey.GetSubKeyNames().First()))
                        {
                            // drill into child directory.
                            // find the subkey named "Device Parameters"
                            if (firstChildKey.GetSubKeyNames().Contains("Device Parameters"))
                            {
                                using (var deviceParameterKey = firstChildKey.OpenSubKey("Device Parameters"))
                                {
                                    // get GUID
                                    string[] guids;
                                    if ((guids = deviceParameterKey.GetValue("DeviceInterfaceGUIDs") as string[]) != null)
                                    {
                                        deviceGUID = guids.First();
                                        // if retrieved then return to outer function
                                    }
                                    else
                                    {
                                        throw new Exception(@"The key ""DeviceInterfaceGUIDs"" is missing.");
                                    }
                                }
                            }
                            else
                            {
                                throw new Exception(@"The key ""Device Parameters"" is missing.");
                            }
                        }
                    }
                    else
                    {
                        throw new Exception(@"Device is not found in the Registry.");
                    }
                }
            }
            catch (System.Security.SecurityException)
            {
                throw new Exception(@"Couldn't get the device info from the Registry because of security.");
            }
            catch (Exception)
            {
                throw new WinUsbError.DeviceIsNotFoundInRegistry();
            }

            // get USB device info matched with given VID, PID and GUID,
            var devices = USBDevice.GetDevices(deviceGUID);

            // if no device matched, throw
            USBDeviceInfo deviceInfo;
            try
            {
                deviceInfo = devices.First(
                    info => info.VID == VendorIdentifier && info.PID == ProductIdentifier);
            }
            catch
            {
                throw new DeviceError.NoDevice();
            }

            // if device matched, process device info with WinUSB driver.
            using (var device = new USBDevice(deviceInfo))
            {
                UsbDevice = device;
                // take first interface
                UsbInterface = UsbDevice.Interfaces.First();

                UsbInterface.InPipe.Policy.PipeTransferTimeout = 3000;
                UsbInterface.OutPipe.Policy.PipeTransferTimeout = 3000;
                // reset

                ClearReadPipeStall();
                Exception commandsError = null;
                try
                {
                    commands();
                }
                catch (Exception error)
                {
                    commandsError = error;
                }
                UsbInterface = null;
                UsbDevice = null;

                // throw handled errors again after setting nil to device object.
                if (commandsError != null) throw commandsError;
            }
        }

        public override byte[] Read(int length)
        {
            if (length == 0)
            {
                return new byte[0];
            }

            int bytesRead = 0;
            // It turns out that windows can only read 64 bytes at a time!  Any more and it returns an error.
            byte[] readBuffer = new byte[64];
            // get pipe
            var pipe = UsbInterface.InPipe;
            // make bytes buffer
            byte[] data = new byte[length];
            // get byte count removing sentBytes
            int bytesRemoved = length;

            // convert to bytes
            while (bytesRemoved > 0)
            {
                int chunkRead = pipe.Read(readBuffer, 0, Math.Min(readBuffer.Length, bytesRemoved));
                // if sent count is bigger than 0, add sent data to data area
                if (chunkRead > 0)
                {
                    Array.Copy(readBuffer, 0, data, bytesRead, chunkRead);
                    bytesRead += chunkRead;
                    bytesRemoved -= chunkRead;
                }
            }
            return data;
        }

        public override void Send(byte[] bytes)
        {
            UsbInterface.OutPipe.Write(bytes);
        }
    }
}
