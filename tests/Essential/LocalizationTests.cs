/*
 * Tests LocalizableTable lookups: an embedded .strings resource with Windows overrides and
 * escapes, null for a missing key, and culture choice by exact match, then same language, then
 * English.
 */
using System.Globalization;
using Essential;
using Xunit;

namespace Tests.Essential;

public class LocalizationTests
{
	static LocalizableTable Sample => new(typeof(LocalizationTests).Assembly, "Tests.Localization.Sample.strings");

	[Fact]
	public void TheEmbeddedTableIsParsedWithItsWindowsOverridesAndEscapes()
	{
		// Lookups depend on CurrentUICulture, so it is set before the table is read.
		CultureInfo.CurrentUICulture = new CultureInfo("en-US");
		var table = Sample;
		Assert.Equal("Hello, PC user", table["greeting"]);
		Assert.Equal("Made for PC and Macintosh", table["platform"]);
		Assert.Equal("one\ntwo", table["lines"]);
		Assert.Null(table["missing"]);
	}

	[Theory]
	[InlineData("fr", "Bonjour")]
	[InlineData("fr-CA", "Bonjour")]
	[InlineData("de-DE", "Hello, PC user")]
	public void TheCultureIsTheExactOneThenTheSameLanguageThenEnglish(string uiCulture, string greeting)
	{
		CultureInfo.CurrentUICulture = new CultureInfo(uiCulture);
		Assert.Equal(greeting, Sample["greeting"]);
	}

	[Fact]
	public void EssentialsOwnTableIsEmbedded()
	{
		Assert.Equal("OK", Alert.Button.OkButton.Header);
		Assert.Equal("Undo", UndoManager.DefaultUndoMenuTitle);
	}
}
