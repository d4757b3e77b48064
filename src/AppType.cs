namespace Talnotor.App
{
	/// <summary>
	/// 程序类型，数值即服务器的 type
	/// </summary>
	public enum AppType
	{
		AppStudio = 1,
		AppLink = 2
	}
}
