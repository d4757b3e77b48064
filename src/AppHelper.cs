/*
 * Builds the program's paths and checks dependencies: files beside the executable, one install
 * folder per app type under local application data, and a dependency counted as present when its
 * registry key exists under HKEY_LOCAL_MACHINE.
 */
using Microsoft.Win32;
using System;
using System.IO;
using Talnotor.App.Models;

namespace Talnotor.App
{
	internal static class AppHelper
	{
		/// <summary>
		/// 程序所在目录下的路径
		/// </summary>
		public static string GetFullPath(string path)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
		}

		/// <summary>
		/// 程序的安装目录
		/// </summary>
		public static string AppSetupPath(AppType appType)
		{
			// The enum's name, not its number, ends the path.
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talnotor", appType.ToString());
		}

		/// <summary>
		/// 依赖项是否已安装：HKEY_LOCAL_MACHINE 下的注册表项存在
		/// </summary>
		public static bool HasDepend(AppManifest.DependItem dep)
		{
			using (var key = Registry.LocalMachine.OpenSubKey(dep.Registry))
			{
				return key != null;
			}
		}
	}
}
