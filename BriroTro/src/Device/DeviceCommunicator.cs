/*
 * Abstract device link whose subclasses open a device, run a command callback, and send, read or
 * flush data; Sleep is shared.
 */
using System;

namespace BriroTro.Device
{
    public abstract class DeviceCommunicator
    {
        public abstract void OpenDeviceAndPerformCommands(Action commands);
        public abstract void ClearReadPipeStall();
        public abstract void Send(byte[] bytes);
        public abstract byte[] Read(int length);

        public void Sleep(double seconds)
        {
            // Rounds to whole milliseconds, so 1.5 seconds sleeps 1500 ms and 0.0004 seconds
            // sleeps 0 ms.
            System.Threading.Thread.Sleep((int)Math.Round(seconds * 1000));
        }
    }
}
