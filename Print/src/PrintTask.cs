/*
 * One print job: the model, canvas, transport, device setting values and the image to print.
 * A document hands a clone to the connection, so later edits do not reach a running job.
 */
namespace Print;

public class PrintTask
{
	public DeviceDescriptor? DeviceDescriptor;
	public IPrintCanvas? Canvas;
	public TransportType TransportType;
	public Dictionary<string, object> DeviceSettingValues = new();
	public IPrintImageSource? PrintImageSource;

	public PrintTask Clone() => new()
	{
		DeviceDescriptor = DeviceDescriptor,
		Canvas = Canvas,
		TransportType = TransportType,
		DeviceSettingValues = new(DeviceSettingValues),
		PrintImageSource = PrintImageSource,
	};

	/// <summary>The task's value of a device setting, or the parameter's default when the task has none.</summary>
	public T DeviceSetting<T>(string key)
	{
		var value = DeviceSettingValues.GetValueOrDefault(key) ?? DeviceDescriptor?.ParameterProperties.First(parameter => parameter.Identifier == key).DefaultValue;
		if (typeof(T) == typeof(int))
		{
			return (T)(object)(int)Convert.ToDouble(value);
		}
		return (T)value;
	}
}
