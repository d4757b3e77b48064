/*
 * Checks which buttons the window offers for each install state, and that an empty server is
 * reported before the window closes.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Talnotor.App.Tests
{
	public class StartTests
	{
		/// <summary>
		/// Reads runBtn's text and button3's visibility and text once the manifest has loaded, then
		/// closes the window; no message box may appear.
		/// </summary>
		private static (string run, bool repairVisible, string repair) Offer()
		{
			(string, bool, string) offer = default;
			var messages = Harness.Run(form =>
			{
				offer = (Harness.Button(form, "runBtn").Text, Harness.Button(form, "button3").Visible, Harness.Button(form, "button3").Text);
				form.Close();
			});
			Assert.Empty(messages);
			return offer;
		}

		[Fact]
		public void WindowOffersWhatFitsTheInstalledApp()
		{
			Harness.Reset();
			Harness.Serve(AppType.AppStudio, "1.0.0", new Dictionary<string, string> { ["readme.txt"] = "one", ["config/a.ini"] = "a" });

			var fresh = Offer();
			Assert.Equal("Install", fresh.run);
			Assert.False(fresh.repairVisible);

			Harness.InstallServedAppStudio();
			Assert.Equal(("Uninstall", true, "Repair"), Offer());

			// The served Version stays 1.0.0, but changing one file's hash changes the computed
			// FileVersion, so runBtn offers Upgrade.
			File.WriteAllText(Path.Combine(Harness.ServerFolder, "1", "config", "a.ini"), "changed");
			Assert.Equal(("Upgrade", true, "Uninstall"), Offer());
		}

		[Fact]
		public void NoAppOnTheServerIsReportedAndTheWindowCloses()
		{
			Harness.Reset();

			var messages = Harness.Run(form => form.Close());

			Assert.Equal(new[] { "Could not get the application manifest" }, messages);
		}
	}
}
