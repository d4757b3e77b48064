using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xunit;

namespace Talnotor.App.Tests
{
	public class AppLoggerTests
	{
		private static readonly string logs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");

		private static string[] ReadLines(string path) => File.ReadAllText(path).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

		[Fact]
		public void EachLineCarriesSeverityAndTimeInTodaysFile()
		{
			using (var log = new LogCapture())
			{
				AppLogger.Info("a message");

				Assert.Matches(new Regex(@"^<3>\d\d:\d\d:\d\d a message$"), Assert.Single(log.Lines, l => l.EndsWith(" a message")));
			}
			var name = string.Format("{0}_{1}.log", Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().ProcessName), DateTime.Now.Day);
			Assert.True(File.Exists(Path.Combine(logs, name)));
		}

		[Fact]
		public void AFileFromAnotherDayIsReplacedAndTodaysIsAppendedTo()
		{
			var now = DateTime.Now;
			// A year earlier on the same day of the year: only the year tells the two apart.
			var yearAgo = new DateTime(now.Year - 1, 1, 1, now.Hour, now.Minute, now.Second).AddDays(now.DayOfYear - 1);
			var handlerType = typeof(AppLogger).GetNestedType("LocalFileHandler", BindingFlags.NonPublic);
			// As in the program, AppLogger is set up (and makes the logs folder) before a handler writes.
			RuntimeHelpers.RunClassConstructor(typeof(AppLogger).TypeHandle);
			string[] WriteTo(string name, DateTime opened)
			{
				var path = Path.Combine(logs, name);
				File.WriteAllLines(path, new[] { opened.ToString(), "earlier line" });
				using (var handler = (ILoggerHandler)Activator.CreateInstance(handlerType, name))
				{
					handler.WriteLine("new line");
				}
				var lines = ReadLines(path);
				File.Delete(path);
				return lines;
			}

			var old = WriteTo("year-ago-" + Guid.NewGuid() + ".log", yearAgo);
			var today = WriteTo("today-" + Guid.NewGuid() + ".log", now);

			Assert.Equal(2, old.Length);
			Assert.Equal(now.Date, DateTime.Parse(old[0]).Date);
			Assert.Equal("new line", old[1]);
			Assert.Equal(new[] { "earlier line", "new line" }, new[] { today[1], today[3] });

			// Today's file still open in another instance: the second writes to a file named with its process id.
			var open = "open-" + Guid.NewGuid() + ".log";
			var own = Path.Combine(logs, string.Format("{0}[{1}]_{2}.log", Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().ProcessName), Process.GetCurrentProcess().Id, now.Day));
			using (var first = (ILoggerHandler)Activator.CreateInstance(handlerType, open))
			using (var second = (ILoggerHandler)Activator.CreateInstance(handlerType, open))
			{
				first.WriteLine("first");
				second.WriteLine("second");
			}
			Assert.Equal("first", ReadLines(Path.Combine(logs, open))[1]);
			Assert.Equal("second", ReadLines(own)[1]);
			File.Delete(Path.Combine(logs, open));
			File.Delete(own);
		}
	}

	/// <summary>
	/// Records every line that AppLogger hands its handlers while it is open. AppLogger holds today's
	/// file open for writing, and File.ReadAllText lets no writer share the file, so it can't read it.
	/// </summary>
	internal sealed class LogCapture : ILoggerHandler
	{
		private static IList<ILoggerHandler> Handlers =>
			(IList<ILoggerHandler>)typeof(AppLogger).GetField("handlers", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

		public readonly List<string> Lines = new List<string>();

		public LogCapture()
		{
			Handlers.Add(this);
		}

		public void WriteLine(string log)
		{
			lock (Lines) Lines.Add(log);
		}

		public void Dispose()
		{
			Handlers.Remove(this);
		}
	}
}
