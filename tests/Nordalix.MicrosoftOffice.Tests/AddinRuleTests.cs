/*
 * Tests smaller add-in rules, each on its own connected add-in. These cover placeholder
 * replacement in Utils, vbscript and date placeholders in a template, and which extensions and
 * actions the factory and viewer report. They also cover logging of a failed Open, templates of a
 * type the add-in does not edit, and the document state after a failed print.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LDE;
using Nordalix.MicrosoftOffice;
using Xunit;

namespace Nordalix.MicrosoftOffice.Tests
{
	public class AddinRuleTests : ConnectedAddin
	{
		[Fact]
		public void PerformReplacementAsksOncePerPlaceholderAndLeavesUnknownOnes()
		{
			var asked = new List<string>();
			// Records each name asked for. 'unknown' answers null, anything else answers upper
			// case.
			Func<string, string> replacer = name => { asked.Add(name); return name == "unknown" ? null : name.ToUpperInvariant(); };

			// Every occurrence is asked separately, repeats included. A null answer leaves the
			// placeholder and its brackets in place.
			Assert.True(Utils.PerformReplacement("<a> and <b>, <a> <unknown>", replacer, out var text));
			Assert.Equal("A and B, A <unknown>", text);
			Assert.Equal(new[] { "a", "b", "a", "unknown" }, asked);

			string set = null;
			// The callback overload calls back only when text changed, not for text without
			// placeholders and not for null.
			Utils.PerformReplacement("no placeholders", replacer, t => set = t);
			Utils.PerformReplacement(null, replacer, t => set = t);
			Assert.Null(set);
			Utils.PerformReplacement("<a>", replacer, t => set = t);
			Assert.Equal("A", set);
		}

		[Fact]
		public void ReplacerEvaluatesVbscriptAsIsAndFormatsFieldDates()
		{
			var document = Create(TemplateWith("<vbscript:[born]>|<born>|<vbscript:>|<vbscript:[city]>"));
			// A vbscript placeholder gives the DateTime unformatted, while a plain field gives a
			// short date. An empty script leaves "vbscript:" without brackets.
			Assert.Equal($"{Born}|{Born:d}|vbscript:|Lund", Read(document).Texts[0]);
		}

		[Fact]
		public void SupportsEveryFormOfThePowerPointExtensions()
		{
			var factory = (IDocumentFactory) Addin;
			var viewer = (IDocumentViewer) Addin;
			// Case and a leading dot are ignored. null, empty, a lone dot, .pptm and docx are
			// rejected.
			foreach (var extension in new[] { "pptx", ".PPTX", "ppt", ".Ppt" })
			{
				Assert.True(factory.Supports(DocumentFactorySupportsEnum.lkDocumentFactorySupportsExtension, extension));
				Assert.True(viewer.Supports(DocumentViewerSupportsEnum.lkDocumentViewerSupportsExtension, extension));
			}
			foreach (var extension in new[] { null, "", ".", ".pptm", "docx" })
				Assert.False(factory.Supports(DocumentFactorySupportsEnum.lkDocumentFactorySupportsExtension, extension));
			Assert.True(factory.Supports(DocumentFactorySupportsEnum.lkDocumentFactorySupportsDocumentField, null));
			Assert.True(viewer.Supports(DocumentViewerSupportsEnum.lkDocumentViewerSupportsPrintOut, null));
			Assert.True(viewer.Supports(DocumentViewerSupportsEnum.lkDocumentViewerSupportsPrintDialog, null));
			// Open is not reported as supported, even for pptx.
			Assert.False(viewer.Supports(DocumentViewerSupportsEnum.lkDocumentViewerSupportsOpen, "pptx"));
		}

		[Fact]
		public void OpeningAnUnsupportedExtensionFailsAndLogsTheException()
		{
			var log = Path.Combine(Path.GetTempPath(), "nordalix-logs", "MicrosoftOffice.log");
			// Existing log lines are counted first, so only lines written by this Open are
			// searched.
			var before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
			var error = Assert.Throws<OfficeException>(() => ((IDocumentViewer) Addin).Open(new Document { Name = "letter", Extension = "docx" }));
			Assert.Contains(File.ReadAllLines(log).Skip(before), line => line.Contains("ERROR") && line.Contains(typeof(OfficeException).FullName + ": " + error.Message));
		}

		[Fact]
		public void CreateFromATemplateNoManagerOpensKeepsItAsItIs()
		{
			var template = Path.Combine(Path.GetTempPath(), "letter.docx");
			File.WriteAllText(template, "Dear <name>");
			// docx is not a PowerPoint extension, so Create returns the file's bytes unchanged,
			// placeholders included.
			var document = Create(template);
			Assert.Equal("docx", document.Extension);
			Assert.Equal("Dear <name>", System.Text.Encoding.UTF8.GetString(document.Contents));
		}

		[Fact]
		public void PrintOutChecksTheDocumentInEvenWhenPrintingFails()
		{
			var broken = Path.Combine(Path.GetTempPath(), "broken.pptx");
			File.WriteAllText(broken, "not a presentation");
			var document = new Document { Name = "broken", Extension = "pptx" };
			document.Load(broken);

			// Content that is not a presentation makes PrintOut throw. The document still ends in
			// state None with its bytes untouched.
			Assert.ThrowsAny<Exception>(() => ((IDocumentViewer) Addin).PrintOut(document));
			Assert.Equal(DocumentStateEnum.lkDocumentStateNone, document.State);
			Assert.Equal("not a presentation", System.Text.Encoding.UTF8.GetString(document.Contents));
		}
	}
}
