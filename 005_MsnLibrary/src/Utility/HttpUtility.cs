namespace renvevio.utility
{
	/// <summary>
	/// URL and HTML encoding for the MSN wire; hands on to System.Web.HttpUtility
	/// </summary>
	public static class HttpUtility
	{
		public static string UrlEncode(string text)
		{
			return System.Web.HttpUtility.UrlEncode(text);
		}

		public static string UrlDecode(string text)
		{
			return System.Web.HttpUtility.UrlDecode(text);
		}

		public static string HtmlEncode(string text)
		{
			return System.Web.HttpUtility.HtmlEncode(text);
		}

		public static string HtmlDecode(string text)
		{
			return System.Web.HttpUtility.HtmlDecode(text);
		}
	}
}
