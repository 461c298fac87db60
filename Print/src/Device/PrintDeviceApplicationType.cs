/*
 * Base application type for print devices, carrying serializable extra model descriptors and extra
 * model names.
 */
using System.Runtime.Serialization;

namespace Print.Device;

public abstract class PrintDeviceApplicationType : Essential.ApplicationType
{
	[DataMember] public DeviceDescriptor.ISerializedInfo[] AdditionalModelInfos { get; set; }
	[DataMember] public string[] AdditionalModelNames { get; set; }
}
