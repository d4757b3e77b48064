// Compile-only stand-in for the Windows Script Host object model (the COM library
// "IWshRuntimeLibrary", wshom.ocx), which no package registry serves. It declares just the
// members that AppManager.CreateLnk calls, so that the program builds off Windows. The real
// object is made by COM from its class id; Mono has no COM activation, so CreateLnk cannot run
// here and nothing in this file does any work.
namespace IWshRuntimeLibrary
{
	public interface IWshShortcut
	{
		string TargetPath { get; set; }
		string WorkingDirectory { get; set; }
		string Description { get; set; }
		void Save();
	}

	public interface WshShell
	{
		object CreateShortcut(string pathLink);
	}
}
