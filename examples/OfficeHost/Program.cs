// The add-in's example: it does the desktop client's part and no more.
//   OfficeHost create <template.pptx> <output.pptx> [field=value ...]  create, save and print a document
//   OfficeHost open <document.pptx> <text>     open it for editing; as the user, set the first shape's text and close it
//   OfficeHost logout <document.pptx>          open it, then log out: the add-in asks whether to save it
using System;
using System.Globalization;
using System.Linq;
using Extensibility;
using LDE;
using Nordalix.MicrosoftOffice;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

class Program
{
	static int Main(string[] args)
	{
		if (args.Length < 2)
		{
			Console.Error.WriteLine("usage: OfficeHost create <template.pptx> <output.pptx> [field=value ...] | open <document.pptx> <text> | logout <document.pptx>");
			return 2;
		}

		var application = new Lime.Application();
		var addin = new Addin();
		Array custom = new object[0];
		((IDTExtensibility2) addin).OnConnection(application, ext_ConnectMode.ext_cm_AfterStartup, null, ref custom);
		try
		{
			if (args[0] == "create")
			{
				var values = args.Skip(3).Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => DateTime.TryParseExact(p[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : (object) p[1]);
				var document = ((IDocumentFactory) addin).Create(new Record(values), new DocumentTemplate(args[1]));
				document.SaveAs(args[2]);
				Console.WriteLine($"Created {args[2]} from {args[1]}");
				((IDocumentViewer) addin).PrintOut(document);
				return 0;
			}

			var opened = new Document { Name = System.IO.Path.GetFileNameWithoutExtension(args[1]), Extension = "pptx" };
			opened.Load(args[1]);
			((IDocumentViewer) addin).Open(opened);
			var presentation = PowerPoint.Application.Running.SelectMany(app => app.Presentations).Single();
			if (args[0] == "open")
			{
				// The user edits the presentation in PowerPoint, saves and closes it.
				presentation.Slides[0].Shapes[0].TextFrame.TextRange.Text = args[2];
				presentation.Save();
				presentation.Close();
			}
			else
			{
				Console.WriteLine(application.Logout() ? "Logout cancelled; the document stays open." : "Logged out.");
			}

			opened.SaveAs(args[1]);
			Console.WriteLine($"Checked-in contents of {args[1]}:");
			((IDocumentViewer) addin).PrintOut(opened);
			return 0;
		}
		finally
		{
			((IDTExtensibility2) addin).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
		}
	}
}
