/*
 * Drives each window button end to end: each test resets the server and install folders, serves
 * app versions, may install one, clicks a button through Harness.Run, then checks the message
 * boxes and what is left in AppStudio's install folder.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Talnotor.App.Models;
using Xunit;

namespace Talnotor.App.Tests
{
	/// <summary>
	/// Each of the window's jobs, run by its button against the update server's replacement.
	/// </summary>
	public class JobTests
	{
		private static string Installed(string path) => File.ReadAllText(Path.Combine(Harness.AppStudioPath, path));

		private static AppStudioManifest InstalledManifest() =>
			JsonConvert.DeserializeObject<AppStudioManifest>(Installed("manifest.json"));

		/// <summary>
		/// Clicks the named button once the manifest has loaded and returns the message boxes'
		/// texts in order.
		/// </summary>
		private static List<string> Click(string button) => Harness.Run(form => Harness.Button(form, button).PerformClick());

		[Fact]
		public void InstallSkipsADependencyThatIsThereAndUnpacksTheApp()
		{
			Harness.Reset();
			// A unique existing key makes HasDepend treat the dependency as installed, so no
			// download of its installer, which the server would answer with 404, is expected.
			var key = @"SOFTWARE\TalnotorTests\" + Guid.NewGuid().ToString("N");
			Registry.LocalMachine.CreateSubKey(key).Dispose();
			try
			{
				var depend = new AppManifest.DependItem { Name = "Runtime", Url = Harness.Host + "/deps/missing.exe", Exec = "runtime.exe", Registry = key };
				Harness.Serve(AppType.AppStudio, "1.0.0", new Dictionary<string, string> { ["readme.txt"] = "one", ["config/a.ini"] = "a" }, depend);
				Harness.Serve(AppType.AppLink, "1.0.0", new Dictionary<string, string> { ["link.txt"] = "link" });

				var messages = Click("runBtn");

				// The shortcuts that follow need COM, which Mono lacks: that box is not looked at.
				Assert.DoesNotContain(messages, m => m.StartsWith("Could not download"));
				Assert.Equal("one", Installed("readme.txt"));
				Assert.Equal("a", Installed("config/a.ini"));
				Assert.Equal("1.0.0", InstalledManifest().Version);
			}
			finally
			{
				// Removed in finally so a failing assertion leaves no test key in the registry.
				Registry.LocalMachine.DeleteSubKeyTree(key);
			}
		}

		[Fact]
		public void UpgradeReplacesAddsAndDeletesFiles()
		{
			Harness.Reset();
			// old.txt exists only in 1.0.0 and plugins/new/b.dll only in 1.0.1, so the upgrade
			// must delete one file, add one in new nested folders and rewrite readme.txt.
			Harness.Serve(AppType.AppStudio, "1.0.0", new Dictionary<string, string> { ["readme.txt"] = "one", ["old.txt"] = "old", ["config/a.ini"] = "a" });
			Harness.InstallServedAppStudio();
			Harness.Serve(AppType.AppStudio, "1.0.1", new Dictionary<string, string> { ["readme.txt"] = "two", ["config/a.ini"] = "a", ["plugins/new/b.dll"] = "b" });

			var messages = Click("runBtn");

			Assert.Equal(new[] { "Upgrade succeeded" }, messages);
			Assert.Equal("two", Installed("readme.txt"));
			Assert.Equal("b", Installed("plugins/new/b.dll"));
			Assert.False(File.Exists(Path.Combine(Harness.AppStudioPath, "old.txt")));
			Assert.Equal("1.0.1", InstalledManifest().Version);
			// readme.txt, config/a.ini and plugins/new/b.dll; old.txt is no longer listed.
			Assert.Equal(3, InstalledManifest().Files.Count);

			// A file gone from the server once the window has its manifest: the error ends the upgrade.
			Harness.Serve(AppType.AppStudio, "1.0.2", new Dictionary<string, string> { ["readme.txt"] = "three" });
			// With a 20-second limit, a hang adds the text timed out, which the single-message
			// assertion below would reject.
			var failed = Harness.Run(form =>
			{
				// The window's manifest still lists readme.txt, which the server no longer has.
				File.Delete(Path.Combine(Harness.ServerFolder, "1", "readme.txt"));
				Harness.Button(form, "runBtn").PerformClick();
			}, 20);

			Assert.StartsWith("Application error: ", Assert.Single(failed));
			Assert.Equal("1.0.1", InstalledManifest().Version);
		}

		[Fact]
		public void RepairRestoresDamagedAndDeletedFiles()
		{
			Harness.Reset();
			Harness.Serve(AppType.AppStudio, "1.0.0", new Dictionary<string, string> { ["readme.txt"] = "one", ["config/a.ini"] = "a" });
			Harness.InstallServedAppStudio();
			// One file changed and one removed: repair must restore the first's content and
			// recreate the second along with its folder.
			File.WriteAllText(Path.Combine(Harness.AppStudioPath, "readme.txt"), "damaged");
			File.Delete(Path.Combine(Harness.AppStudioPath, "config", "a.ini"));

			// button3 reads Repair while the installed and served manifests agree.
			var messages = Click("button3");

			Assert.Equal(new[] { "Repair succeeded" }, messages);
			Assert.Equal("one", Installed("readme.txt"));
			Assert.Equal("a", Installed("config/a.ini"));
		}

		[Fact]
		public void UninstallRemovesBothAppsFromEitherButton()
		{
			// runBtn when both manifests agree, button3 when the server's differs.
			foreach (var (button, changeServer) in new[] { ("runBtn", false), ("button3", true) })
			{
				Harness.Reset();
				// Asked after the harness has pointed the per-user folders at its own.
				var appLink = AppHelper.AppSetupPath(AppType.AppLink);
				Harness.Serve(AppType.AppStudio, "1.0.0", new Dictionary<string, string> { ["readme.txt"] = "one" });
				Harness.InstallServedAppStudio();
				// AppLink gets only a loose file, yet its whole folder is expected to go.
				Harness.WriteFile(Path.Combine(appLink, "link.txt"), "link");
				if (changeServer) Harness.Serve(AppType.AppStudio, "1.0.1", new Dictionary<string, string> { ["readme.txt"] = "two" });

				var messages = Click(button);

				Assert.Equal(new[] { "Uninstall succeeded" }, messages);
				Assert.False(Directory.Exists(Harness.AppStudioPath));
				Assert.False(Directory.Exists(appLink));
			}
		}

		[Fact]
		public void CloseLeavesEverythingAsItWas()
		{
			Harness.Reset();
			Harness.Serve(AppType.AppStudio, "1.0.0", new Dictionary<string, string> { ["readme.txt"] = "one" });
			Harness.InstallServedAppStudio();
			// Path and content of every installed file, sorted, so any change, addition or removal
			// shows.
			string Snapshot() => string.Join("\n", Directory.GetFiles(Harness.AppStudioPath, "*", SearchOption.AllDirectories)
				.OrderBy(f => f).Select(f => f + ":" + File.ReadAllText(f)));
			var before = Snapshot();

			// button2 closes the window, with no message box and no file change expected.
			var messages = Click("button2");

			Assert.Empty(messages);
			Assert.Equal(before, Snapshot());
		}
	}
}
