/*
 * Extends the common manifest with AppStudio's version text, a file version, a description and two
 * lists of program files.
 */
using System.Collections.Generic;

namespace Talnotor.App.Models
{
	/// <summary>
	/// AppStudio 程序清单
	/// </summary>
	public class AppStudioManifest : AppManifest
	{
		public string Version { get; set; }
		public string FileVersion { get; set; }
		public string Description { get; set; }
		public List<DataItem> Files { get; set; } = new List<DataItem>();
		public List<DataItem> LocalFiles { get; set; } = new List<DataItem>();
	}
}
