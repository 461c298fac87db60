/*
 * A maintenance operation a model offers (model JSON "maintenanceActions"): its identifier, its
 * name from the plugin's string table (MaintenanceAction_<identifier>_name) and whether the
 * maintenance box shows it ("visibility": visible, hidden, or debug for debug builds only).
 */
namespace Print;

public class MaintenanceAction
{
	public enum _Visibility
	{
		Visible,
		Hidden,
		Debug,
	}

	public record struct SerializedInfo
	{
		public string identifier { get; set; }
		public string? visibility { get; set; }
	}

	public MaintenanceAction(SerializedInfo serializedInfo, IConnectPlugin? plugin)
	{
		Identifier = serializedInfo.identifier;
		if (Enum.TryParse(serializedInfo.visibility, ignoreCase: true, out _Visibility visibility))
		{
			Visibility = visibility;
		}
		LocalizedName = (plugin?.LocalizableTable ?? LocalizableTable.PrintModel)["MaintenanceAction_" + Identifier + "_name"] ?? Identifier;
	}

	public string Identifier { get; }
	public _Visibility Visibility { get; }
	public string LocalizedName { get; }

	public override string ToString() => LocalizedName;
}
