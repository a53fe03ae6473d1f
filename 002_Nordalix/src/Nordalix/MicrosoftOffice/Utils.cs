/*
 * Helpers shared by the add-in and its office managers: releasing objects, filling "<name>"
 * placeholders in a text, reading late-bound property values, checking a document back in and
 * collecting garbage so that released office objects go away.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using LDE;

namespace Nordalix.MicrosoftOffice
{
	internal static class Utils
	{
		private static readonly Regex _sPlaceholder = new Regex("<([^<>]+)>");

		/// <summary>
		/// Disposes or releases what obj holds (each item of a collection too) and sets it to null.
		/// </summary>
		public static void FreeAndNil<T>(ref T obj) where T : class
		{
			var value = obj;
			obj = null;
			if (value is IEnumerable items && !(value is string))
			{
				foreach (var item in items)
				{
					Free(item);
				}
			}

			Free(value);
		}

		private static void Free(object value)
		{
			if (value is IDisposable disposable)
			{
				disposable.Dispose();
			}
			else if (value != null && Marshal.IsComObject(value))
			{
				Marshal.ReleaseComObject(value);
			}
		}

		/// <summary>
		/// Calls replacer once for each "&lt;name&gt;" placeholder in text, in order, and puts its answer in
		/// place of the placeholder; a null answer leaves the placeholder as it is. Returns whether the
		/// text changed.
		/// </summary>
		public static bool PerformReplacement(string text, Func<string, string> replacer, out string result)
		{
			result = text == null ? null : _sPlaceholder.Replace(text, match => replacer(match.Groups[1].Value) ?? match.Value);
			return result != text;
		}

		/// <summary>
		/// As the other form, handing the new text to setter when it differs from text.
		/// </summary>
		public static void PerformReplacement(string text, Func<string, string> replacer, Action<string> setter)
		{
			if (PerformReplacement(text, replacer, out var result))
			{
				setter(result);
			}
		}

		/// <summary>
		/// The value of a late-bound property as text, or null when it has none or can't be read.
		/// </summary>
		public static string TryGetValue(dynamic property)
		{
			try
			{
				return property.Value?.ToString();
			}
			catch (Exception)
			{
				return null;
			}
		}

		public static void CheckInDocument(Document document)
		{
			try
			{
				document.CheckIn(CheckInEnum.lkCheckInDefault);
			}
			catch (Exception ex)
			{
				Logger.Default?.Log(ex, "Failed to check in document {0}", document.Name);
			}
		}

		public static void PerformFullGarbageCollection()
		{
			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}
	}
}
