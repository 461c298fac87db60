/*
 * Model facts kept in the model JSON's "additionalInfos", one object per IDeviceAdditionalInfo
 * Key, read on demand: ImageSplitDeviceInfo ("imageSplit") for the image splitter and
 * RollingAdditionalInfo ("rolling"), whose presence marks a cylinder (rolling) device.
 */
using System.Text.Json;

namespace Print;

public class DeviceAdditionalInfoDictionary(Dictionary<string, JsonElement> infos)
{
	public bool TryGetValue<T>(out T value) where T : IDeviceAdditionalInfo
	{
		if (infos.TryGetValue(T.Key, out var element))
		{
			value = element.Deserialize<T>(DeviceDescriptor.JsonSerializerOptions)!;
			return true;
		}
		value = default!;
		return false;
	}

	public T? GetValue<T>() where T : IDeviceAdditionalInfo => TryGetValue<T>(out var value) ? value : default;

	public T GetValueOrDefault<T>() where T : struct, IDeviceAdditionalInfo => TryGetValue<T>(out var value) ? value : default;
}

public struct ImageSplitDeviceInfo : IDeviceAdditionalInfo
{
	public static string Key => "imageSplit";

	public bool supportsMultipleSequences { get; set; }
	public bool headPrintsImageFromRight { get; set; }
	public bool canMoveHeadYPosition { get; set; }
}

public class RollingAdditionalInfo : IDeviceAdditionalInfo
{
	public static string Key => "rolling";
}
