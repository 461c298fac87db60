/*
 * Tests Progress and Alert from Essential. It checks how the fraction and description follow the
 * unit counts and the kind, and that cancelling notifies once. It also checks how alerts on a
 * progress are hosted, answered and cleared, how an error becomes an alert with a recovery
 * suggestion, and how an access-key marker is split from a button header.
 */
using Essential;
using Xunit;

namespace Tests.Essential;

public class ProgressTests
{
	[Fact]
	public void FractionAndDescriptionFollowTheKind()
	{
		// 1 of 4 gives a fraction of 0.25. With Kind Sequence, the description names the area in
		// work, so completed 1 reads "Area 2 of 4".
		var progress = new Progress { TotalUnitCount = 4, CompletedUnitCount = 1 };
		Assert.Equal(0.25, progress.FractionCompleted);
		Assert.Equal("1 of 4", progress.LocalizedAdditionalDescription);
		progress.Kind = ProgressKind.Sequence;
		Assert.Equal("Area 2 of 4", progress.LocalizedAdditionalDescription);
		progress.Kind = ProgressKind.Data;
		progress.TotalUnitCount = 2048;
		progress.CompletedUnitCount = 1024;
		// With Kind Data the counts are bytes, so 1024 of 2048 reads as 1.0 of 2.0 KB.
		Assert.Equal("1.0 of 2.0 KB", progress.LocalizedAdditionalDescription);

		// A completed count above the total (4096 > 2048) makes the progress indeterminate and its
		// fraction 0.
		progress.CompletedUnitCount = 4096;
		Assert.True(progress.IsIndeterminate);
		Assert.Equal(0, progress.FractionCompleted);
	}

	[Fact]
	public void CancelIsReportedOnce()
	{
		var progress = new Progress();
		var raised = new List<string?>();
		progress.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
		progress.Cancel();
		// The second Cancel changes nothing, so no second IsCancelled notice is raised.
		progress.Cancel();
		Assert.True(progress.IsCancelled);
		Assert.Equal(new[] { "IsCancelled" }, raised);
	}

	[Fact]
	public async Task AnAlertIsHostedUntilDismissed()
	{
		var progress = new Progress();
		var alert = new Alert("Paper is out", "");
		// PresentAlert returns a pending answer and lists the alert in DisplayingAlertInfos.
		// DismissAlert completes the answer with the chosen button, removes the entry and detaches
		// the alert from its parent.
		var answer = progress.PresentAlert(alert);
		Assert.Same(alert, Assert.Single(progress.DisplayingAlertInfos).alert);
		progress.DismissAlert(alert, Alert.Button.CancelButton);
		Assert.Equal("Cancel", (await answer).Header);
		Assert.Empty(progress.DisplayingAlertInfos);
		Assert.Null(alert.Parent);
	}

	[Fact]
	public async Task DismissingWithCancelErrorClearsTheDisplayedAlert()
	{
		var progress = new Progress();
		var raised = new List<string?>();
		var alert = new Alert("Busy", "");
		var answer = progress.PresentAlert(alert);
		// The handler is attached after presenting, so raised holds only what the dismissal
		// reports.
		progress.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
		progress.DismissAlertAndThrowCancelError();
		await Assert.ThrowsAsync<OperationCanceledException>(() => answer);
		Assert.Empty(progress.DisplayingAlertInfos);
		Assert.Contains("DisplayingAlertInfos", raised);
		Assert.Null(alert.Parent);
	}
}

public class AlertTests
{
	class ErrorWithSuggestion : LocalizableError
	{
		/// <summary>
		/// "jam" selects the keys jam_message and jam_recoverySuggestion. "A4" fills the message's
		/// {0}, and 2 fills the suggestion's {0}. The table is parsed from inline .strings text.
		/// </summary>
		public ErrorWithSuggestion() : base(3, "jam", new object[] { "A4" }, new object[] { 2 }) { }
		public override string ErrorTypeIdentifier => "test";
		public override LocalizableTable LocalizableTable => new("\"jam_message\" = \"Paper {0} jammed\";\n\"jam_recoverySuggestion\" = \"Open cover {0}\";");
	}

	[Fact]
	public async Task AnErrorIsPresentedWithItsRecoverySuggestion()
	{
		// PresentError and DismissAlert are called through IAlertParent. The cast is only there to
		// read the alert being shown.
		IAlertParent progress = new Progress();
		var answer = progress.PresentError(new ErrorWithSuggestion());
		var alert = ((Progress)progress).Alert!;
		Assert.Equal("Paper A4 jammed", alert.Message);
		Assert.Equal("Open cover 2", alert.AdditionalMessage);
		progress.DismissAlert(alert, Alert.Button.OkButton);
		Assert.Same(Alert.Button.OkButton, await answer);
	}

	[Fact]
	public void AnAccessKeyMarkerIsSplitOffTheHeader()
	{
		// A trailing "(_S)" is cut from the header and its letter kept as HiddenAccessKey. The
		// space before it stays in the header.
		var button = new Alert.Button { Header = "Save (_S)" };
		Assert.Equal("Save ", button.Header);
		Assert.Equal("S", button.HiddenAccessKey);
	}
}
