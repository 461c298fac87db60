/*
 * Errors of opening and keeping device connections; texts in Essential's Localizable table.
 */
using Essential;

namespace Pipe;

public abstract class PipeError(int code, string codeDescription = null) : LocalizableError(code, codeDescription) {
	public override string ErrorTypeIdentifier => "pipe";
	public override LocalizableTable LocalizableTable => EssentialAssets.LocalizableTable;

	public class NoDevice() : PipeError(0, nameof(NoDevice));
	public class MultipleDevicesFound() : PipeError(1, nameof(MultipleDevicesFound));
	public class NoWifiDevice() : PipeError(2, nameof(NoWifiDevice));
	public class CouldNotReopen() : PipeError(3, nameof(CouldNotReopen));
}
