/*
 * Shared fixture and end-to-end tests for the PowerPoint add-in, driven through the COM interfaces
 * the host uses. ConnectedAddin's constructor connects a new Addin to a new Lime.Application, and
 * Dispose disconnects it, so each test gets its own connected add-in. Parallel runs are turned off
 * because tests touch process-wide state: Logger.Default, Console.Out and running PowerPoint
 * instances. Create merges a fixed record into a template. Read opens the result's bytes twice,
 * once as a presentation and once as a zip for the title in docProps/core.xml. TemplateWith makes
 * a temp copy with new first-paragraph text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using Extensibility;
using LDE;
using Nordalix.MicrosoftOffice;
using Xunit;
using Record = LDE.Record;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nordalix.MicrosoftOffice.Tests
{
	/// <summary>
	/// An add-in connected to a stand-in host, as the desktop client connects it.
	/// </summary>
	public abstract class ConnectedAddin : IDisposable
	{
		/// <summary>
		/// Resolved beside the test assembly's file, not the working directory.
		/// </summary>
		internal static readonly string Template = Path.Combine(Path.GetDirectoryName(typeof(ConnectedAddin).Assembly.Location), "template.pptx");
		internal static readonly DateTime Born = new DateTime(1980, 5, 1);

		internal readonly Lime.Application Host = new Lime.Application();
		internal readonly Addin Addin = new Addin();
		/// <summary>
		/// The same array is passed by ref to both OnConnection and OnDisconnection.
		/// </summary>
		internal Array _custom = new object[0];

		protected ConnectedAddin()
		{
			((IDTExtensibility2) Addin).OnConnection(Host, ext_ConnectMode.ext_cm_AfterStartup, null, ref _custom);
		}

		public void Dispose() => Disconnect();

		internal void Disconnect() => ((IDTExtensibility2) Addin).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref _custom);

		/// <summary>
		/// The record that every Create merges. born is a DateTime so date formatting can be
		/// checked.
		/// </summary>
		internal static Record Ann() => new Record(new Dictionary<string, object> { ["name"] = "Ann", ["city"] = "Lund", ["born"] = Born, ["status"] = "active", ["company"] = "Lund Lights" });

		/// <summary>
		/// A null template falls back to template.pptx.
		/// </summary>
		internal Document Create(string template = null) => ((IDocumentFactory) Addin).Create(Ann(), new DocumentTemplate(template ?? Template));

		/// <summary>
		/// Reads a document's paragraphs, shape names and title straight from its .pptx package.
		/// </summary>
		internal static (List<string> Texts, List<string> Names, string Title) Read(Document document)
		{
			using (var stream = new MemoryStream(document.Contents))
			{
				using (var pptx = PresentationDocument.Open(stream, false))
				{
					// Single throws unless the presentation has exactly one slide.
					var slide = pptx.PresentationPart.SlideParts.Single().Slide;
					var texts = slide.Descendants<A.Paragraph>().Select(p => string.Concat(p.Descendants<A.Text>().Select(t => t.Text))).ToList();
					// Unnamed shapes are dropped, so only named shapes and groups are compared.
					var names = slide.Descendants<P.NonVisualDrawingProperties>().Select(p => p.Name.Value).Where(n => n.Length > 0).ToList();
					// The presentation reader has moved the stream, so it is rewound. The zip is
					// opened with leaveOpen true so the outer using still disposes the stream.
					stream.Position = 0;
					using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, true))
						return (texts, names, XDocument.Load(zip.GetEntry("docProps/core.xml").Open()).Root.Element(XNamespace.Get("http://purl.org/dc/elements/1.1/") + "title").Value);
				}
			}
		}

		/// <summary>
		/// A copy of the template whose first paragraph reads text.
		/// </summary>
		internal static string TemplateWith(string text)
		{
			var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pptx");
			System.IO.File.Copy(Template, file);
			using (var pptx = PresentationDocument.Open(file, true))
			{
				var first = pptx.PresentationPart.SlideParts.Single().Slide.Descendants<A.Paragraph>().First();
				// Only the first text run of the first paragraph changes. Other runs keep their
				// text.
				first.Descendants<A.Text>().First().Text = text;
				pptx.Save();
			}
			return file;
		}

	}

	/// <summary>
	/// The add-in end to end, through its COM interfaces as the host calls them.
	/// </summary>
	public class AddinJobTests : ConnectedAddin
	{
		[Fact]
		public void ConnectAndDisconnect()
		{
			Assert.True(((IDocumentFactory) Addin).Supports(DocumentFactorySupportsEnum.lkDocumentFactorySupportsExtension, "pptx"));
			Assert.Equal("Microsoft Office integration", Localization.GetString("Addin", "Name"));
			// Logout returns false with nothing open. Disconnect clears the logger, and
			// reconnecting sets it again.
			Assert.False(Host.Logout());
			Disconnect();
			Assert.Null(Logger.Default);
			Assert.False(Host.Logout());

			((IDTExtensibility2) Addin).OnConnection(Host, ext_ConnectMode.ext_cm_AfterStartup, null, ref _custom);
			Assert.NotNull(Logger.Default);
		}

		[Fact]
		public void CreateADocumentFromATemplate()
		{
			var document = Create();
			// Name and extension come from the template's file name.
			Assert.Equal("template", document.Name);
			Assert.Equal("pptx", document.Extension);

			var (texts, names, title) = Read(document);
			var date = Born.ToString("d");
			// Placeholders are filled from the record, with born in the current culture's short
			// date format. Shape names and the title are filled too.
			Assert.Equal(new[] { "Dear Ann, welcome to Lund!", "Born " + date, "Ann", date, "Lund", "active", "Works at Lund Lights" }, texts);
			Assert.Equal(new[] { "Greeting Ann", "Table Lund Lights", "Group", "Grouped" }, names);
			Assert.Equal("Offer for Ann", title);
		}

		[Fact]
		public void PrintADocument()
		{
			var document = Create();
			var output = new StringWriter();
			var console = Console.Out;
			// PrintOut's console output is captured. Console.Out is restored in finally even if
			// printing throws.
			Console.SetOut(output);
			try
			{
				((IDocumentViewer) Addin).PrintOut(document);
			}
			finally
			{
				Console.SetOut(console);
			}

			Assert.Contains("Slide 1:", output.ToString());
			Assert.Contains("Works at Lund Lights", output.ToString());
			// After printing, the document is back in state None.
			Assert.Equal(DocumentStateEnum.lkDocumentStateNone, document.State);
		}
	}
}
