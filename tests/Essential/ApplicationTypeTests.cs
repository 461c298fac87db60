/*
 * Checks how ApplicationType.Current is loaded from applicationType.json beside the entry
 * assembly. When the file is there, it is read into the type set in DeserializedClass. When the
 * file is missing, the name falls back to the entry assembly's name.
 */
using System.Reflection;
using Essential;
using Xunit;

namespace Tests.Essential;

public class ShopApplicationType : ApplicationType
{
	public bool ShowsShop { get; set; }
}

public class ApplicationTypeTests
{
	static readonly string JsonPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly()!.Location)!, "applicationType.json");

	static ApplicationType ReadCurrent()
	{
		// Clearing the private static _current makes Current load anew, so the second read sees
		// the deleted file.
		typeof(ApplicationType).GetField("_current", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, null);
		return ApplicationType.Current;
	}

	[Fact]
	public void TheFileIsReadIntoTheDeserializedClassAndTheDefaultStandsWithoutIt()
	{
		try {
			ApplicationType.DeserializedClass = typeof(ShopApplicationType);
			File.WriteAllText(JsonPath, "{\"Name\": \"Shop\", \"Copyright\": \"(c) Shop\", \"ShowsShop\": true,}");
			var current = ReadCurrent().ObjAs<ShopApplicationType>();
			Assert.Equal("Shop", current.Name);
			Assert.True(current.ShowsShop);

			File.Delete(JsonPath);
			Assert.Equal(Assembly.GetEntryAssembly()!.GetName().Name, ReadCurrent().Name);
		} finally {
			File.Delete(JsonPath);
			ApplicationType.DeserializedClass = typeof(ApplicationType);
		}
	}
}
