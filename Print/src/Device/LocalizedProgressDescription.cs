/*
 * What a progress description gives the Progress it is set on: its localized text (PrintProgress.cs).
 */
namespace Print.Device;

public interface ILocalizedProgressDescription
{
	string LocalizedValue { get; }
}

public interface ILocalizedAdditionalProgressDescription
{
	string LocalizedValue { get; }
}
