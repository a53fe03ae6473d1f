namespace Nordalix.Data.Components.Wrapper
{
	/// <summary>
	/// Extension methods to string.
	/// </summary>
	public static class StringExtensions
	{
		/// <summary>
		/// Yet another slash extension method.
		/// </summary>
		/// <param name="me"></param>
		/// <param name="part"></param>
		/// <returns></returns>
		public static string Slash(this string me, string part)
		{
			if (me.EndsWith("/"))
			{
				return me + part;
			}
			return me + "/" + part;
		}
	}
}
