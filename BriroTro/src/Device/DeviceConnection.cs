/*
 * Base for talking to a print device through a DeviceCommunicator, plus localized progress and
 * status labels. Device work runs inside OpenDeviceAndPerformCommands, which wraps the commands in
 * the communicator's open-device call or runs them directly when there is no communicator. The
 * async form runs that on a pool task and posts the outcome to the UI dispatcher. GetStatus
 * combines the subclass's _GetStatusElements with time, model, app and OS rows. WaitAck and
 * SendImageColumns carry the byte protocol: the first polls single bytes for ACK or NAK, the
 * second packs a bitmap into head-height bit columns and sends them in chunks while updating a
 * Progress on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DocumentKit;

namespace BriroTro.Device
{
#pragma warning disable 0168
    /// <summary>
    /// Names one printing step; LocalizedDescription looks up "PrintProgress_" plus the name in the
    /// main table, so Printing reads the entry PrintProgress_Printing.
    /// </summary>
    public struct PrintProgressType
    {
        string Name { get; }
        /// <summary>
        /// The constructor is private, so the static fields are the only named values;
        /// default(PrintProgressType) has a null Name, and its lookup key is the bare prefix.
        /// </summary>
        PrintProgressType(string name) { Name = name; }
        public string LocalizedDescription { get { return LocalizableTable.Main["PrintProgress_" + Name]; } }

        public static PrintProgressType ProcessingImage = new PrintProgressType("ProcessingImage");
        public static PrintProgressType SendingImageData = new PrintProgressType("SendingImageData");
        public static PrintProgressType SendingRemainingImageData = new PrintProgressType("SendingRemainingImageData");
        public static PrintProgressType PreparingForScreenMaking = new PrintProgressType("PreparingForScreenMaking");
        public static PrintProgressType PreparingDataForImage = new PrintProgressType("PreparingDataForImage");
        public static PrintProgressType CheckingPrinterStatus = new PrintProgressType("CheckingPrinterStatus");
        public static PrintProgressType SettingParametersForScreenMaking = new PrintProgressType("SettingParametersForScreenMaking");
        public static PrintProgressType SettingParametersForPrint = new PrintProgressType("SettingParametersForPrint");
        public static PrintProgressType MovingPrintHead = new PrintProgressType("MovingPrintHead");
        public static PrintProgressType FinishingPrint = new PrintProgressType("FinishingPrint");
        public static PrintProgressType ImageDataSendingCompleted = new PrintProgressType("ImageDataSendingCompleted");
        public static PrintProgressType StartingPrint = new PrintProgressType("StartingPrint");
        public static PrintProgressType Printing = new PrintProgressType("Printing");
        public static PrintProgressType PreparingForPrint = new PrintProgressType("PreparingForPrint");
        public static PrintProgressType StartingScreenMaking = new PrintProgressType("StartingScreenMaking");
        public static PrintProgressType WorkingScreenMaking = new PrintProgressType("WorkingScreenMaking");
        public static PrintProgressType SendingCommand = new PrintProgressType("SendingCommand");
    }

    static class PrintProgress
    {
        /// <summary>
        /// Lets a caller write
        /// progress.SetLocalizedDescription(PrintProgressType.SendingImageData); the text is looked
        /// up at the moment of the call and stored on the Progress.
        /// </summary>
        public static void SetLocalizedDescription(this Progress progress, PrintProgressType type)
        {
            progress.LocalizedDescription = type.LocalizedDescription;
        }
    }

    /// <summary>
    /// Subclasses supply Print, which returns a Progress and reports through completionHandler, and
    /// _GetStatusElements; DeviceDescriptor gives the head geometry and Communicator the transport.
    /// </summary>
    public abstract class DeviceConnection
    {
        public class StatusElement
        {
            public string LocalizedValue { get; }
            public enum ElementKey
            {
                dateTime,
                app,
                error,
                modelName,
                headTemperature,
                foilTemperature,
                motorTemperature,
                operatingSystem,
                firmware,
                serial
            }
            public ElementKey Key { get; }
            /// <summary>
            /// The key's enum name is used exactly as written, so headTemperature reads the entry
            /// DeviceStatusElement_Label_headTemperature.
            /// </summary>
            public string LocalizedLabel { get { return LocalizableTable.Main["DeviceStatusElement_Label_" + Key.ToString()]; } }

            public StatusElement(ElementKey key, string localizedValue)
            {
                Key = key;
                LocalizedValue = localizedValue;
            }

            public static string ColonSeparator = ": ";
        }

        /// <summary>
        /// SendImageColumns reads each flag on its own. ReverseRows keeps image rows in head order
        /// instead of mirroring them, ReverseRowBits puts the first row of each byte in bit 7
        /// instead of bit 0, and ReverseColumns sends the rightmost column first.
        /// </summary>
        [Flags]
        public enum ColumnsSendingOption
        {
            ReverseRows = 0b0001,
            ReverseRowBits = 0b0010,
            ReverseColumns = 0b0100
        }

        /// <summary>
        /// OpenDeviceAndPerformCommands accepts null here, but Sleep, SendBytes, ReadBytes and
        /// ClearReadPipeStall dereference it directly, so those need it set.
        /// </summary>
        public DeviceCommunicator Communicator;

        public DeviceDescriptor DeviceDescriptor;

        /// <summary>
        /// Protocol control bytes; WaitAck compares the first byte read against ACK and NAK.
        /// </summary>
        public const byte ESC = 0x1B;
        public const byte STX = 0x02;
        public const byte ETX = 0x03;
        public const byte ACK = 0x06;
        public const byte NAK = 0x15;

        public DeviceConnection(DeviceDescriptor deviceDescriptor)
        {
            DeviceDescriptor = deviceDescriptor;
        }

        /// <summary>
        /// With no communicator the commands simply run on the calling thread, and their exceptions
        /// reach the caller.
        /// </summary>
        public void OpenDeviceAndPerformCommands(Action commands)
        {
            if (Communicator == null)
            {
                commands();
            }
            else
            {
            Communicator.OpenDeviceAndPerformCommands(()=>{commands();});
            }
        }

        /// <summary>
        /// Runs the commands on a pool task and returns without waiting. The result is posted to
        /// the UI thread at Background priority: success gives (true, null), an
        /// OperationCanceledException gives (false, null), and any other exception gives (false,
        /// that exception). A null completionHandler drops the result.
        /// </summary>
        public void OpenDeviceAndPerformCommandsAsync(Action commands, Action<bool, Exception> completionHandler)
        {
            Task.Factory.StartNew(() =>
            {
                bool succeeded = false;
                Exception resultException = null;
                try
                {
                    OpenDeviceAndPerformCommands(commands);
                    succeeded = true;
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception error)
                {
                    resultException = error;
                    succeeded = false;
                }
                if (completionHandler != null) PerformOnMainThread(() => { completionHandler(succeeded, resultException); } );
            });
        }

        public abstract Progress Print(PrintTask task, Action<bool, Exception> completionHandler);

        /// <summary>
        /// The device rows come from _GetStatusElements on the worker task. The fixed rows are
        /// added on the UI thread, each inserted at index 0, so the final order is dateTime,
        /// modelName, app, operatingSystem, then the device rows. An error row comes last when an
        /// exception was reported, and the handler receives the same error in both branches.
        /// </summary>
        public void GetStatus(Action<StatusElement[], Exception> handler)
        {
            // Starts empty, so a failed or cancelled query still yields the four local rows.
            var status = new List<StatusElement>();

            OpenDeviceAndPerformCommandsAsync(() =>
            {
                // ToList completes before the assignment, so status holds either the complete
                // device list or the original empty one.
                status = _GetStatusElements().ToList();
            }, (succeeded, error) =>
            {
                status.Insert(0, new StatusElement(StatusElement.ElementKey.operatingSystem, Environment.OSVersion.VersionString));

                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().GetCleanedVersionText();
                // The friendly name loses its extension, for example BriroTro.exe becomes BriroTro
                // followed by "(ver. " and the version text.
                var appNameAndVersion = System.IO.Path.ChangeExtension(AppDomain.CurrentDomain.FriendlyName, null) + " (ver. " + version + ")";
                status.Insert(0, new StatusElement(StatusElement.ElementKey.app, appNameAndVersion));

                status.Insert(0, new StatusElement(StatusElement.ElementKey.modelName, DeviceDescriptor.LocalizedName));

                // "F" is the full date and long time pattern of the current culture.
                status.Insert(0, new StatusElement(StatusElement.ElementKey.dateTime, DateTime.Now.ToString("F")));

                if (succeeded || error == null) // a cancelled operation reports no error
                {
                    handler(status.ToArray(), error);
                }
                else
                {
                    // Only this branch adds the error row, with the message wrapped in double
                    // quotes.
                    status.Add(new StatusElement(StatusElement.ElementKey.error, "\"" + error.Message + "\""));
                    handler(status.ToArray(), error);
                }
            });
        }
        /// <summary>
        /// Called inside OpenDeviceAndPerformCommands on the worker task, so implementations may
        /// talk to the device but, under WPF's threading rules, not touch UI objects.
        /// </summary>
        public abstract StatusElement[] _GetStatusElements();

        public void Sleep(double seconds)
        {
            this.Communicator.Sleep(seconds);
        }

        /// <summary>
        /// BeginInvoke queues the action and returns at once, so code after a call here runs before
        /// the action; Background priority lets pending input and rendering go first.
        /// </summary>
        public void PerformOnMainThread(Action action)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, action);
        }

        public void ClearReadPipeStall()
        {
            Communicator.ClearReadPipeStall();
        }

        public void SendBytes(IEnumerable<byte> bytes)
        {
            Communicator.Send(bytes.ToArray());
        }

        public byte[] ReadBytes(int length)
        {
            return Communicator.Read(length);
        }

        /// <summary>
        /// Polls for the device's reply one byte at a time, up to 30 attempts 0.5 s apart. ACK
        /// returns, NAK throws ReceivedInvalidData, and any other byte waits and reads again. Read
        /// errors are retried the same way, except NoDevice and CouldNotReopen, which end the wait
        /// at once. On the 30th attempt a read error is rethrown, and 30 non-ACK bytes end in
        /// ReceivedInvalidData.
        /// </summary>
        public void WaitAck()
        {
            for (int loopCount = 0; loopCount < 30; loopCount++) {
                byte[] data;
                try
                {
                    data = ReadBytes(1);
                }
                catch (DeviceError error)
                {
                    // Timeouts skip this block; of the other device errors only NoDevice and
                    // CouldNotReopen are thrown straight away, and the rest fall through to the
                    // retry.
                    if (!(error is DeviceError.Timeout))
                    {
                        if (error is DeviceError.NoDevice) { throw error; }
                        else if (error is DeviceError.CouldNotReopen) { throw error; }
                    }
                    // throw; rethrows the caught error with its stack, so the caller sees the last
                    // read failure rather than ReceivedInvalidData.
                    if (loopCount == 29) throw;
                    Sleep(0.5);
                    continue;
                }
                catch
                {
                    if (loopCount == 29) throw;
                    Sleep(0.5);
                    continue;
                }

                // Enumerable.First throws InvalidOperationException on an empty array, and this
                // line lies outside the try, so that exception leaves the loop.
                byte firstDataByte = data.First();
                switch (firstDataByte)
                {
                    case (ACK):
                        Console.WriteLine("received ACK.");
                        return;
                    case (NAK):
                        DeviceError.ReceivedInvalidData error = new DeviceError.ReceivedInvalidData();
                        Console.WriteLine("received NAK!\n[\n{0}\n]", error.StackTrace);
                        throw error;
                }

                // Neither ACK nor NAK: pause, then read the next byte.
                Sleep(0.5);
            }
            throw new DeviceError.ReceivedInvalidData();
        }

        /// <summary>
        /// Turns each image column into HeadDotCount / 8 bytes where a set bit is a dark pixel,
        /// buffers the columns and sends them in chunks of at most maxBufferCount bytes. An image
        /// taller than the head keeps its top HeadDotCount rows; a shorter one is centred. Example:
        /// 128 dots and a 100 px tall image give 16 bytes per column and put image rows 0 to 99 on
        /// head rows 14 to 113, or 113 to 14 once mirrored.
        /// </summary>
        public void SendImageColumns(BitmapSource bitmap, Progress progress, ColumnsSendingOption option, int maxBufferCount = 3200)
        {
            var headDotCount = DeviceDescriptor.HeadDotCount;

            // Converts the pixel format to Gray8 if the image is not grayscale
            var image = new FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Gray8, null, 0);

            var imageWidth = image.PixelWidth;
            var fittedImageHeight = Math.Min(headDotCount, image.PixelHeight);

            // Integer division: HeadDotCount must be a multiple of 8 so that every head row index
            // falls inside one of these bytes.
            var imageDataByteCount = headDotCount / 8;
            // Half the unused head rows go above the image: with 128 dots and 100 rows, (128 -
            // 100) / 2 = 14.
            var beginningRowIndex = (headDotCount - fittedImageHeight) / 2;
            
            var buffer = new List<byte>(maxBufferCount);

            // Gray8 has 8 bits per pixel, so this stride equals the pixel width, and pixel (x, y)
            // sits at y * stride + x.
            var pixelByteCount = image.PixelWidth * image.Format.BitsPerPixel / 8;
            var pixels = new byte[pixelByteCount * image.PixelHeight];
            image.CopyPixels(pixels, pixelByteCount, 0);

            // Sends columns converting into bytes
            for (int columnIndex = 0; columnIndex < imageWidth; columnIndex++)
            {
                // Each column starts with every bit clear, so light pixels and head rows outside
                // the image are sent as 0.
                var columnBytes = Enumerable.Repeat((byte)0, imageDataByteCount).ToList();

                for (int fittedRowIndex = 0; fittedRowIndex < fittedImageHeight; fittedRowIndex++)
                {
                    // rowIndex is the head row for this pixel; without ReverseRows it is mirrored
                    // to headDotCount - 1 - rowIndex, so with 128 dots row 14 becomes 113.
                    var rowIndex = fittedRowIndex + beginningRowIndex;

                    // 座標を反転させる
                    if (option.HasFlag(ColumnsSendingOption.ReverseRows))
                        rowIndex = rowIndex;
                    else
                        rowIndex = headDotCount - 1 - rowIndex;

                    var byteIndex = rowIndex / 8;
                    // Eight head rows share one byte: head row 10 is byte 1, bit 2, or bit 5 with
                    // ReverseRowBits.
                    var bitIndex = option.HasFlag(ColumnsSendingOption.ReverseRowBits) ? 7 - (rowIndex % 8) : rowIndex % 8;
                    // The source row is fittedRowIndex, not the head row, so image rows past the
                    // head height are never read; ReverseColumns reads column width - 1 -
                    // columnIndex.
                    var value = pixels[pixelByteCount * fittedRowIndex + (option.HasFlag(ColumnsSendingOption.ReverseColumns) ? imageWidth - 1 - columnIndex : columnIndex)];
                    // Gray values 0 to 127 count as dark and set the bit.
                    if (value < 128) columnBytes[byteIndex] |= (byte)(1 << bitIndex);
                }

                buffer.InsertRange(buffer.Count, columnBytes);
                var isFinal = (columnIndex == imageWidth - 1);

                // Sends whenever the buffer holds at least maxBufferCount bytes, and on the last
                // column keeps sending until the buffer is empty. Example: 16 bytes per column and
                // the default 3200 give one 3200-byte send every 200 columns, then the remainder
                // after the last column.
                while (isFinal || buffer.Count >= maxBufferCount)
                {
                    try
                    {
                        if (buffer.Count <= maxBufferCount)
                        {
                            SendBytes(buffer);
                            buffer.RemoveAll(someByte => true);
                        }
                        else
                        {
                            // More than one chunk is waiting: send the first maxBufferCount bytes
                            // and keep the rest for the next pass of the loop.
                            var someBytes = new byte[maxBufferCount];
                            buffer.CopyTo(0, someBytes, 0, maxBufferCount);
                            SendBytes(someBytes);
                            buffer.RemoveRange(0, maxBufferCount);
                        }
                    }
                    catch (Exception e)
                    {
                        // Logs the 1-based column whose bytes were being sent, then rethrows.
                        System.Console.WriteLine("error sending column " + (columnIndex + 1).ToString() + "/" + imageWidth.ToString());
                        throw e;
                    }

                    // Other passes leave through the while condition once fewer than
                    // maxBufferCount bytes remain.
                    if (isFinal && buffer.Count == 0) break;
                }



                // Progress is updated on every tenth column (0, 10, 20 and so on) and on the last
                // one, using the zero-based index, so the final report is width - 1.
                if (isFinal || ((columnIndex % 10) == 0))
                {
                    // Copied for the queued lambda: the for variable is shared across iterations
                    // and would have moved on by the time the UI thread runs it.
                    var column_ = columnIndex;
                    PerformOnMainThread(() =>
                    {
                        progress.CompletedUnitCount = column_;
                    });
                }
            }
        }
    }
#pragma warning restore 0168
}
