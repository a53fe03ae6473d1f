/*
 * Fills "<name>" placeholders in a presentation file. It starts PowerPoint through interop, opens
 * the file without a window, walks every shape on every slide and then the built-in document
 * properties, and saves and closes the file. Shape handling recurses into table cells and group
 * members, and it also rewrites shape names and diagram node text. A caller-supplied function
 * decides each replacement. Printing opens the file read-only and quits afterwards. A dictionary
 * of tracked presentations backs OpenCount and is emptied by CloseAllOpenDocuments, which Dispose
 * and the finalizer both call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using Nordalix.MicrosoftOffice.Extensions;
using Microsoft.Office.Core;
using Nordalix.MicrosoftOffice.Interfaces;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace Nordalix.MicrosoftOffice.OfficeApplications
{
    /// <summary>
    /// Runs a microsoft powerpoint application so we can define mappings to
    /// values in various powerpoint files and send or preview them to an
    /// ecxtension.
    /// </summary>
    internal class PowerPointManager : IOfficeApplication, IDisposable
    {
        /// <summary>
        /// Keyed by string, every presentation held here is saved (by default) and closed by
        /// CloseAllOpenDocuments, and its size is what OpenCount reports.
        /// </summary>
        readonly Dictionary<string, Presentation> _mOpenPresentations;

        public PowerPointManager()
        {
            _mOpenPresentations = new Dictionary<string, Presentation>();
        }

		#region Opening

		/// <summary>
		/// Opens the file in a PowerPoint that shows its window, and keeps it in _mOpenPresentations
		/// until PowerPoint closes it, which drops it from there and calls onClose.
		/// </summary>
		public void OpenDocument(string fileName, bool readOnly, Action onClose = null)
		{
			fileName.VerifyFileName();
			var app = new Microsoft.Office.Interop.PowerPoint.Application();
			app.Visible = MsoTriState.msoTrue;
			var presentation = app.Presentations.Open(fileName, readOnly.AsTriState(), MsoTriState.msoFalse, MsoTriState.msoTrue);
			_mOpenPresentations[fileName] = presentation;
			app.PresentationClose += closed =>
			{
				if (closed != presentation) return;
				_mOpenPresentations.Remove(fileName);
				onClose?.Invoke();
			};
		}

		#endregion

		#region Printing

		public void PrintDocument(string fileName)
		{
			fileName.VerifyFileName();
			Microsoft.Office.Interop.PowerPoint.Application app = null;
			try
			{
				app = new Microsoft.Office.Interop.PowerPoint.Application();

				// The arguments are ReadOnly true, Untitled false and WithWindow false, so
				// printing cannot change the file and shows no window.
				Presentation presentation = app.Presentations.Open(fileName,
					MsoTriState.msoTrue,
					MsoTriState.msoFalse,
					MsoTriState.msoFalse);

				presentation.PrintOut();
			}
			finally
			{
				// This runs even when Open or PrintOut throws, so the started instance is not left
				// running.
				if (app != null) app.Quit();
				Utils.FreeAndNil(ref app);
			}
		}


		#endregion

		#region Basics

		/// <summary>
		/// Takes pptx or ppt with or without a leading dot and in any case. For example, ".pptx"
		/// loses its dot, becomes "PPTX" and returns true, while null, "", "." and ".pptm" all
		/// return false.
		/// </summary>
		public bool CanOpenExtension(string extension)
		{
			if (extension == null) return false;
			if (extension.Length <= 1) return false;
			if (extension.StartsWith("."))
			{
				extension = extension.Substring(1);
			}
			string upper = extension.ToUpperInvariant();
			if (upper == "PPTX" || upper == "PPT") return true;
			return false;
		}

		#endregion

		#region document operations

		public void DoReplacement(string fileName, Func<string, string> replacer)
		{
			fileName.VerifyFileName();
			replacer.VerifyFunc();
			Microsoft.Office.Interop.PowerPoint.Application app = null;
			Presentation presentation = null;
			try
			{
				app = new Microsoft.Office.Interop.PowerPoint.Application();
				// Opened writable and without a window, because the result is saved back over the
				// same file.
				presentation = app.Presentations.Open(fileName, MsoTriState.msoFalse, MsoTriState.msoFalse, MsoTriState.msoFalse);
				//replace foreach slide in the document
				foreach (Slide slide in presentation.Slides)
				{
					//replace <> fields in each slide
					foreach (Shape shape in slide.Shapes)
					{
						_DoReplacementInShape(shape, replacer);
					}
				}

				//replace <> fields in document metadata
				foreach (dynamic property in presentation.BuiltInDocumentProperties)
				{
					// Document properties are late-bound objects, so dynamic is used. The current
					// value, the replacer and a setter that writes back to property.Value are
					// passed to PerformReplacement.
					Utils.PerformReplacement(Utils.TryGetValue(property), replacer, new Action<string>(t => property.Value = t));
				}
				// Save overwrites the original file. If anything above throws, Save is skipped, and
				// the finally block closes the presentation unsaved.
				presentation.Save();
			}
			finally
			{
				presentation?.Close();
				//we need to kill this if it is empty
				if (app != null)
				{
					// Quits only when no presentations remain, so an instance still holding other
					// presentations keeps them open.
					if (app.Presentations.Count == 0)
					{
						app.Quit();
					}
				}
				Utils.FreeAndNil(ref app);
			}
		}

		/// <summary>
		/// Do the replacement in a powerpoint shape recursively (composite shapes are 
		/// basically a shape that contains more shapes, so we need to recursively traverse
		/// the shape tree and do replacements.</summary>
		private void _DoReplacementInShape(Shape shape, Func<string, string> replacer)
		{
			//first do for this
			try
			{
				// Shape names can carry placeholders too. A shape whose Name throws
				// NotImplementedException is skipped here, and the rest of the method still runs.
				Utils.PerformReplacement(shape.Name, replacer, t => shape.Name = t);
			}
			catch (NotImplementedException)
			{
				//EVIL but ok
				//some shapes have no name attribute, so ignore them
			}

			string _;
			// HasText is only read once a text frame is known to exist.
			if (shape.HasTextFrame == MsoTriState.msoTrue && shape.TextFrame.HasText == MsoTriState.msoTrue)
			{
				//do full replace, since tehre may be multiple ranges on this shape
				Utils.PerformReplacement(shape.TextFrame.TextRange.Text, formatStr =>
				{
					// Called once per placeholder name found in the text. For example, with text
					// "Dear <Name>" and replacer("Name") returning "Ann", the call replaces
					// "<Name>" with "Ann" in place, matching without regard to case or word
					// boundaries. A null result leaves that placeholder untouched.
					var replacement = replacer(formatStr);
					if (replacement != null)
					{
						shape.TextFrame2.TextRange.Replace(
							"<" + formatStr + ">",
							replacement,
							WholeWords: MsoTriState.msoFalse,
							MatchCase: MsoTriState.msoFalse);
					}

					// Returning null and discarding the out text means only the Replace calls
					// above change the shape.
					return null;
				}, out _);
			}

			if (shape.HasTableSafe())
			{
				// Cells reached by these loops (indexes start at 1) go back through this method,
				// so their names and text are handled the same way.
				for (int row = 1; row <= shape.Table.Rows.Count; row++)
				{
					for (int col = 1; col <= shape.Table.Columns.Count; col++)
					{
						_DoReplacementInShape(shape.Table.Cell(row, col).Shape, replacer);
					}
				}
			}

			try
			{
				// Group members are visited recursively. If GroupItems throws
				// NotImplementedException, the remaining members are skipped.
				if (shape.Type == MsoShapeType.msoGroup)
				{
					//recurse to items of group
					foreach (Shape child in shape.GroupItems)
					{
						_DoReplacementInShape(child, replacer);
					}
				}
			}
			catch (NotImplementedException)
			{
				//Grrrr, can happen as well
			}

			if (shape.HasDiagramSafe())
			{
				foreach (Microsoft.Office.Core.DiagramNode node in shape.Diagram.Nodes)
				{
					// The node's whole text is passed through, and the setter assigns the result
					// back to that node.
					Utils.PerformReplacement(node.TextShape.TextFrame2.TextRange.Text, replacer, t => node.TextShape.TextFrame2.TextRange.Text = t);
				}
			}
		}

		#endregion

		/// <summary>
		/// Gets the number of open presentations.
		/// </summary>
		/// <value>The count.</value>
		public int OpenCount
		{
			get
			{
				return _mOpenPresentations.Count;
			}
		}

		/// <summary>
		/// Closses all powerpoint presentations.
		/// </summary>
		/// <param name="saveChanges">If set to <c>true</c>, saves all changes to each document
		/// and then closes it. Otherwise, just let the documents close discarding all changes</param>
		public void CloseAllOpenDocuments(bool saveChanges = true)
		{
			// Copied to a list first, so the loop below does not enumerate the dictionary while
			// presentations close.
			List<Presentation> presentations = _mOpenPresentations.Values.ToList();
			// Collected before anything closes. An application hosting exactly one presentation at
			// this point is marked for quitting, while one also hosting other presentations is
			// left running.
			List<Microsoft.Office.Interop.PowerPoint.Application> apps = (from presentation in _mOpenPresentations.Values
					   select presentation.Application).Where(app => app.Presentations.Count == 1).ToList();
			Debug.WriteLine("Closing '" + presentations.Count + "' presentations with '" + apps.Count + " instances");
			foreach (var presentation in presentations)
			{
				//dont die because one is already closed or deleted
				try
				{
					// Any failure on one presentation is swallowed by the empty catch, so the rest
					// still get closed.
					if (saveChanges)
					{
						presentation.Save();
					}
					presentation.Close();
				}
				catch
				{
				}
			}
			foreach (var app in apps)
			{
				try
				{
					// Checked again after closing, so an instance that still holds a presentation
					// is not quit.
					if (app.Presentations.Count == 0)
					{
						app.Quit();
					}
				}
				catch
				{
				}
			}
			Utils.FreeAndNil(ref apps);
			// Clearing brings OpenCount to 0, so a repeated call finds nothing to close.
			_mOpenPresentations.Clear();
		}

		#region disposing

		public void Dispose()
		{
			Dispose(true);
		}

		protected void Dispose(bool disposing)
		{
			// An explicit Dispose suppresses the finalizer, so the closing work is not repeated
			// later.
			if (disposing) GC.SuppressFinalize(this);
			CloseAllOpenDocuments();
		}

		~PowerPointManager()
		{
			Dispose(false);
		}

		#endregion
	}
}
