/*
 * Writes timestamped log lines tagged with a severity number to a daily text file in a logs
 * folder. The static constructor finds that folder and takes the base file name from the current
 * process name. It then registers one file handler. Every public level method formats its message
 * and passes it to the private WriteLine, which adds the severity and time and gives the line to
 * each handler. The file handler serializes writes with a lock and reopens its stream when the day
 * changes. It appends or starts over depending on the timestamp it wrote as the file's first line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Talnotor.App
{
	public static class AppLogger
	{
		/// <summary>
		/// These numeric values go into each line as the &lt;n&gt; prefix, so a lower number means
		/// a higher severity, and renumbering them changes existing log output.
		/// </summary>
		public enum LogSeverity : byte
		{
			Crit = 0,
			Error = 1,
			Warn = 2,
			Info = 3,
			Debug = 4,
			Trace = 5
		}

		/// <summary>
		/// Owns one StreamWriter at a time, created on the first write and replaced on each day
		/// change; every access to it goes through lockWriter.
		/// </summary>
		private class LocalFileHandler : ILoggerHandler
		{
			/// <summary>
			/// Zero never equals a real DayOfYear (1 to 366), so the first WriteLine always opens a
			/// stream.
			/// </summary>
			private int lastday = 0;
			private StreamWriter writer;
			private readonly string fileName;
			private readonly object lockWriter;

			public LocalFileHandler(string fileName)
			{
				this.fileName = fileName;
				this.lockWriter = new object();
			}

			/// <summary>
			/// 创建文件流。
			/// 如果文件不存在则直接创建；如果存在则判断创建日期，如果不是今天则清空重写，否则追加内容。
			/// <param name="name">文件名</param>
			/// </summary>
			private static StreamWriter CreateStream(string name)
			{
				string path;
				if (string.IsNullOrEmpty(name))
				{
					// The default name uses only the day of the month, for example <logName>_7.log
					// on the 7th, so the same name returns each month; the date check below
					// decides whether the old content is kept.
					path = Path.Combine(logPath, string.Format("{0}_{1}.log", logName, DateTime.Now.Day));
				}
				else
				{
					path = Path.Combine(logPath, name);
				}

				bool overWrite = false; //是否重写
				if (File.Exists(path))
				{
					using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						using (var reader = new StreamReader(fs, Encoding.UTF8))
						{
							// This first line is the timestamp that CreateStream writes on every
							// open, so it records the day the file was started.
							string line = reader.ReadLine();
							if (!DateTime.TryParse(line, out var time))
							{
								overWrite = true; //非自定义格式的时间
							}
							else if (time.Date != DateTime.Now.Date)
							{
								overWrite = true; //日志创建日期不是今天
							}
						}
					}
					if (overWrite)
					{
						try
						{
							File.Delete(path);
						}
						catch
						{
							// If the outdated file cannot be deleted, logging goes to the same
							// path with .tmp appended.
							path += ".tmp";
						}
					}
				}

				FileStream fileStream;
				try
				{
					fileStream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
				}
				catch
				{
					// Opening fails when the file is held elsewhere, so the process id gives this
					// process its own file, for example name[1234]_7.log.
					path = Path.Combine(logPath, string.Format("{0}[{1}]_{2}.log", logName, Process.GetCurrentProcess().Id, DateTime.Now.Day));
					fileStream = new FileStream(path, FileMode.Append, FileAccess.Write);
				}

				var writer = new StreamWriter(fileStream, Encoding.UTF8);
				// This header line is what a later CreateStream parses to choose between appending
				// and starting over.
				if (writer != null) writer.WriteLine(DateTime.Now.ToString());
				return writer;
			}

			public void Dispose()
			{
				if (writer != null)
					writer.Dispose();
			}

			public void WriteLine(string log)
			{
				lock (lockWriter)
				{
					var now = DateTime.Now;
					// Day changes are detected by DayOfYear, so the stream is reopened, and the
					// append-or-overwrite decision re-run, once per new day.
					if (now.DayOfYear != lastday)
					{
						if (writer != null) { writer.Dispose(); writer = null; }
						writer = CreateStream(fileName);
						lastday = now.DayOfYear;
					}
					writer.WriteLine(log);
					// Flushing after every line keeps the file current even if the process ends
					// without Dispose.
					writer.Flush();
				}
			}
		}

		#region 属性字段

		private static readonly string logPath;
		private static readonly string logName;
		private static readonly IList<ILoggerHandler> handlers;

		#endregion

		#region 构造方法

		static AppLogger()
		{
			logPath = AppHelper.GetFullPath("logs");
			if (!Directory.Exists(logPath)) Directory.CreateDirectory(logPath);
			var processName = Process.GetCurrentProcess().ProcessName;
			logName = Path.GetFileNameWithoutExtension(processName);
			//文件处理器
			handlers = new List<ILoggerHandler>() { new LocalFileHandler(null) };
		}
		#endregion

		#region 日志接口

		/// <summary>
		/// 记录严重（极高）的内部错误或补货的异常信息。通常引发程序终止。
		/// </summary>
		public static void Critical(string message)
		{
			WriteLine(message, LogSeverity.Crit);
		}

		/// <summary>
		/// 记录严重（极高）的内部错误或补货的异常信息。通常引发程序终止。
		/// </summary>
		public static void Critical(string format, params object[] args)
		{
			Critical(string.Format(format, args));
		}

		/// <summary>
		/// 记录严重（高）的内部错误或补货的异常信息。通常不引发程序终止。
		/// </summary>
		public static void Error(Exception ex, string message)
		{
			Error(string.Empty, ex, message);
		}

		/// <summary>
		/// 记录严重（高）的内部错误或补货的异常信息。通常不引发程序终止。
		/// </summary>
		public static void Error(Exception ex, string format, params object[] args)
		{
			Error(string.Empty, ex, string.Format(format, args));
		}

		/// <summary>
		/// 记录严重（高）的内部错误或补货的异常信息。通常不引发程序终止。
		/// </summary>
		public static void Error(object sender, Exception ex, string message)
		{
			// ex must be non-null because its Message and StackTrace are read; the overloads
			// without a sender pass an empty string, which produces "source:;" in the output.
			WriteLine(string.Format("source:{0}; message:{1};\r\n\terror:{2}\r\n\ttrace:{3}", sender, message, ex.Message, ex.StackTrace), LogSeverity.Error);
		}

		/// <summary>
		/// 记录可识别为应用程序流中的非正常行为的诊断事件。不含错误的事件。
		/// </summary>
		public static void Warn(string message)
		{
			WriteLine(message, LogSeverity.Warn);
		}

		/// <summary>
		/// 记录可识别为应用程序流中的非正常行为的诊断事件。不含错误的事件。
		/// </summary>
		public static void Warn(string format, params object[] args)
		{
			Warn(string.Format(format, args));
		}

		/// <summary>
		/// 跟踪应用程序的一般流。可能具有长期值。
		/// </summary>
		public static void Info(string message)
		{
			WriteLine(message, LogSeverity.Info);
		}

		/// <summary>
		/// 跟踪应用程序的一般流。可能具有长期值。
		/// </summary>
		public static void Info(string format, params object[] args)
		{
			Info(string.Format(format, args));
		}

		/// <summary>
		/// 用于调试的诊断消息，含有中间状态，仅为调试目的。
		/// </summary>
		public static void Debug(string message)
		{
			WriteLine(message, LogSeverity.Debug);
		}

		/// <summary>
		/// 用于调试的诊断消息，含有中间状态，仅为调试目的。
		/// </summary>
		public static void Debug(string format, params object[] args)
		{
			Debug(string.Format(format, args));
		}

		/// <summary>
		/// 详细的应用程序的执行跟踪消息。
		/// </summary>
		public static void Trace(string message)
		{
			WriteLine(message, LogSeverity.Trace);
		}

		/// <summary>
		/// 详细的应用程序的执行跟踪消息。
		/// </summary>
		public static void Trace(string format, params object[] args)
		{
			Trace(string.Format(format, args));
		}

		#endregion

		/// <summary>
		/// 执行写入动作
		/// </summary>
		private static void WriteLine(string log, LogSeverity severity)
		{
			foreach (var handler in handlers)
			{
				// An Info call yields a line such as <3>14:05:09 text; only the time is written
				// per line because the file's header line carries the date.
				handler.WriteLine(string.Format("<{0}>{1} {2}", (byte)severity, DateTime.Now.ToString("HH:mm:ss"), log));
			}
		}
	}
}
