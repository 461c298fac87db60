/*
 * An open connection to a device: Read(null) returns what arrives, Read(n) exactly n bytes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Pipe;

public abstract class DeviceCommunicationContext : IDisposable, IAsyncDisposable {
	public abstract Task<byte[]> Read(int? length = null);

	public abstract Task Send(IEnumerable<byte> bytes);

	public void Dispose() {
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing) {
	}

	public virtual ValueTask DisposeAsync() {
		Dispose();
		return ValueTask.CompletedTask;
	}
}
