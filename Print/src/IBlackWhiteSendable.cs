/*
 * A connection that sends a black-and-white bitmap to the print head column by column. A column
 * is HeadDotCount / 8 bytes, one bit a dot, set where the Gray8 pixel is darker than 128; the
 * image rows are centred on the head, row r goes to dot d = HeadDotCount − 1 − r (r with
 * ReverseRows), bit d % 8 of byte d / 8 (7 − d % 8 with ReverseRowBits); columns go left to right
 * (right to left with ReverseColumns), in blocks of at most maxBufferCount bytes.
 */
using Essential;
using Pipe;
using Print.Device;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Print;

public interface IBlackWhiteSendable
{
	static byte[] BlackWhiteColumnBytes(BitmapSource bitmap, int headDotCount, BlackWhiteColumnsSendingOption option)
	{
		var image = new FormatConvertedBitmap(bitmap, PixelFormats.Gray8, null, 0);
		var imageWidth = image.PixelWidth;
		var fittedImageHeight = Math.Min(headDotCount, image.PixelHeight);
		var columnByteCount = headDotCount / 8;
		var beginningRowIndex = (headDotCount - fittedImageHeight) / 2;

		var stride = imageWidth;
		var pixels = new byte[stride * image.PixelHeight];
		image.CopyPixels(pixels, stride, 0);

		var bytes = new byte[columnByteCount * imageWidth];
		for (int columnIndex = 0; columnIndex < imageWidth; columnIndex++)
		{
			var x = option.HasFlag(BlackWhiteColumnsSendingOption.ReverseColumns) ? imageWidth - 1 - columnIndex : columnIndex;
			for (int fittedRowIndex = 0; fittedRowIndex < fittedImageHeight; fittedRowIndex++)
			{
				var rowIndex = fittedRowIndex + beginningRowIndex;
				if (!option.HasFlag(BlackWhiteColumnsSendingOption.ReverseRows))
				{
					rowIndex = headDotCount - 1 - rowIndex;
				}
				var bitIndex = option.HasFlag(BlackWhiteColumnsSendingOption.ReverseRowBits) ? 7 - (rowIndex % 8) : rowIndex % 8;
				if (pixels[stride * fittedRowIndex + x] < 128)
				{
					bytes[columnByteCount * columnIndex + rowIndex / 8] |= (byte)(1 << bitIndex);
				}
			}
		}
		return bytes;
	}

	async Task SendBlackWhiteColumns(DeviceCommunicationContext communicationContext, BitmapSource bitmap, Progress progress, BlackWhiteColumnsSendingOption option = 0, int maxBufferCount = 3200)
	{
		var headDotCount = ((DeviceConnection)this).DeviceDescriptor.HeadDotCount;
		var bytes = BlackWhiteColumnBytes(bitmap, headDotCount, option);
		var columnByteCount = headDotCount / 8;
		var blockLength = Math.Max(columnByteCount, maxBufferCount / columnByteCount * columnByteCount);

		progress.Kind = ProgressKind.Determinate;
		progress.TotalUnitCount = bitmap.PixelWidth;
		progress.CompletedUnitCount = 0;
		for (int offset = 0; offset < bytes.Length; offset += blockLength)
		{
			await communicationContext.Send(bytes[offset..Math.Min(bytes.Length, offset + blockLength)]);
			progress.CompletedUnitCount = Math.Min(bytes.Length, offset + blockLength) / columnByteCount;
		}
	}
}
