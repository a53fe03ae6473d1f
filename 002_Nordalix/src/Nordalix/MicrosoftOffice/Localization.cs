using System.IO;
using System.Reflection;
using Lime;
using Nordalix.Translation;

namespace Nordalix.MicrosoftOffice
{
	/// <summary>
	/// Gets translated strings for languages supported in Lime PRO given the language code.
	/// </summary>
	internal static class Localization
	{
		private static ITranslator _translator;

		/// <summary>
		/// Returns a translated string (if possible) corresponding to a string id and a translation section.
		/// </summary>
		/// <param name="id">String id to translate.</param>
		/// <param name="section">Translation section that the string id comes from.</param>
		/// <returns>A translated string (if possible), otherwise the string id.</returns>
		public static string GetString(string id, string section)
		{
			if (id.Length > 0 && _translator != null)
			{
				return _translator.GetString(section + "." + id);
			}

			return id;
		}

		public static void Initialize(Application application)
		{
			if (_translator != null)
			{
				return;
			}

			string baseDirectory =
				Path.Combine(
					Path.GetDirectoryName(
						Assembly.GetExecutingAssembly().Location) ?? "", "translation");

			_translator = new Translator
			{
				BaseDirectory = baseDirectory
			};

			_translator.Load("MicrosoftOffice", application.Locale);
		}

		public static string LoadString(string sKey, params string[] p)
		{
			// Check parameters first!
			if (_translator == null)
			{
				return sKey;
			}

			if (p.Length > 9)
			{
				return sKey;
			}

			// Load the string
			var sDb = "";
			var sBuff = sKey.Split('.');
			string s;
			string outs;

			if (sBuff.Length == 2)
			{
				sDb = sBuff[0];
				s = sBuff[1];
				outs = _translator.GetString(sDb + "." + s) ?? sKey;
			}
			else
			{
				s = sBuff[0];
				outs = _translator.GetString(s) ?? sKey;
			}

			// Replace the placeholders with parameters
			for (var i = 0; i < p.Length; i++)
			{
				outs = outs.Replace($"%{i + 1}", p[i]);
			}

			// Return output string
			return outs;
		}
	}
}
