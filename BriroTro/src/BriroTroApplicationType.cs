/*
 * The application type that applicationType.json is read into (App sets it as
 * ApplicationType.DeserializedClass): the app's name and models plus the switches the main window,
 * the document and the print pane read.
 */
using System.Runtime.Serialization;

namespace BriroTro;

[DataContract]
public class BriroTroApplicationType : Print.Device.PrintDeviceApplicationType
{
    /// <summary>Extension of the document files, lower case without the dot.</summary>
    [DataMember] public string PrintDocumentFileExtension { get; set; } = "brirotro";
    /// <summary>Whether the main window imports images dropped into the AutoImport temp folder.</summary>
    [DataMember] public bool EnablesAutoImport { get; set; }
    [DataMember] public bool HidesTabBarWhenOneDocument { get; set; }
    [DataMember] public bool ShowsPrintInspectorLabelEvenIfNoOption { get; set; }
    [DataMember] public bool ShowsDebugMultiplePrint { get; set; }
}
