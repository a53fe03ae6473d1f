// Stand-in for the CRM desktop client's objects that the add-in is handed (the host program
// can't be had here): its Application (namespace Lime), and Document, DocumentTemplate and Record
// (namespace LDE). Only what the add-in calls, plus what examples/OfficeHost needs to do the
// host's part. Compiled into the add-in, because these classes implement its IDocument/IRecord.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Nordalix.Logger;

namespace Lime
{
	public class Application
	{
		public Application(string locale = "en-us")
		{
			Locale = locale;
		}

		public object LoggerFactory { get; } = new LoggerFactoryClass();

		public string Locale { get; }

		public event IApplicationEvents_BeforeLogoutEventHandler BeforeLogout;

		/// <summary>
		/// Raises BeforeLogout, as the client does when the user logs out; true when a handler cancels.
		/// </summary>
		public bool Logout()
		{
			var cancel = false;
			BeforeLogout?.Invoke(ref cancel);
			return cancel;
		}
	}
}

namespace LDE
{
	public class Record : IRecord
	{
		private readonly IDictionary<string, object> _values;

		public Record(IDictionary<string, object> values)
		{
			_values = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Evaluates "[field]" to the field's value (a date as a DateTime); anything else fails with
		/// a COMException, as the client's evaluator does for what it can't evaluate.
		/// </summary>
		public object Eval(string Expression, EvalTypeEnum Type = EvalTypeEnum.lkEvalTypeValue)
		{
			var expression = (Expression ?? "").Trim();
			if (expression.StartsWith("[") && expression.EndsWith("]") && _values.TryGetValue(expression.Substring(1, expression.Length - 2).Trim(), out var value))
			{
				return value;
			}

			throw new COMException($"Could not evaluate '{Expression}'.", unchecked((int)0x80020009));
		}
	}

	public class DocumentTemplate
	{
		private readonly byte[] _contents;

		public DocumentTemplate(string fileName)
		{
			_contents = File.ReadAllBytes(fileName);
			Name = Path.GetFileNameWithoutExtension(fileName);
			Extension = Path.GetExtension(fileName).TrimStart('.');
		}

		public string Name { get; }

		public string Extension { get; }

		public void Save(string fileName) => File.WriteAllBytes(fileName, _contents);
	}

	public class Document : IDocument
	{
		private bool _readOnly;

		public byte[] Contents { get; private set; }

		public string Name { get; set; }

		public string Extension { get; set; }

		public string FileName { get; private set; }

		public DocumentStateEnum State { get; private set; }

		public void Load(string FileName) => Contents = File.ReadAllBytes(FileName);

		public void SaveAs(string fileName) => File.WriteAllBytes(fileName, Contents);

		/// <summary>
		/// Writes the contents to a file of their own, read-only when asked.
		/// </summary>
		public void CheckOut(CheckOutEnum Options = CheckOutEnum.lkCheckOutDefault)
		{
			_readOnly = Options == CheckOutEnum.lkCheckOutReadOnly;
			var folder = Path.Combine(Path.GetTempPath(), "nordalix-documents", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			FileName = Path.Combine(folder, (Name ?? "document") + "." + (Extension ?? "").TrimStart('.'));
			File.WriteAllBytes(FileName, Contents);
			if (_readOnly)
			{
				File.SetAttributes(FileName, FileAttributes.ReadOnly);
			}

			State = DocumentStateEnum.lkDocumentStateCheckedOut | (_readOnly ? DocumentStateEnum.lkDocumentStateReadOnly : 0);
		}

		/// <summary>
		/// Reads the file back, unless it was checked out read-only or the changes are abandoned.
		/// </summary>
		public void CheckIn(CheckInEnum Options = CheckInEnum.lkCheckInDefault)
		{
			if ((State & DocumentStateEnum.lkDocumentStateCheckedOut) == 0)
			{
				return;
			}

			if (!_readOnly && Options != CheckInEnum.lkCheckInAbandonChanges)
			{
				Contents = File.ReadAllBytes(FileName);
			}

			if (Options != CheckInEnum.lkCheckInKeepCheckedOut)
			{
				File.SetAttributes(FileName, FileAttributes.Normal);
				File.Delete(FileName);
				State = DocumentStateEnum.lkDocumentStateNone;
			}
		}
	}
}
