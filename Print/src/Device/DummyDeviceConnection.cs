/*
 * The connection of a model that no plugin serves (e.g. one listed only in applicationType.json):
 * it has no communicator, so opening, printing and maintenance fail with IncorrectDeviceModel.
 */
namespace Print.Device;

public class DummyDeviceConnection(DeviceDescriptor descriptor, TransportType transportType) : DeviceConnection(descriptor, transportType)
{
	public override Task<Pipe.DeviceCommunicationContext> OpenDevice(Essential.Progress progress) => throw new ConnectionError.IncorrectDeviceModel();

	public override Task Print(PrintTask task, Essential.Progress progress, string customProgressTitle = null) => throw new ConnectionError.IncorrectDeviceModel();

	public override Task PerformMaintenanceAction(MaintenanceAction maintenanceAction, Essential.Progress progress) => throw new ConnectionError.IncorrectDeviceModel();

	public override Task<IStatusElement[]> Cmd_GetStatusElements(Pipe.DeviceCommunicationContext communicationContext) => throw new ConnectionError.IncorrectDeviceModel();
}
