/*
 * Wraps a WinRT UsbDevice as a DeviceCommunicationContext that writes through the default
 * interface's first bulk-out pipe and reads from its first bulk-in pipe. The constructor fixes
 * both pipes once. Read and Send each build a temporary DataReader or DataWriter over the pipe's
 * stream and detach it before disposal, so the same pipe streams serve every later call. Both
 * dispose paths release the UsbDevice and null it, so a second disposal does nothing.
 */
namespace WinRuntimeUsb
{
  using System.Threading.Tasks;
  using Windows.Devices.Usb;
  using Pipe;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Runtime.InteropServices.WindowsRuntime;
  using Windows.Storage.Streams;

  public class WinRuntimeUsbDeviceCommunicationContext : DeviceCommunicationContext
  {
    private UsbDevice UsbDevice;
    private UsbBulkInPipe InPipe;
    private UsbBulkOutPipe OutPipe;

    public WinRuntimeUsbDeviceCommunicationContext(UsbDevice usbDevice)
    {
      this.UsbDevice = usbDevice;
      // Indexing [0] requires the default interface to expose at least one bulk-in and one
      // bulk-out pipe.
      this.InPipe = this.UsbDevice.DefaultInterface.BulkInPipes[0];
      this.OutPipe = this.UsbDevice.DefaultInterface.BulkOutPipes[0];
      // AutoClearStall has the USB stack clear a stalled in-endpoint instead of failing later
      // reads.
      this.InPipe.ReadOptions = UsbReadOptions.AutoClearStall;
    }

    public override async ValueTask DisposeAsync()
    {
      if(this.UsbDevice != null)
      {
        this.UsbDevice.Dispose();
        this.UsbDevice = null;
      }
    }

    protected override void Dispose(bool disposing)
    {
      if(disposing)
      {
        if(this.UsbDevice != null)
        {
          this.UsbDevice.Dispose();
          this.UsbDevice = null;
        }
      }
    }


    public async Task ClearReadPipeStall()
    {
      this.InPipe.FlushBuffer();
    }

    /// <summary>
    /// A null length reads one reply ended by a short packet. A positive length reads until at
    /// least that many bytes have arrived.
    /// </summary>
    public override async Task<byte[]> Read(int? length = null)
    {
      var reader = new DataReader(this.InPipe.InputStream) { InputStreamOptions = InputStreamOptions.Partial }; // LoadAsync completes as soon as a packet has arrived.
      try
      {
        if(length == 0)
        {
          return new byte[] { };
        }

        if(length is null)
        {
          var bytes = new List<byte>();
          while(true)
          {
            var count = await reader.LoadAsync(this.InPipe.EndpointDescriptor.MaxPacketSize);
            if(count > 0)
            {
              var buffer = reader.ReadBuffer(count);
              bytes.AddRange(buffer.ToArray());
              // With a MaxPacketSize of 64, a 100-byte reply loads as 64 then 36, and the 36-byte
              // packet returns all 100 bytes.
              if(count < this.InPipe.EndpointDescriptor.MaxPacketSize) // A short packet ends the device's reply.
              {
                return bytes.ToArray();
              }
            }
            else
            {
              // A reply whose size is an exact multiple of the packet size has no short packet, so
              // an empty load after data also ends it. Before any data arrives, the loop polls
              // every 100 ms.
              if(bytes.Count > 0)
              {
                return bytes.ToArray();
              }
              await Task.Delay(100);
            }
          }
        }

        var result = new byte[length.Value];
        var index = 0U;
        while(index < length.Value)
        {
          var count = await reader.LoadAsync(this.InPipe.EndpointDescriptor.MaxPacketSize);
          if(count > 0)
          {
            var buffer = reader.ReadBuffer(count);
            // The copy is clamped to the space left. For length 100 with two 64-byte packets, the
            // second packet copies 36 bytes, index reaches 128 and the loop ends, dropping the
            // extra 28 bytes.
            Array.Copy(buffer.ToArray(), 0, result, index, Math.Min(count, length.Value - index));
            index += count;
          }
          else
          {
            await Task.Delay(100);
          }
        }
        return result;
      }
      finally
      {
        reader.DetachStream(); // Disposing an attached reader would close the pipe's stream.
        reader.Dispose();
      }
    }

    public override async Task Send(IEnumerable<byte> bytes)
    {
      using(var writer = new DataWriter(this.OutPipe.OutputStream))
      {
        writer.WriteBytes(bytes.ToArray());
        await writer.StoreAsync();
        // Detaching before the using block disposes the writer keeps the pipe's output stream
        // open.
        writer.DetachStream();
      }
    }

  }
}
