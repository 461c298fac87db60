/*
 * Contract for types that supply a display string through LocalizedValue.
 */
namespace Print.Device;

public interface LocalizableValue
{
    string LocalizedValue { get; }
}
