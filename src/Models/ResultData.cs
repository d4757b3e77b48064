/*
 * Wraps a server reply as a success flag plus typed data, and parses reply text into it without
 * throwing on malformed JSON.
 */
using Newtonsoft.Json;

namespace Talnotor.App.Models
{
	/// <summary>
	/// 服务器返回的结果
	/// </summary>
	public class ResultData<T>
	{
		public bool Success { get; set; }
		public T Data { get; set; }

		/// <summary>
		/// 解析服务器返回的内容，不是该格式的 JSON 时返回 false
		/// </summary>
		public static bool TryGetContent(string json, out ResultData<T> result)
		{
			try
			{
				result = JsonConvert.DeserializeObject<ResultData<T>>(json);
			}
			catch (JsonException)
			{
				result = null;
			}
			// Deserializing the text null gives null without throwing, so that also returns false.
			return result != null;
		}
	}
}
