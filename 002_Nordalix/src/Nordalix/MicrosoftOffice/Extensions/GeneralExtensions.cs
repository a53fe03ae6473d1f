/*
 * Small helpers used by the office managers, covering bool-to-MsoTriState conversion, adding a
 * leading dot to an extension, and argument checks that throw OfficeException before any office
 * application is started.
 */
using Microsoft.Office.Core;
using System;
using System.IO;

namespace Nordalix.MicrosoftOffice.Extensions
{
	/// <summary>
	/// General extensions used by the office applications.
	/// </summary>
	internal static class GeneralExtensions
	{
		/// <summary>
		/// Returns as MsoTriState from a bool
		/// </summary>
		/// <param name="b">The boolean.</param>
		/// <returns>Returns a Word/Excel/etc. MsoTriState from the boolean.</returns>
		public static MsoTriState AsTriState(this bool b)
		{
			return (b) ? MsoTriState.msoTrue : MsoTriState.msoFalse;
		}

		/// <summary>
		/// Returns the filename extension
		/// </summary>
		public static string AsFileExtension(this String ext)
		{
			// Ordinal comparison keeps culture out of the check. For example, "pdf" becomes
			// ".pdf", while ".pdf" is returned as given.
			return ext.StartsWith(".", StringComparison.Ordinal) ? ext : "." + ext;
		}

        /// <summary>
        /// Verifies that the FileName is not null or a nonexisting file. 
        /// Throws an OfficeException otherwise.
        /// </summary>
        public static void VerifyFileName(this string FileName)
        {
            // Null is tested first, so it gets its own message rather than the missing-file one.
            if (FileName == null)
                throw new OfficeException("Filename is null");
            else if (!File.Exists(FileName))
                throw new OfficeException("File '" + FileName + "' doesn't exist");
        }

        /// <summary>
        /// Verifies that the Function is not null. 
        /// Throws an OfficeException otherwise.
        /// </summary>
        public static void VerifyFunc(this Func<String, String> Function)
        {
            if (Function == null)
                throw new OfficeException("Invalid replacement function");
        }
    }
}
