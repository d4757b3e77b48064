/*
 * Collects static helpers for fetching manifests from a server API, checking that the server
 * answers, packing and unpacking zip archives, creating and removing shortcuts, stopping running
 * instances, running work on a control's UI thread and looking up localized strings. The two
 * manifest methods each build a URL from the host and send one GET with a five-second limit. They
 * unwrap a ResultData envelope and return null when the status or envelope is not successful.
 * Archive work runs through Task.Run so callers can await it from the UI thread. Problems are
 * reported through AppLogger warnings.
 */
using Talnotor.App.Models;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Compressors.Deflate;
using SharpCompress.Readers;
using SharpCompress.Writers;
using SharpCompress.Writers.Tar;
using SharpCompress.Writers.Zip;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using Talnotor.App.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using File = System.IO.File;
using Path = System.IO.Path;

namespace Talnotor.App
{
	/// <summary>
	/// 程序管理
	/// </summary>
	internal static class AppManager
	{
		/// <summary>
		/// A value in seconds, used for each client's Timeout and for the cancellation token of
		/// each request.
		/// </summary>
		private static readonly int timeout = 5;

		/// <summary>
		/// 获取程序最新清单
		/// </summary>
		public static async Task<Models.AppStudioManifest> GetManifest(string host, string appVersion = null)
		{
			var url = host + "/api/appstudio/manifest?version=" + (string.IsNullOrWhiteSpace(appVersion) ? "" : appVersion);

			HttpClient apiClient = new HttpClient();
			apiClient.Timeout = TimeSpan.FromSeconds(timeout);
			CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeout));

			// Exceptions from the request, including cancellation at the timeout, reach the
			// caller; unlike OnlineTest, this method does not catch them.
			var response = await apiClient.GetAsync(url, cts.Token);
			if (response != null && response.IsSuccessStatusCode)
			{
				var result = await response.Content.ReadAsStringAsync();
				// Data is returned only when the body parses into the envelope and its Success
				// flag is set; a non-success HTTP status returns null without logging.
				if (ResultData<AppStudioManifest>.TryGetContent(result, out var resultData) && resultData.Success)
				{
					return resultData.Data;
				}
				else
				{
					AppLogger.Warn("获取程序清单失败: " + result);
				}
			}
			return null;
		}

		/// <summary>
		/// 获取程序最新清单
		/// </summary>
		public static async Task<Models.AppManifest> GetAppManifest(string host, int appType, string appVersion = null)
		{
			// Same flow as GetManifest with the type added, for example type 2 and version 1.0
			// give {host}/api/app/manifest?type=2&version=1.0.
			var url = $"{host}/api/app/manifest?type={appType}&version=" + (string.IsNullOrWhiteSpace(appVersion) ? "" : appVersion);

			HttpClient apiClient = new HttpClient();
			apiClient.Timeout = TimeSpan.FromSeconds(timeout);
			CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeout));

			var response = await apiClient.GetAsync(url, cts.Token);
			if (response != null && response.IsSuccessStatusCode)
			{
				var result = await response.Content.ReadAsStringAsync();
				if (ResultData<AppManifest>.TryGetContent(result, out var resultData) && resultData.Success)
				{
					return resultData.Data;
				}
				else
				{
					AppLogger.Warn("获取程序清单失败: " + result);
				}
			}
			return null;
		}

		/// <summary>
		/// 测试服务器是否在线
		/// </summary>
		public static async Task<bool> OnlineTest(string host)
		{
			try
			{
				HttpClient apiClient = new HttpClient();
				apiClient.Timeout = TimeSpan.FromSeconds(timeout);
				CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeout));
				// Any exception here, including a timeout, is caught so the result is just false.
				var response = await apiClient.GetAsync(host + "/Common/Test", cts.Token);
				if (response != null && response.IsSuccessStatusCode)
				{
					return true;
				}
			}
			catch (Exception) { }
			return false;
		}

		/// <summary>
		/// 将本地文件夹压缩成Zip文件
		/// </summary>
		/// <param name="dir">文件夹路径名</param>
		/// <param name="file">目标文件名</param>
		public static async Task<bool> Compress(string dir, string file)
		{
			if (!Directory.Exists(dir))
				return false;

			var path = Path.GetDirectoryName(file);
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);

			// Exceptions from building or saving the archive surface through the awaited task, so
			// reaching the return means the zip was saved.
			await Task.Run(() =>
			{
				using (var archive = ArchiveFactory.Create(ArchiveType.Zip))
				{
					archive.AddAllFromDirectory(dir);
					archive.SaveTo(file, new ZipWriterOptions(CompressionType.Deflate)
					{
						DeflateCompressionLevel = CompressionLevel.Level4
					});
				}
			});
			return true;
		}

		/// <summary>
		/// 将Zip文件解压到指定文件夹下
		/// </summary>
		/// <param name="file">文件名</param>
		/// <param name="dir">解压的文件路径名</param>
		/// <param name="remove">解压成功后是否删除文件</param>
		public static async Task<bool> Decompress(string file, string dir, bool remove = true)
		{
			// False is returned only for a missing archive; entries skipped below still give true.
			if (!File.Exists(file))
				return false;

			if (!Directory.Exists(dir))
				Directory.CreateDirectory(dir);

			await Task.Run(() =>
			{
				using (var read = File.OpenRead(file))
				{
					using (var archive = ArchiveFactory.Open(read))
					{
						foreach (var entry in archive.Entries)
						{
							// Directory entries are skipped because ExtractFullPath recreates the
							// folders of each file entry.
							if (!entry.IsDirectory)
							{
								// Entries whose resolved path lands outside dir are logged and
								// skipped, not written.
								if (!IsInsideDirectory(dir, entry.Key))
								{
									AppLogger.Warn("解压项路径超出目标目录: " + entry.Key);
									continue;
								}
								entry.WriteToDirectory(dir, new ExtractionOptions()
								{
									ExtractFullPath = true,
									Overwrite = true
								});
							}
						}
					}
				}
				// The archive is deleted only after the loop finishes; an exception during
				// extraction ends the task before this line and leaves the file in place.
				if (remove) File.Delete(file);
			});
			return true;
		}

		/// <summary>
		/// Resolves the entry against dir and compares prefixes; the added separator keeps C:\out
		/// from matching C:\outside. For example, dir C:\out and key ..\x.txt resolve to C:\x.txt,
		/// which does not start with C:\out\, so the result is false; a null or empty key is also
		/// rejected.
		/// </summary>
		private static bool IsInsideDirectory(string dir, string entryKey)
		{
			if (string.IsNullOrEmpty(entryKey))
				return false;
			var baseDir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			var target = Path.GetFullPath(Path.Combine(baseDir, entryKey));
			return target.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Runs action on the control's UI thread, waiting through Invoke when called from another
		/// thread. Disposing, disposed or handle-less controls are skipped, and the check repeats
		/// inside the marshalled delegate because the control can close while the call waits.
		/// </summary>
		public static void InvokeOnUiThreadIfRequired(this Control control, Action action)
		{
			// 防止窗体关闭时异常退出问题
			if (control.Disposing || control.IsDisposed || !control.IsHandleCreated)
				return;

			if (control.InvokeRequired)
			{
				control.Invoke(new Action(() =>
				{
					if (control.Disposing || control.IsDisposed || !control.IsHandleCreated)
						return;
					action?.Invoke();
				}));
			}
			else
			{
				action.Invoke();
			}
		}

		/// <summary>
		/// 在桌面创建快捷方式
		/// </summary>
		public static void CreateLnk(AppStudioManifest app)
		{
			string lnkName = app.Name + ".lnk";
			// The shortcut target is the file named app.Name in the install folder for the app's
			// type, and that folder is the working directory.
			var setupPath = AppHelper.AppSetupPath((AppType)app.AppType);
			var inputPath = Path.Combine(setupPath, app.Name);
			var outputPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), lnkName);
			var startMenuPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), @"Programs\Talnotor", lnkName);
			// The Programs subfolder under the Start Menu is created first so Save has a folder to
			// write into.
			var dir = Path.GetDirectoryName(startMenuPath);
			if (!Directory.Exists(dir))
				Directory.CreateDirectory(dir);

			// Creates the COM shell object through late binding from its fixed CLSID and uses it
			// through the WshShell interop type.
			IWshRuntimeLibrary.WshShell shell =
				(IWshRuntimeLibrary.WshShell)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));
			// CreateShortcut only builds the shortcut object; nothing is written to disk until
			// Save.
			var startMenuShortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(startMenuPath);
			startMenuShortcut.TargetPath = inputPath;
			startMenuShortcut.WorkingDirectory = setupPath;
			startMenuShortcut.Description = app.Description;
			startMenuShortcut.Save();
			var desktopShortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(outputPath);
			desktopShortcut.TargetPath = inputPath;
			desktopShortcut.WorkingDirectory = setupPath;
			desktopShortcut.Description = app.Description;
			desktopShortcut.Save();

		}

		/// <summary>
		/// 移除桌面快捷方式
		/// </summary>
		public static void RemoveLnk(AppStudioManifest app)
		{
			string lnkName = app.Name + ".lnk";
			var outputPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), lnkName);
			// Each shortcut is deleted only if present, so calling this when none exist does
			// nothing.
			if (File.Exists(outputPath))
				File.Delete(outputPath);
			outputPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), @"Programs\Talnotor", lnkName);
			if (File.Exists(outputPath))
				File.Delete(outputPath);
		}

		/// <summary>
		/// 关闭可能开启的程序
		/// </summary>
		public static bool CloseApp()
		{
			// The extension is stripped because GetProcessesByName matches process names without
			// .exe.
			var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension("AppStudio.exe"));
			if (processes != null && processes.Length > 0)
			{
				foreach (var process in processes)
				{
					try
					{
						process.Kill();
					}
					catch
					{
						// Returns at the first process that cannot be killed, leaving later
						// matches untried; true means every match was sent Kill or none was
						// running.
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// A null str gives false and a null value gives true; otherwise the result is an IndexOf
		/// search with the given comparison.
		/// </summary>
		internal static bool Contains(this string str, string value, StringComparison comparison)
		{
			if (str == null) return false;
			if (value == null) return true;
			return str.IndexOf(value, comparison) >= 0;
		}

		public static string GetString(string key)
		{
			// Looks up the key for the current UI culture and falls back to the key itself, so a
			// missing resource shows its name instead of null.
			return Resource.ResourceManager.GetString(key, Thread.CurrentThread.CurrentUICulture) ?? key;
		}
	}
}
