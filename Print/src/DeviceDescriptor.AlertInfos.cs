/*
 * Two nested record structs each hold three alert strings and compare equal when every field
 * matches.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using static Print.DeviceDescriptor;
using Essential;

namespace Print;

public partial class DeviceDescriptor
{
	/// <summary>
	/// Completion alert texts plus a video file name.
	/// </summary>
	public record struct TCompletionAlertInfo(string Message, string InformativeText, string VideoFileName);
}

public partial class DeviceDescriptor
{
	public record struct TCopyrightAlertInfo(string Message, string InformativeText, string ButtonTitle);
}
