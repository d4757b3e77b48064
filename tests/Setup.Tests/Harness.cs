using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Talnotor.App.Models;
using Talnotor.UpdateServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talnotor.App.Tests
{
	/// <summary>
	/// Runs MainForm as the program does, against the update server's replacement started in this
	/// process, with the per-user install folders under a temporary XDG_DATA_HOME. Every form runs on
	/// one long-lived STA thread: Mono's WinForms hangs when a second thread runs a message loop.
	/// </summary>
	internal static class Harness
	{
		// One fixed folder, laid anew by each test, so that runs leave no more than one behind.
		public static readonly string Root = Path.Combine(Path.GetTempPath(), "setup-tests");
		public static readonly string ServerFolder = Path.Combine(Root, "server");
		public static readonly string Host;
		private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

		static Harness()
		{
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			Host = "http://127.0.0.1:" + port;
			Environment.SetEnvironmentVariable("TALNOTOR_HOST", Host);
			Directory.CreateDirectory(ServerFolder);
			new Server(port, ServerFolder).Start();
			var thread = new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
		}

		public static string AppStudioPath => AppHelper.AppSetupPath(AppType.AppStudio);

		/// <summary>
		/// Lays the server's folder and the install folders anew: no apps on the server, none installed.
		/// </summary>
		public static void Reset()
		{
			foreach (var dir in new[] { ServerFolder, Path.Combine(Root, "data") })
			{
				if (Directory.Exists(dir)) Directory.Delete(dir, true);
			}
			Directory.CreateDirectory(ServerFolder);
		}

		/// <summary>
		/// Puts app type N on the server: its json file and its files (relative path to content).
		/// </summary>
		public static void Serve(AppType type, string version, IDictionary<string, string> files, params AppManifest.DependItem[] depends)
		{
			var values = new { Name = type.ToString(), Version = version, Description = type + " test", Depends = depends };
			File.WriteAllText(Path.Combine(ServerFolder, (int)type + ".json"), JsonConvert.SerializeObject(values));
			var dir = Path.Combine(ServerFolder, ((int)type).ToString());
			if (Directory.Exists(dir)) Directory.Delete(dir, true);
			Directory.CreateDirectory(dir);
			foreach (var file in files) WriteFile(Path.Combine(dir, file.Key), file.Value);
		}

		public static void WriteFile(string path, string content)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, content);
		}

		/// <summary>
		/// Installs the server's AppStudio as a finished install leaves it: its files and its manifest.
		/// </summary>
		public static void InstallServedAppStudio()
		{
			var json = new WebClient().DownloadString(Host + "/api/appstudio/manifest?version=");
			var manifest = JsonConvert.DeserializeObject<ResultData<AppStudioManifest>>(json).Data;
			var source = Path.Combine(ServerFolder, "1");
			foreach (var file in manifest.Files)
			{
				WriteFile(Path.Combine(AppStudioPath + file.Directory, file.Name), File.ReadAllText(Path.Combine(source + file.Directory, file.Name)));
			}
			File.WriteAllText(Path.Combine(AppStudioPath, "manifest.json"), JsonConvert.SerializeObject(manifest));
		}

		/// <summary>
		/// Shows a new MainForm and runs it until it closes. Once its manifest is loaded (the status
		/// label is cleared), <paramref name="onReady"/> runs on the form's thread. Every message box is
		/// answered with its first button. Returns the message boxes' texts in order.
		/// </summary>
		public static List<string> Run(Action<MainForm> onReady, int seconds = 60)
		{
			var messages = new List<string>();
			var done = new TaskCompletionSource<Exception>();
			work.Add(() =>
			{
				try
				{
					var form = new MainForm();
					var deadline = DateTime.Now.AddSeconds(seconds);
					var ready = false;
					var answered = new HashSet<Form>();
					using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
					{
						timer.Tick += (s, e) =>
						{
							foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
							{
								if (!answered.Add(box)) continue;
								messages.Add(MessageText(box));
								((Button[])Field(box, "buttons"))[0].PerformClick();
							}
							if (!ready && form.Controls["statusLab"].Text == "" && Application.OpenForms.Count == 1)
							{
								ready = true;
								// Posted, not called: a box that the action opens must not block this tick.
								form.BeginInvoke(onReady, form);
							}
							if (DateTime.Now > deadline)
							{
								messages.Add("timed out");
								deadline = DateTime.MaxValue;
								form.Close();
							}
						};
						timer.Start();
						Application.Run(form);
					}
					done.SetResult(null);
				}
				catch (Exception ex)
				{
					done.SetResult(ex);
				}
			});
			if (!done.Task.Wait(TimeSpan.FromSeconds(seconds + 30))) throw new TimeoutException("The form's thread hangs");
			if (done.Task.Result != null) throw new Exception("The form failed", done.Task.Result);
			return messages;
		}

		public static Button Button(Form form, string name) => (Button)form.Controls[name];

		/// <summary>
		/// Mono's message box is a form that keeps its text in a field of its own.
		/// </summary>
		private static string MessageText(Form box) => (string)Field(box, "msgbox_text");

		private static object Field(object target, string name) =>
			target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
	}
}
