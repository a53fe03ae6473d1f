/*
 * Connects Lime to Office applications in two roles. As a document factory, it copies a template
 * to a temp file, fills its placeholders with values evaluated against a record, and loads the
 * result into a new Document. As a viewer, it opens and prints documents through the
 * IOfficeApplication in _mOfficeManagers that claims the file's extension. Every operation finds
 * that manager through _GetApplicationForExtension, so it needs _mOfficeManagers to be set.
 * OnDisconnection releases the managers, the application reference and the default logger.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Extensibility;
using LDE;
using Lime;
using Nordalix.MicrosoftOffice.Extensions;

using System.Runtime.InteropServices;
using Nordalix.MicrosoftOffice.Interfaces;

namespace Nordalix.MicrosoftOffice
{
	/// <summary>
	/// Implements the IDTExtensibility2 interface of the add-in designer toolkit.
	/// This add-in creates, opens and prints Microsoft Office documents
	/// from Lime PRO.
	/// </summary>
	[Guid("9D34AE99-E1B6-4BD8-AEBB-C349428E62B4")]
	[ComVisible(true)]
	[ProgId(kProgId)]
	public partial class Addin : IDTExtensibility2, IDocumentFactory, IDocumentViewer
	{
		private Lime.Application _mApplication;

		private Logger _mDefaultLogger;

		private IOfficeApplication[] _mOfficeManagers;

		internal const string kProgId = "LimeMSOffice.Addin";

		string IDocumentFactory.GUID
		{
			get { return "{A0FD7E8D-4DA2-4AEE-A41C-AA558C850391}"; }
		}

		string IDocumentFactory.Name
		{
			get { return GetType().Assembly.GetName().Name; }
		}

		Document IDocumentFactory.Create(Record record, DocumentTemplate template)
		{
			// GetTempFileName creates an empty file at tempBasename. The template is saved to a
			// second path with the extension appended, so the Office application sees the right
			// format, and both files are deleted below.
			var tempBasename = System.IO.Path.GetTempFileName();
			var tempFilename = tempBasename + template.Extension.AsFileExtension();
			template.Save(tempFilename);

			try
			{
				// With no matching manager this call throws, and with several SingleOrDefault
				// throws. Either exception is caught below, so the document is still created, just
				// without replacements.
				_GetApplicationForExtension(template.Extension).DoReplacement(tempFilename, _GetReplacer(record));
			}
			catch (Exception ex)
			{
				_mDefaultLogger?.LogWarning($"Failed to apply replacements for {tempFilename} ({ex.Message}) - ignoring.");
			}

			var document = new Document();
			// The content must be loaded before the temp files are deleted in the next block.
			document.Load(tempFilename);
			document.Name = template.Name;
			document.Extension = template.Extension;

			try
			{
				System.IO.File.Delete(tempFilename);
				System.IO.File.Delete(tempBasename);
			}
			catch (Exception ex)
			{
				_mDefaultLogger?.LogWarning($"Failed to delete tempfile {tempFilename} ({ex.Message}) - ignoring.");
			}

			return document;
		}

		/// <summary>
		/// Create the callback that replaces content in the document during creation.
		/// </summary>
		/// <remarks>
		/// One problem is that Lime CRM can return exceptions when evaluating.
		/// To guard against this, the Eval is wrapped in try/catch and the
		/// exception is rethrown with the evaluated expression in its message.
		/// </remarks>
		/// <param name="record">Record to use for creating data in the document.</param>
		/// <returns>A function that will replace the contents of  <code>[contents]</code> with the correct value.</returns>
		private static Func<string, string> _GetReplacer(Record record)
		{
			return s =>
			{
				s = (s ?? "").Trim();

				string script = null;
				bool directDate = false;
				// A "vbscript:" prefix makes the rest run as a script unchanged. Any other text
				// becomes a field expression, e.g. " company.name " is trimmed and wrapped as
				// "[company.name]".
				if (s.StartsWith("vbscript:"))
				{
					// A bare "vbscript:" has no script to run and is returned as it stands.
					if (s.Length == "vbscript:".Length)
					{
						return s;
					}

					script = s.Substring("vbscript:".Length);
					// Script results skip the date formatting below and are returned as text.
					directDate = true;
				}
				else
				{
					script = "[" + s + "]";
				}

				dynamic value = null;
				try
				{
					value = ((IRecord) record).Eval(script, EvalTypeEnum.lkEvalTypeText);
				}
				catch (System.Runtime.InteropServices.COMException ex)
				{
					throw new System.Runtime.InteropServices.COMException("Error evaluating <" + s + ">:\n" + ex.Message, ex);
				}

				// A field that yields a DateTime is formatted with "d", the short date of the
				// current culture. Other values, and all script results, use ToString() trimmed,
				// and null stays null.
				return value == null ? null : (directDate ? null : value as DateTime?)?.ToString("d") ?? value?.ToString()?.Trim();
			};
		}

		private IOfficeApplication _GetApplicationForExtension(string extension)
		{
			// Returns null when no manager claims the extension; throws InvalidOperationException
			// when more than one does.
			return _mOfficeManagers.SingleOrDefault(app => app.CanOpenExtension(extension));
		}

		void IDTExtensibility2.OnAddInsUpdate(ref Array custom)
		{
			_mDefaultLogger?.Log("Addin event OnAddInsUpdate ignored.");
		}

		void IDTExtensibility2.OnBeginShutdown(ref Array custom)
		{
			_mDefaultLogger?.Log("Addin event OnBeginShutdown ignored.");
		}

		private void _mApplication_BeforeLogout(ref bool cancel)
		{
			_mDefaultLogger?.Log("Event: BeforeLogout");

			if (_mOfficeManagers == null)
			{
				return;
			}

			// With no documents open, no dialog is shown and the result stays None, so logout
			// proceeds and each manager gets CloseAllOpenDocuments(false).
			var resultCancelYesNo = DialogResult.None;
			var sum = _mOfficeManagers.Sum(app => app.OpenCount);
			// One open document gets the singular "FileOpen" text; more than one gets the plural
			// "FilesOpen".
			if (sum == 1)
			{
				resultCancelYesNo = MessageBox.Show(Localization.GetString("FileOpen", "Office"),
													Localization.GetString("Addin", "Name"),
													MessageBoxButtons.YesNoCancel);
			}
			else if (sum > 1)
			{
				resultCancelYesNo = MessageBox.Show(Localization.GetString("FilesOpen", "Office"),
													Localization.GetString("Addin", "Name"),
													MessageBoxButtons.YesNoCancel);
			}
			// Cancel aborts the logout before any document is closed.
			cancel = (resultCancelYesNo == DialogResult.Cancel);
			if (cancel)
			{
				return;
			}

			foreach (var app in _mOfficeManagers)
			{
				// Passes true only when the user answered Yes.
				app.CloseAllOpenDocuments(resultCancelYesNo == DialogResult.Yes);
			}
		}

		void IDTExtensibility2.OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
		{
			// Any exception during release is written to the trace and not rethrown.
			try
			{
				_mDefaultLogger?.Log("Event: OnDisconnection");

				Utils.FreeAndNil(ref _mOfficeManagers);

				_mApplication = null;

				Logger.RemoveDefaultLogger();

				Utils.PerformFullGarbageCollection();
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine($"{kProgId}: OnDisconnection failed: {ex}");
			}
		}

		void IDTExtensibility2.OnStartupComplete(ref Array custom)
		{
			_mDefaultLogger?.Log("Addin event OnStartupComplete ignored.");
		}

		bool IDocumentFactory.Supports(DocumentFactorySupportsEnum type, dynamic parameter)
		{
			// Create Document
			if (type == DocumentFactorySupportsEnum.lkDocumentFactorySupportsExtension)
			{
				// Support for an extension depends on whether a manager claims it; document fields
				// are always accepted.
				return _GetApplicationForExtension(parameter) != null;
			}

			if (type == DocumentFactorySupportsEnum.lkDocumentFactorySupportsDocumentField)
			{
				return true;
			}

			_mDefaultLogger?.Log($"Ignoring extension {parameter}, not supported.");
			return false;
		}

		// Document Viewer
		void IDocumentViewer.Open(Document document)
		{
			var applicationManager = _GetApplicationForExtension(document.Extension);
			if (applicationManager == null)
			{
				throw new OfficeException("Cannot open files with extension '" + document.Extension + "'.");
			}

			_mDefaultLogger?.Log("Opening document " + document.FileName);

			// Checks out only when the document is not already checked out.
			if ((document.State & DocumentStateEnum.lkDocumentStateCheckedOut) == 0)
			{
				document.CheckOut();
			}

			// The read-only state is passed through, and the callback given to the manager checks
			// the document back in.
			applicationManager.OpenDocument(document.FileName, document.State.HasFlag(DocumentStateEnum.lkDocumentStateReadOnly), () => Utils.CheckInDocument(document));
		}

		void IDocumentViewer.PrintOut(Document document)
		{
			var applicationManager = _GetApplicationForExtension(document.Extension);

			if (applicationManager == null)
			{
				throw new OfficeException("Could not find an application to print document " + document.FileName + ".");
			}

			try
			{
				_mDefaultLogger?.Log("Printing document " + document.FileName);

				// The finally block runs CheckIn whether the checkout or the printing succeeds or
				// throws.
				document.CheckOut(CheckOutEnum.lkCheckOutReadOnly);
				applicationManager.PrintDocument(document.FileName);
			}
			finally
			{
				document.CheckIn(CheckInEnum.lkCheckInDefault);
			}
		}

		bool IDocumentViewer.Supports(DocumentViewerSupportsEnum type, dynamic parameter)
		{
			// Open Document
			if (type == DocumentViewerSupportsEnum.lkDocumentViewerSupportsExtension)
			{
				return _GetApplicationForExtension(parameter) != null;
			}

			// Print Document
			if (type == DocumentViewerSupportsEnum.lkDocumentViewerSupportsPrintOut ||
				type ==
				DocumentViewerSupportsEnum.lkDocumentViewerSupportsPrintDialog)
			{
				return true;
			}

			_mDefaultLogger?.Log($"Cannot open extension {parameter} - ignoring.");
			return false;
		}
	}
}
