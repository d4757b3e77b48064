/*
 * Declares a disposable sink to which AppLogger hands each formatted log line, such as a file
 * handler or a test capture.
 */
using System;

namespace Talnotor.App
{
	/// <summary>
	/// 日志处理器
	/// </summary>
	public interface ILoggerHandler : IDisposable
	{
		/// <summary>
		/// Takes one line already carrying severity and time, such as "&lt;3&gt;09:05:07 a message"
		/// for an Info call.
		/// </summary>
		void WriteLine(string log);
	}
}
