/*
 * Print's string tables, read from the embedded Print.Localization.<Table>_<culture>.strings:
 * PrintModel (model, progress, status and error texts) and Interface (Print's UI texts).
 */
namespace Print;

public static class LocalizableTable
{
	public static Essential.LocalizableTable PrintModel { get; } = new(typeof(LocalizableTable).Assembly, "Print.Localization.PrintModel.strings");
	public static Essential.LocalizableTable Interface { get; } = new(typeof(LocalizableTable).Assembly, "Print.Localization.Interface.strings");
}
