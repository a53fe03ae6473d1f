// Stand-in for the maker's translation component (Nordalix.Translation), which can't be had here.
// Load(name, locale) reads <BaseDirectory>/<name>.<language>.txt, lines of key=value, falling back
// to English when the language has no file; GetString answers null for a key it lacks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Nordalix.Translation
{
	public interface ITranslator
	{
		string BaseDirectory { get; set; }
		void Load(string name, string locale);
		string GetString(string key);
	}

	public class Translator : ITranslator
	{
		private readonly Dictionary<string, string> _strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public string BaseDirectory { get; set; }

		public void Load(string name, string locale)
		{
			var language = (locale ?? "").Split('-', '_')[0].ToLowerInvariant();
			var file = new[] { language, "en" }.Select(l => Path.Combine(BaseDirectory ?? "", $"{name}.{l}.txt")).FirstOrDefault(File.Exists);
			_strings.Clear();
			if (file == null) return;
			foreach (var line in File.ReadAllLines(file).Where(l => l.Contains("=") && !l.TrimStart().StartsWith("#")))
			{
				var parts = line.Split(new[] { '=' }, 2);
				_strings[parts[0].Trim()] = parts[1].Trim().Replace("\\n", "\n");
			}
		}

		public string GetString(string key) => _strings.TryGetValue(key ?? "", out var value) ? value : null;
	}
}
