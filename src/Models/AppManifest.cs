using System.Collections.Generic;

namespace Talnotor.App.Models
{
	/// <summary>
	/// 程序清单
	/// </summary>
	public class AppManifest
	{
		public string Name { get; set; }

		/// <summary>
		/// 程序类型，见 AppType
		/// </summary>
		public int AppType { get; set; }

		public List<DependItem> Depends { get; set; } = new List<DependItem>();

		/// <summary>
		/// 依赖项
		/// </summary>
		public class DependItem
		{
			public string Name { get; set; }
			public string Url { get; set; }
			/// <summary>
			/// 下载后的文件名
			/// </summary>
			public string Exec { get; set; }
			public string CommandLine { get; set; }
			/// <summary>
			/// 下载到本地的完整路径
			/// </summary>
			public string FileName { get; set; }
			/// <summary>
			/// HKEY_LOCAL_MACHINE 下表示已安装的注册表项
			/// </summary>
			public string Registry { get; set; }
		}

		/// <summary>
		/// 程序文件
		/// </summary>
		public class DataItem
		{
			public string Name { get; set; }
			public string Directory { get; set; }
			public string Hash { get; set; }
		}
	}
}
