/*
 * The app's string tables, embedded as BriroTro.Localization.<Table>_<culture>.strings: Main
 * (document, errors, preview) and Interface (commands, inspector panes, preview labels).
 */
using System.Reflection;

namespace BriroTro;

public static class LocalizableTable
{
    public static Essential.LocalizableTable Main { get; } = new(Assembly.GetExecutingAssembly(), "BriroTro.Localization.Main.strings");
    public static Essential.LocalizableTable Interface { get; } = new(Assembly.GetExecutingAssembly(), "BriroTro.Localization.Interface.strings");
}
