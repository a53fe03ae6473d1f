/*
 * Wraps PowerPoint shape and presentation queries that can throw for some objects, so callers get
 * a plain bool instead of an exception.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace Nordalix.MicrosoftOffice.Extensions
{
	internal static class PowerPointExtensions
	{
		public static bool HasDiagramSafe(this Shape shape)
		{
			try
			{
				// Any exception is treated as "no diagram", so the caller simply skips diagram
				// handling for that shape.
				return shape.HasDiagram == MsoTriState.msoTrue;
			}
			catch
			{
				//EVIL but ok
				return false;
			}
		}

		public static bool HasTableSafe(this Shape shape)
		{
			try
			{
				// The same catch-all rule applies here: a failure reads as "no table".
				return shape.HasTable == MsoTriState.msoTrue;
			}
			catch
			{
				//EVIL but ok
				return false;
			}
		}

		/// <summary>
		/// Checks if the given Presentation is closed.
		/// An example would be if the user has closed it, or if the Application itself has shut down.
		/// </summary>
		/// <param name="presentation"></param>
		/// <returns></returns>
		public static bool IsClosed(this Presentation presentation)
		{
			try
			{
				// Looks the presentation up by name in its own application's collection, and a
				// null result counts as closed.
				var openPresentation = presentation.Application.Presentations[presentation.Name];
				return openPresentation == null;
			}
			catch(System.Runtime.InteropServices.COMException err)
			{
				// Only a COM error with this exact code counts as not closed. Every other COM
				// error counts as closed, and non-COM exceptions propagate to the caller.
				if(err.ErrorCode == -2147417846)
				{
					// The PowerPoint application is closed, so the title-indexer is no longer available.
					// Unfortunatelly, even with this error-code there is no way to trust that the
					// Application is gone; usually this will indicate that the Application is closing,
					// but not the final State.
					return false;
				}

				//The presentation is closed
				return true;
			}
		}
	}
}
