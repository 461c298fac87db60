/*
 * A plugin serves device models: it lists them as JSON (DeviceDescriptorsJson, read as the
 * model catalogue's serialized infos), makes their connections and maintenance dialogs, and gives
 * the string table its models' texts come from. ConnectPluginManager finds the plugin assemblies
 * placed beside the app (managed DLLs that reference Print) and creates each public IConnectPlugin
 * class by its parameterless constructor, once.
 */
using Print.Device;
using System.IO;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text.Json;

namespace Print;

public interface IConnectPlugin
{
	string DeviceDescriptorsJson { get; }

	IEnumerable<DeviceDescriptor.ISerializedInfo> DeviceDescriptorSerializedInfos
		=> JsonSerializer.Deserialize<DeviceDescriptor.ISerializedInfo[]>(DeviceDescriptorsJson, DeviceDescriptor.JsonSerializerOptions) ?? [];

	bool SupportsDeviceDescriptor(DeviceDescriptor deviceDescriptor) => true;

	/// <returns>A connection to the model over the transport, or null when this plugin does not serve the model.</returns>
	DeviceConnection? NewConnection(DeviceDescriptor deviceDescriptor, TransportType transportType);

	Task<DocumentKit.Dialog?> MakeDialogForMaintenanceAction(MaintenanceAction maintenanceAction, DeviceDescriptor deviceDescriptor, TransportType transportType, Essential.Progress progress);

	Essential.LocalizableTable LocalizableTable { get; }
}

public class ConnectPluginManager
{
	private IConnectPlugin[]? _plugins;

	public IEnumerable<IConnectPlugin> Plugins => _plugins ??= Directory.GetFiles(AppContext.BaseDirectory, "*.dll")
		.Where(ReferencesPrint)
		.SelectMany(path => Assembly.LoadFrom(path).GetExportedTypes())
		.Where(type => typeof(IConnectPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) is not null)
		.Select(type => (IConnectPlugin)Activator.CreateInstance(type)!)
		.ToArray();

	/// <summary>Whether the file is a managed assembly referencing Print, read without loading it.</summary>
	private static bool ReferencesPrint(string path)
	{
		try
		{
			using var peReader = new PEReader(File.OpenRead(path));
			if (!peReader.HasMetadata)
			{
				return false;
			}
			var metadataReader = peReader.GetMetadataReader();
			return metadataReader.AssemblyReferences.Any(handle => metadataReader.GetString(metadataReader.GetAssemblyReference(handle).Name) == "Print");
		}
		catch (BadImageFormatException)
		{
			return false;
		}
	}
}
