// Replacement of the update server that the Setup program talks to, which can't be had here.
// It serves on 127.0.0.1 what Setup asks of its server, computed from a folder:
//   <folder>/<N>.json  the values of app type N that can't be computed (Name, Version, Description, Depends)
//   <folder>/<N>/      the files of app type N
// Any other path is served as the file at that path under <folder> (dependency installers).
// Usage: UpdateServer.exe <port> <folder>
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Talnotor.App.Models;

namespace Talnotor.UpdateServer
{
	public class Server : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		private readonly string folder;

		public Server(int port, string folder)
		{
			this.folder = Path.GetFullPath(folder);
			listener.Prefixes.Add($"http://127.0.0.1:{port}/");
		}

		public void Start()
		{
			listener.Start();
			new Thread(() =>
			{
				while (listener.IsListening)
				{
					HttpListenerContext context;
					try { context = listener.GetContext(); }
					catch (Exception) { return; }
					ThreadPool.QueueUserWorkItem(_ => Handle(context));
				}
			}) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			listener.Close();
		}

		private void Handle(HttpListenerContext context)
		{
			var request = context.Request;
			var path = Uri.UnescapeDataString(request.Url.AbsolutePath);
			int status = 200;
			byte[] body;
			try
			{
				if (path == "/Common/Test")
					body = new byte[0];
				else if (path == "/api/appstudio/manifest")
					body = ManifestReply(1);
				else if (path == "/api/app/manifest")
					body = ManifestReply(int.Parse(request.QueryString["type"]));
				else if (path == "/api/app/download")
					body = Zip(int.Parse(request.QueryString["type"]));
				else if (path.StartsWith("/api/app/download/"))
					body = File.ReadAllBytes(Path.Combine(AppFolder(1) + request.QueryString["dir"], path.Substring("/api/app/download/".Length)));
				else
					body = File.ReadAllBytes(Path.Combine(folder, path.TrimStart('/')));
			}
			catch (IOException)
			{
				status = 404;
				body = new byte[0];
			}
			Console.WriteLine("{0} {1} {2}", status, request.HttpMethod, request.Url.PathAndQuery);
			var response = context.Response;
			response.StatusCode = status;
			response.ContentLength64 = body.Length;
			response.OutputStream.Write(body, 0, body.Length);
			response.Close();
		}

		private string AppFolder(int type)
		{
			return Path.Combine(folder, type.ToString());
		}

		/// <summary>
		/// The json file's values with AppType, Files and FileVersion computed from the app's folder;
		/// null when the folder has no json file for that type.
		/// </summary>
		private AppStudioManifest Manifest(int type)
		{
			var json = Path.Combine(folder, type + ".json");
			if (!File.Exists(json))
				return null;
			var manifest = JsonConvert.DeserializeObject<AppStudioManifest>(File.ReadAllText(json));
			manifest.AppType = type;
			manifest.LocalFiles = new List<AppManifest.DataItem>();
			var dir = AppFolder(type);
			manifest.Files = (Directory.Exists(dir) ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories) : new string[0])
				.OrderBy(f => f, StringComparer.Ordinal)
				.Select(f => new AppManifest.DataItem
				{
					Name = Path.GetFileName(f),
					Directory = Path.GetDirectoryName(f).Substring(dir.Length),
					Hash = Md5(File.ReadAllBytes(f))
				}).ToList();
			manifest.FileVersion = Md5(Encoding.UTF8.GetBytes(string.Join("\n", manifest.Files.Select(f => f.Directory + "/" + f.Name + ":" + f.Hash))));
			return manifest;
		}

		private byte[] ManifestReply(int type)
		{
			var manifest = Manifest(type);
			var result = new ResultData<AppStudioManifest> { Success = manifest != null, Data = manifest };
			return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result));
		}

		/// <summary>
		/// The app's folder as a zip, with its manifest as manifest.json at the root.
		/// </summary>
		private byte[] Zip(int type)
		{
			var manifest = Manifest(type) ?? throw new FileNotFoundException(type + ".json");
			var dir = AppFolder(type);
			using (var stream = new MemoryStream())
			{
				using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
				{
					foreach (var file in manifest.Files)
					{
						var name = (file.Directory + "/" + file.Name).Replace('\\', '/').TrimStart('/');
						using (var entry = zip.CreateEntry(name).Open())
						{
							var data = File.ReadAllBytes(Path.Combine(dir + file.Directory, file.Name));
							entry.Write(data, 0, data.Length);
						}
					}
					using (var entry = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
					{
						entry.Write(JsonConvert.SerializeObject(manifest));
					}
				}
				return stream.ToArray();
			}
		}

		private static string Md5(byte[] data)
		{
			using (var md5 = MD5.Create())
			{
				return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
			}
		}
	}

	internal static class Program
	{
		private static void Main(string[] args)
		{
			using (var server = new Server(int.Parse(args[0]), args[1]))
			{
				server.Start();
				Console.WriteLine("Serving {0} on http://127.0.0.1:{1}", Path.GetFullPath(args[1]), args[0]);
				Thread.Sleep(Timeout.Infinite);
			}
		}
	}
}
