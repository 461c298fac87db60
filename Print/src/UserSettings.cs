/*
 * User-scoped settings of Print, kept across runs by the .NET settings store (user.config):
 * UserSettings holds the last image folder and the saved device settings per model, UserInfo
 * the user's mail address and licence key entered in the user-enter box.
 */
using System.Configuration;

namespace Print;

public sealed class UserSettings : ApplicationSettingsBase
{
	public static UserSettings Default { get; } = (UserSettings)Synchronized(new UserSettings());

	[UserScopedSetting]
	[DefaultSettingValue("")]
	public string lastImageDirectoryPath
	{
		get => (string)this[nameof(lastImageDirectoryPath)];
		set => this[nameof(lastImageDirectoryPath)] = value;
	}

	[UserScopedSetting]
	[DefaultSettingValue("{}")]
	public string savedDeviceSettings
	{
		get => (string)this[nameof(savedDeviceSettings)];
		set => this[nameof(savedDeviceSettings)] = value;
	}
}

public sealed class UserInfo : ApplicationSettingsBase
{
	public static UserInfo Default { get; } = (UserInfo)Synchronized(new UserInfo());

	[UserScopedSetting]
	[DefaultSettingValue("")]
	public string Mail
	{
		get => (string)this[nameof(Mail)];
		set => this[nameof(Mail)] = value;
	}

	[UserScopedSetting]
	[DefaultSettingValue("")]
	public string LKey
	{
		get => (string)this[nameof(LKey)];
		set => this[nameof(LKey)] = value;
	}
}
