using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Nordalix.Data.Components.Wrapper
{
	/// <summary>
	/// Profiler is enabled
	/// - in .Net via HKEY_CURRENT_USER“Software\\Nordalix\\Lime\\Debug\\DebugMode = 0 or 1
	/// </summary>
	[ComVisible(false)]
	class Profiler
	{
		private static int _activated = 42;

		[DllImport("user32.dll", EntryPoint = "MessageBeep")]
		private static extern bool MessageBeep(int Sound);

		public static void Beep()
		{
			MessageBeep(-1);
		}

		/// <summary>
		/// Get registry values in last opened (current) debug registry path.
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public static object GetValue(string name, object defaultValue)
		{
			using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Nordalix\Lime\Debug"))
			{
				if (key != null)
				{
					return key.GetValue(name, defaultValue);
				}
			}
			return defaultValue;
		}

		/// <summary>
		/// Checks if profiler is used via registry (fast).
		/// </summary>
		/// <returns></returns>
		public static bool IsActive()
		{
			if (_activated == 42)
			{
				_activated = (int)GetValue("DebugMode", 0);
			}
			return _activated != 0;
		}
	}
}
