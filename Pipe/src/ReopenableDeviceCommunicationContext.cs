/*
 * A device connection whose child connection is opened when first needed and reopened, through the given
 * handler, before each Send (unless ReopensBeforeSend is false). A failed (re)open raises PipeError.CouldNotReopen.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Pipe;

public class ReopenableDeviceCommunicationContext<T>(Func<T, Task<T>> reopenHandler) : DeviceCommunicationContext where T : DeviceCommunicationContext {
	public Func<T, Task<T>>? ReopenHandler { get; } = reopenHandler;

	public T? Child { get; set; }

	public bool ReopensBeforeSend { get; set; } = true;

	async Task<T> Reopen() {
		var old = Child;
		Child = null;
		try {
			Child = await ReopenHandler!(old);
		} catch {
			throw new PipeError.CouldNotReopen();
		}
		return Child;
	}

	public async Task CloseChild() {
		if (Child != null) {
			await Child.DisposeAsync();
			Child = null;
		}
	}

	public override async Task<byte[]> Read(int? length = null) {
		return await (Child ?? await Reopen()).Read(length);
	}

	public override async Task Send(IEnumerable<byte> bytes) {
		await ((ReopensBeforeSend || Child == null) ? await Reopen() : Child).Send(bytes);
	}

	protected override void Dispose(bool disposing) {
		if (disposing) {
			Child?.Dispose();
			Child = null;
		}
	}
}
