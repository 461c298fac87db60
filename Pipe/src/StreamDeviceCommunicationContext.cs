/*
 * A device connection over a stream (TCP, serial port, USB printer file), disposing the stream and then its owner.
 * Reads and writes are synchronous on a worker so that the stream's timeouts apply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Pipe;

public class StreamDeviceCommunicationContext<T>(T stream, IDisposable? owner) : DeviceCommunicationContext where T : Stream {
	public static int ReceivingBufferSize => 4096;

	public T Stream { get; } = stream;

	public int SendBufferSize { get; set; } = 4096;

	public override Task<byte[]> Read(int? length = null) => Task.Run(() => {
		var buffer = new byte[length ?? ReceivingBufferSize];
		var count = 0;
		while (count < buffer.Length) {
			var readCount = Stream.Read(buffer, count, buffer.Length - count);
			if (readCount == 0 && length != null) {
				throw new EndOfStreamException();
			}
			count += readCount;
			if (length == null) {
				break;
			}
		}
		return buffer[..count];
	});

	public override Task Send(IEnumerable<byte> bytes) => Task.Run(() => {
		foreach (var chunk in bytes.Chunk(SendBufferSize)) {
			Stream.Write(chunk);
		}
		Stream.Flush();
	});

	protected override void Dispose(bool disposing) {
		if (disposing) {
			Stream.Dispose();
			owner?.Dispose();
		}
	}
}
