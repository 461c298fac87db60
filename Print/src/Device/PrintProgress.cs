/*
 * Provides named progress steps for printing, for scanning, and for additional instructions during
 * cartridge exchange. Each step resolves its display text from the print model table by adding a
 * type-specific prefix to its name. Callers pick one of the static instances and pass it to the
 * PrintProgress extension methods, which copy its localized text into an Essential.Progress.
 */
using System;

namespace Print.Device;

public struct PrintProgressDescription : ILocalizedProgressDescription, LocalizableValue
{
	/// <summary>
	/// The name given here becomes the key suffix, so ProcessingImage looks up
	/// "PrintProgress_Description_ProcessingImage". Renaming the string without updating the table
	/// breaks that lookup.
	/// </summary>
	public static PrintProgressDescription ProcessingImage = new("ProcessingImage");
	public static PrintProgressDescription SendingImageData = new("SendingImageData");
	public static PrintProgressDescription SendingRemainingImageData = new("SendingRemainingImageData");
	public static PrintProgressDescription PreparingForScreenMaking = new("PreparingForScreenMaking");
	public static PrintProgressDescription PreparingDataForImage = new("PreparingDataForImage");
	public static PrintProgressDescription CheckingPrinterStatus = new("CheckingPrinterStatus");
	public static PrintProgressDescription SettingParametersForScreenMaking = new("SettingParametersForScreenMaking");
	public static PrintProgressDescription SettingParametersForPrint = new("SettingParametersForPrint");
	public static PrintProgressDescription MovingPrintHead = new("MovingPrintHead");
	public static PrintProgressDescription FinishingPrint = new("FinishingPrint");
	public static PrintProgressDescription ImageDataSendingCompleted = new("ImageDataSendingCompleted");
	public static PrintProgressDescription StartingPrint = new("StartingPrint");
	public static PrintProgressDescription Printing = new("Printing");
	public static PrintProgressDescription PreparingForPrint = new("PreparingForPrint");
	public static PrintProgressDescription StartingScreenMaking = new("StartingScreenMaking");
	public static PrintProgressDescription WorkingScreenMaking = new("WorkingScreenMaking");
	public static PrintProgressDescription SendingCommand = new("SendingCommand");
	public static PrintProgressDescription ReadyToExchangeCartridges = new("ReadyToExchangeCartridges");

	/// <summary>
	/// The constructor is private, so the static fields below are the only non-default values that
	/// can exist.
	/// </summary>
	private PrintProgressDescription(string name) { Name = name; }

	private string Name { get; }
	/// <summary>
	/// Unlike the scan and additional descriptions, no "?? Name" fallback is applied here, so
	/// whatever the table yields for a missing key is returned unchanged.
	/// </summary>
	public string LocalizedValue => LocalizableTable.PrintModel["PrintProgress_Description_" + Name];
	/// <summary>
	/// Returns the raw key name, not the localized text.
	/// </summary>
	public override string ToString() => Name;
}

public struct ScanProgressDescription : ILocalizedProgressDescription, LocalizableValue
{
	public static ScanProgressDescription Moving = new("Moving");
	public static ScanProgressDescription AnalyzingImage = new("AnalyzingImage");
	public static ScanProgressDescription StartingScan = new("StartingScan");
	public static ScanProgressDescription Scanning = new("Scanning");
	public static ScanProgressDescription FinishedScan = new("FinishedScan");
	public static ScanProgressDescription ConnectingToScanner = new("ConnectingToScanner");
	public static ScanProgressDescription TurningScannerOff = new("TurningScannerOff");
	public static ScanProgressDescription TransferringImageFromScanner = new("TransferringImageFromScanner");

	private ScanProgressDescription(string name) { Name = name; }

	private string Name { get; }
	/// <summary>
	/// If the table yields null, the raw name is shown instead; for example, Scanning would display
	/// as "Scanning".
	/// </summary>
	public string LocalizedValue => LocalizableTable.PrintModel["ScanProgress_Description_" + Name] ?? Name;
	public override string ToString() => Name;
}

public struct PrintProgressAdditionalDescription : ILocalizedAdditionalProgressDescription, LocalizableValue
{
	/// <summary>
	/// Looks up "PrintProgress_AdditionalDescription_" plus this name, falling back to the name
	/// itself.
	/// </summary>
	public static PrintProgressAdditionalDescription MoveHeadToFrontAndClickCancelWhenCartridgeExchangeIsCompleted = new("MoveHeadToFrontAndClickCancelWhenCartridgeExchangeIsCompleted");
	public static PrintProgressAdditionalDescription ClickCancelWhenCartridgeExchangeIsCompleted = new("ClickCancelWhenCartridgeExchangeIsCompleted");

	private PrintProgressAdditionalDescription(string name) { Name = name; }

	private string Name { get; }
	public string LocalizedValue => LocalizableTable.PrintModel["PrintProgress_AdditionalDescription_" + Name] ?? Name;
	public override string ToString() => Name;
}

public static class PrintProgress
{
	/// <summary>
	/// The constraints route main descriptions to LocalizedDescription and additional ones to
	/// LocalizedAdditionalDescription. Because T is generic, the struct argument is not boxed. The
	/// text is resolved at the moment of the call, so it reflects the table's state at that moment.
	/// </summary>
	public static void SetLocalizedDescription<T>(this Essential.Progress progress, T type) where T : ILocalizedProgressDescription => progress.LocalizedDescription = type.LocalizedValue;
	public static void SetLocalizedAdditionalDescription<T>(this Essential.Progress progress, T type) where T : ILocalizedAdditionalProgressDescription => progress.LocalizedAdditionalDescription = type.LocalizedValue;
}
