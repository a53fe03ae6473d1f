// Stand-in for PowerPoint and its interop namespace Microsoft.Office.Interop.PowerPoint (the
// program can't be had here): only the members that the add-in's PowerPointManager and
// PowerpointExtensions use, reading and writing real .pptx files with DocumentFormat.OpenXml.
// The printer is a device: PrintOut writes each slide's text to standard output. The core document
// properties are read and written as XML text (docProps), since Mono's packaging mangles them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Office.Core;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace Microsoft.Office.Interop.PowerPoint
{
	public delegate void EApplication_PresentationCloseEventHandler(Presentation Pres);

	public class Application
	{
		private static readonly List<Application> _running = new List<Application>();

		public Application()
		{
			Presentations = new Presentations(this);
			lock (_running) _running.Add(this);
		}

		/// <summary>
		/// The PowerPoint instances that run now, so that a user (the example) can find an open presentation.
		/// </summary>
		public static Application[] Running
		{
			get { lock (_running) return _running.ToArray(); }
		}

		public Presentations Presentations { get; }

		public MsoTriState Visible { get; set; } = MsoTriState.msoFalse;

		public event EApplication_PresentationCloseEventHandler PresentationClose;

		internal void OnPresentationClose(Presentation presentation) => PresentationClose?.Invoke(presentation);

		public void Quit()
		{
			foreach (var presentation in Presentations.ToList()) presentation.Close();
			lock (_running) _running.Remove(this);
		}
	}

	public class Presentations : IEnumerable<Presentation>
	{
		private readonly Application _application;
		internal readonly List<Presentation> Open_ = new List<Presentation>();

		internal Presentations(Application application) => _application = application;

		public int Count => Open_.Count;

		public Presentation this[object index] =>
			(index is int i ? Open_.ElementAtOrDefault(i - 1) : Open_.FirstOrDefault(p => string.Equals(p.Name, index as string, StringComparison.OrdinalIgnoreCase)))
			?? throw new COMException("Item not found in the collection.", unchecked((int)0x80070057));

		/// <summary>
		/// Untitled is ignored here, while PowerPoint, given msoTrue, opens the file as an untitled
		/// copy.
		/// </summary>
		public Presentation Open(string FileName, MsoTriState ReadOnly = MsoTriState.msoFalse, MsoTriState Untitled = MsoTriState.msoFalse, MsoTriState WithWindow = MsoTriState.msoTrue)
		{
			var presentation = new Presentation(_application, FileName, ReadOnly == MsoTriState.msoTrue || (File.GetAttributes(FileName) & FileAttributes.ReadOnly) != 0);
			if (WithWindow == MsoTriState.msoTrue) _application.Visible = MsoTriState.msoTrue;
			Open_.Add(presentation);
			return presentation;
		}

		public IEnumerator<Presentation> GetEnumerator() => Open_.ToList().GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class Presentation
	{
		private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
		private static readonly XNamespace Cp = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties";
		private static readonly (string Name, XName Element)[] _coreNames =
		{
			("Title", Dc + "title"), ("Subject", Dc + "subject"), ("Author", Dc + "creator"), ("Keywords", Cp + "keywords"),
			("Comments", Dc + "description"), ("Category", Cp + "category"), ("Last Author", Cp + "lastModifiedBy"), ("Content status", Cp + "contentStatus"),
		};

		private readonly MemoryStream _stream = new MemoryStream();
		private PresentationDocument _document;

		internal Presentation(Application application, string fileName, bool readOnly)
		{
			Application = application;
			FullName = fileName;
			ReadOnly = readOnly;
			var bytes = File.ReadAllBytes(fileName);
			_stream.Write(bytes, 0, bytes.Length);
			_stream.Position = 0;
			using (var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
			{
				var core = CoreEntry(zip);
				var xml = core == null ? null : XDocument.Load(core.Open());
				BuiltInDocumentProperties = _coreNames.Select(n => new DocumentProperty(n.Name, xml?.Root.Element(n.Element)?.Value)).ToList();
			}
			_document = PresentationDocument.Open(_stream, !readOnly);
			var part = _document.PresentationPart;
			Slides = part.Presentation.SlideIdList?.Elements<P.SlideId>().Select((id, i) => new Slide(i + 1, (SlidePart) part.GetPartById(id.RelationshipId))).ToList() ?? new List<Slide>();
		}

		private static ZipArchiveEntry CoreEntry(ZipArchive zip)
		{
			var rels = zip.GetEntry("_rels/.rels");
			if (rels == null) return null;
			var target = XDocument.Load(rels.Open()).Root.Elements().FirstOrDefault(r => ((string) r.Attribute("Type")).EndsWith("/core-properties"))?.Attribute("Target")?.Value;
			return target == null ? null : zip.GetEntry(target.TrimStart('/'));
		}

		public Application Application { get; }
		public string FullName { get; }
		public string Name => Path.GetFileName(FullName);
		public bool ReadOnly { get; }
		/// <summary>
		/// Slides is a plain zero-based list here, so the first slide is Slides[0], unlike
		/// PowerPoint's Slides collection, whose first item is Slides(1).
		/// </summary>
		public List<Slide> Slides { get; }
		/// <summary>
		/// Only the eight core properties listed above exist here, found by position in a list,
		/// whereas PowerPoint's collection holds more built-in properties and can also be indexed
		/// by name.
		/// </summary>
		public List<DocumentProperty> BuiltInDocumentProperties { get; }

		public void Save()
		{
			if (ReadOnly) throw new COMException($"Presentation '{Name}' is read-only.", unchecked((int)0x80004005));
			_document.Save();
			_document.Dispose();
			using (var zip = new ZipArchive(_stream, ZipArchiveMode.Update, true))
			{
				var core = CoreEntry(zip);
				if (core != null)
				{
					XDocument xml;
					using (var input = core.Open()) xml = XDocument.Load(input);
					foreach (var (name, element) in _coreNames)
					{
						var value = BuiltInDocumentProperties.First(p => p.Name == name).Value;
						if (value == null) continue;
						if (xml.Root.Element(element) == null) xml.Root.Add(new XElement(element));
						xml.Root.Element(element).Value = value;
					}
					var path = core.FullName;
					core.Delete();
					using (var output = zip.CreateEntry(path).Open()) xml.Save(output);
				}
			}
			File.WriteAllBytes(FullName, _stream.ToArray());
			_stream.Position = 0;
			_document = PresentationDocument.Open(_stream, true);
		}

		public void Close()
		{
			if (!Application.Presentations.Open_.Remove(this)) return;
			_document.Dispose();
			// The event is raised only after the presentation is removed and its document
			// disposed, unlike PowerPoint, which raises PresentationClose just before a
			// presentation closes.
			Application.OnPresentationClose(this);
		}

		/// <summary>
		/// The printer is a device: each slide's text goes to standard output.
		/// </summary>
		public void PrintOut()
		{
			Console.WriteLine($"Printing {Name}");
			foreach (var slide in Slides)
			{
				Console.WriteLine($"Slide {slide.SlideIndex}:");
				foreach (var text in slide.Shapes.SelectMany(s => s.AllTexts()).Where(t => t.Length > 0))
					Console.WriteLine("  " + text.Replace("\r", "\n  "));
			}
		}
	}

	public class DocumentProperty
	{
		internal DocumentProperty(string name, string value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; }
		public string Value { get; set; }
	}

	public class Slide
	{
		internal Slide(int index, SlidePart part)
		{
			SlideIndex = index;
			Shapes = part.Slide.CommonSlideData.ShapeTree.Elements().Where(Shape.IsShape).Select(e => new Shape(e)).ToList();
		}

		public int SlideIndex { get; }
		/// <summary>
		/// Shapes is zero-based here too, unlike PowerPoint's Shapes collection, whose first item
		/// is Shapes(1).
		/// </summary>
		public List<Shape> Shapes { get; }
	}

	public class Shape
	{
		private readonly OpenXmlElement _element;

		internal Shape(OpenXmlElement element) => _element = element;

		internal static bool IsShape(OpenXmlElement e) =>
			e is P.Shape || e is P.GraphicFrame || e is P.GroupShape || e is P.Picture || e is P.ConnectionShape;

		private P.NonVisualDrawingProperties Properties =>
			_element.Elements().FirstOrDefault()?.Elements<P.NonVisualDrawingProperties>().FirstOrDefault()
			?? throw new NotImplementedException("This shape has no name.");

		public string Name
		{
			get => Properties.Name;
			set => Properties.Name = value;
		}

		/// <summary>
		/// A placeholder shape reports msoAutoShape or msoTextBox here, whereas PowerPoint reports
		/// msoPlaceholder for it.
		/// </summary>
		public MsoShapeType Type =>
			_element is P.GroupShape ? MsoShapeType.msoGroup
			: HasTable == MsoTriState.msoTrue ? MsoShapeType.msoTable
			: _element is P.Picture ? MsoShapeType.msoPicture
			: _element is P.Shape s && s.NonVisualShapeProperties?.NonVisualShapeDrawingProperties?.TextBox?.Value == true ? MsoShapeType.msoTextBox
			: MsoShapeType.msoAutoShape;

		private OpenXmlElement Body => _element.GetFirstChild<P.TextBody>() ?? (OpenXmlElement) _element.GetFirstChild<A.TextBody>();

		public MsoTriState HasTextFrame => Body != null ? MsoTriState.msoTrue : MsoTriState.msoFalse;
		public TextFrame TextFrame => Body != null ? new TextFrame(Body) : throw new COMException("This shape has no text frame.");
		public Microsoft.Office.Core.TextFrame2 TextFrame2 => TextFrame;

		private A.Table TableElement => (_element as P.GraphicFrame)?.Descendants<A.Table>().FirstOrDefault();
		public MsoTriState HasTable => TableElement != null ? MsoTriState.msoTrue : MsoTriState.msoFalse;
		public Table Table => new Table(TableElement ?? throw new COMException("This shape has no table."));

		public IEnumerable<Shape> GroupItems => _element is P.GroupShape ? _element.Elements().Where(IsShape).Select(e => new Shape(e)).ToList() : throw new COMException("This shape is not a group.");

		public MsoTriState HasDiagram => MsoTriState.msoFalse;
		public Diagram Diagram => throw new COMException("This shape has no diagram.");

		internal IEnumerable<string> AllTexts() =>
			(Body != null ? new[] { TextFrame.TextRange.Text } : new string[0])
			.Concat(HasTable == MsoTriState.msoTrue ? TableElement.Descendants<A.TableCell>().Select(c => new Shape(c).TextFrame.TextRange.Text) : new string[0])
			.Concat(_element is P.GroupShape ? GroupItems.SelectMany(g => g.AllTexts()) : new string[0]);
	}

	public class Diagram
	{
		public IEnumerable<DiagramNode> Nodes => new DiagramNode[0];
	}

	public class Table
	{
		private readonly A.Table _table;

		internal Table(A.Table table) => _table = table;

		public Rows Rows => new Rows { Count = _table.Elements<A.TableRow>().Count() };
		public Columns Columns => new Columns { Count = _table.TableGrid.Elements<A.GridColumn>().Count() };
		public Cell Cell(int Row, int Column) => new Cell { Shape = new Shape(_table.Elements<A.TableRow>().ElementAt(Row - 1).Elements<A.TableCell>().ElementAt(Column - 1)) };
	}

	public class Rows { public int Count { get; internal set; } }
	public class Columns { public int Count { get; internal set; } }
	public class Cell { public Shape Shape { get; internal set; } }

	public class TextFrame : Microsoft.Office.Core.TextFrame2
	{
		private readonly TextRange _range;

		internal TextFrame(OpenXmlElement body) => _range = new TextRange(body);

		public MsoTriState HasText => _range.Text.Length > 0 ? MsoTriState.msoTrue : MsoTriState.msoFalse;
		public TextRange TextRange => _range;
		Microsoft.Office.Core.TextRange2 Microsoft.Office.Core.TextFrame2.TextRange => _range;
	}

	public class TextRange : TextRange2
	{
		private readonly OpenXmlElement _body;

		internal TextRange(OpenXmlElement body) => _body = body;

		private IEnumerable<A.Paragraph> Paragraphs => _body.Elements<A.Paragraph>();

		private static List<A.Text> Texts(A.Paragraph paragraph) => paragraph.Descendants<A.Text>().ToList();

		/// <summary>
		/// The paragraphs' text, separated by "\r" as PowerPoint does; setting it puts each line in a paragraph.
		/// </summary>
		public string Text
		{
			get => string.Join("\r", Paragraphs.Select(p => string.Concat(Texts(p).Select(t => t.Text))));
			set
			{
				var lines = (value ?? "").Split('\r');
				var paragraphs = Paragraphs.ToList();
				for (var i = 0; i < Math.Max(lines.Length, paragraphs.Count); i++)
				{
					if (i >= paragraphs.Count) paragraphs.Add(_body.AppendChild(new A.Paragraph()));
					if (i >= lines.Length) { paragraphs[i].Remove(); continue; }
					SetText(paragraphs[i], lines[i]);
				}
			}
		}

		private static void SetText(A.Paragraph paragraph, string text)
		{
			var texts = Texts(paragraph);
			if (texts.Count == 0)
			{
				paragraph.InsertBefore(new A.Run(new A.Text(text)), paragraph.GetFirstChild<A.EndParagraphRunProperties>());
				return;
			}
			texts[0].Text = text;
			texts.Skip(1).ToList().ForEach(t => t.Text = "");
		}

		/// <summary>
		/// Replaces the first occurrence of FindWhat, within one run where it lies in one, else across
		/// the paragraph's runs; null when there is none.
		/// </summary>
		public TextRange2 Replace(string FindWhat, string ReplaceWhat, int After = 0, MsoTriState MatchCase = MsoTriState.msoFalse, MsoTriState WholeWords = MsoTriState.msoFalse)
		{
			// After and WholeWords are ignored here, and the answer is this whole range, while
			// PowerPoint starts the search after character After, can match whole words only and
			// returns the range of the replaced text.
			var comparison = MatchCase == MsoTriState.msoTrue ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
			foreach (var paragraph in Paragraphs)
			{
				var single = Texts(paragraph).FirstOrDefault(t => t.Text.IndexOf(FindWhat, comparison) >= 0);
				if (single != null)
				{
					var at = single.Text.IndexOf(FindWhat, comparison);
					single.Text = single.Text.Substring(0, at) + ReplaceWhat + single.Text.Substring(at + FindWhat.Length);
					return this;
				}
				var joined = string.Concat(Texts(paragraph).Select(t => t.Text));
				var index = joined.IndexOf(FindWhat, comparison);
				if (index >= 0)
				{
					SetText(paragraph, joined.Substring(0, index) + ReplaceWhat + joined.Substring(index + FindWhat.Length));
					return this;
				}
			}
			return null;
		}

		public IEnumerator GetEnumerator() => Paragraphs.Select(p => string.Concat(Texts(p).Select(t => t.Text))).GetEnumerator();
	}
}
