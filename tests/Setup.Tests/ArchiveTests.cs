/*
 * Tests the archive round trip and the skipping of entries that point outside the target folder,
 * each test under its own temporary folder that Dispose deletes.
 */
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Writers;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Talnotor.App.Tests
{
	public class ArchiveTests : IDisposable
	{
		/// <summary>
		/// xUnit makes one instance per test, so each test gets its own GUID folder.
		/// </summary>
		private readonly string root = Path.Combine(Path.GetTempPath(), "archive-tests-" + Guid.NewGuid().ToString("N"));

		public void Dispose()
		{
			Directory.Delete(root, true);
		}

		[Fact]
		public async Task CompressThenDecompressGivesTheSameFilesAndRemovesTheArchive()
		{
			var source = Path.Combine(root, "source");
			Harness.WriteFile(Path.Combine(source, "a.txt"), "a");
			Harness.WriteFile(Path.Combine(source, "sub", "b.txt"), "b");
			var zip = Path.Combine(root, "out", "app.zip");
			var target = Path.Combine(root, "target");

			// The out folder is never made here, so Compress is expected to succeed with a missing
			// output folder.
			Assert.True(await AppManager.Compress(source, zip));
			// With true the archive is expected to be gone afterwards; with false, below, it
			// stays.
			Assert.True(await AppManager.Decompress(zip, target, true));

			Assert.Equal("a", File.ReadAllText(Path.Combine(target, "a.txt")));
			Assert.Equal("b", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
			Assert.Equal(2, Directory.GetFiles(target, "*", SearchOption.AllDirectories).Length);
			Assert.False(File.Exists(zip));
		}

		[Fact]
		public async Task AnEntryThatLeavesTheFolderIsSkippedAndLogged()
		{
			var zip = Path.Combine(root, "evil.zip");
			Directory.CreateDirectory(root);
			using (var archive = ZipArchive.Create())
			{
				// Followed literally, this entry would land in root beside target rather than
				// inside it.
				archive.AddEntry("../x.txt", new MemoryStream(Encoding.UTF8.GetBytes("outside")), true);
				archive.AddEntry("ok.txt", new MemoryStream(Encoding.UTF8.GetBytes("inside")), true);
				archive.SaveTo(zip, new WriterOptions(CompressionType.Deflate));
			}
			var target = Path.Combine(root, "target");

			using (var log = new LogCapture())
			{
				Assert.True(await AppManager.Decompress(zip, target, false));

				// The skipped entry's name ends a logged line.
				Assert.Contains(log.Lines, l => l.EndsWith("../x.txt"));
			}

			Assert.Equal("inside", File.ReadAllText(Path.Combine(target, "ok.txt")));
			Assert.False(File.Exists(Path.Combine(root, "x.txt")));
			Assert.True(File.Exists(zip));
		}
	}
}
