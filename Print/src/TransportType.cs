/*
 * The way a connection reaches its device, named by an identifier from the model JSON
 * ("transportTypes"): usb (WinRT USB), usbprint (USB printer class), wifi (TCP), serial.
 * Equal when the identifiers are equal.
 */
namespace Print;

public readonly record struct TransportType(string Identifier)
{
	public static readonly TransportType Usb = new("usb");
	public static readonly TransportType UsbPrint = new("usbprint");
	public static readonly TransportType WiFi = new("wifi");
	public static readonly TransportType Serial = new("serial");

	public static TransportType WithIdentifier(string identifier) => new(identifier);

	public override string ToString() => Identifier;
}
