using System.Resources;

namespace Talnotor.App.Properties
{
	/// <summary>
	/// 界面文本资源（Resource.resx）
	/// </summary>
	internal class Resource
	{
		private static ResourceManager resourceMan;

		internal static ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
					resourceMan = new ResourceManager("Talnotor.App.Properties.Resource", typeof(Resource).Assembly);
				return resourceMan;
			}
		}
	}
}
