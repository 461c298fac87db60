/*
 * Opens a connection to a device. Covariant, so that a connection can hold any communicator as
 * DeviceCommunicator<DeviceCommunicationContext>.
 */
using Essential;
using MorseCode.ITask;

namespace Pipe;

public interface DeviceCommunicator<out T> where T : DeviceCommunicationContext {
	ITask<T> Open(Progress progress);
}
