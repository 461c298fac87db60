/*
 * Defines the connection error kinds for print devices. Each nested subclass passes a fixed
 * numeric code to LocalizableError, with its own class name as the code description. All of them
 * share the "connection" type identifier and take their text from the print model table.
 */
using System.Runtime.CompilerServices;
using Essential;

namespace Print.Device;

public abstract class ConnectionError(int code, string codeDescription = null) : LocalizableError(code, codeDescription)
{
	public override string ErrorTypeIdentifier => "connection";
	/// <summary>
	/// The fully qualified name is needed because, inside this class, LocalizableTable resolves to
	/// this property rather than to the Print table type.
	/// </summary>
	public override Essential.LocalizableTable LocalizableTable => Print.LocalizableTable.PrintModel;

	/// <summary>
	/// Codes are passed explicitly, so reordering these declarations does not renumber them. Note
	/// that 11 sits between 7 and 8, and 0 is used for invalid data.
	/// </summary>
	public class IncorrectDeviceModel() : ConnectionError(6, nameof(IncorrectDeviceModel));
	public class NoDeviceModelInDocument() : ConnectionError(7, nameof(NoDeviceModelInDocument));
	public class CouldNotGetDeviceModel() : ConnectionError(11, nameof(CouldNotGetDeviceModel));
	public class NoImageInDocument() : ConnectionError(8, nameof(NoImageInDocument));
	public class DocumentImageIsTooSmall() : ConnectionError(9, nameof(DocumentImageIsTooSmall));
	public class DocumentImageIsNotInCanvas() : ConnectionError(10, nameof(DocumentImageIsNotInCanvas));

	public class ReceivedInvalidData() : ConnectionError(0, nameof(ReceivedInvalidData));

	public class CouldNotGetPrinterStatus() : ConnectionError(13, nameof(CouldNotGetPrinterStatus));
	public class PrinterIsBusy() : ConnectionError(14, nameof(PrinterIsBusy));
	public class HeadIsTooHighTemperature() : ConnectionError(15, nameof(HeadIsTooHighTemperature));
}
