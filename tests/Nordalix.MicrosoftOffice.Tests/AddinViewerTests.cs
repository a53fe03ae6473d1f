/*
 * Opens documents in PowerPoint through the viewer and follows them back. Open checks the document
 * out. Saving and closing in PowerPoint writes the edit into the document and checks it in, unless
 * it was checked out read-only. Disconnecting saves and closes whatever is still open.
 * EditOpenPresentation acts as the user.
 */
using System.Linq;
using LDE;
using Xunit;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace Nordalix.MicrosoftOffice.Tests
{
	public class AddinViewerTests : ConnectedAddin
	{
		/// <summary>
		/// What the user does in PowerPoint: finds the open presentation and changes its first text.
		/// </summary>
		private static PowerPoint.Presentation EditOpenPresentation(string text)
		{
			// Single throws unless exactly one presentation is open across all running PowerPoint
			// instances.
			var presentation = PowerPoint.Application.Running.SelectMany(app => app.Presentations).Single();
			presentation.Slides[0].Shapes[0].TextFrame.TextRange.Text = text;
			return presentation;
		}

		[Fact]
		public void OpenADocumentAndCheckItInWhenPowerPointClosesIt()
		{
			var document = Create();
			((IDocumentViewer) Addin).Open(document);
			Assert.Equal(DocumentStateEnum.lkDocumentStateCheckedOut, document.State);
			var presentation = EditOpenPresentation("Changed by the user");
			presentation.Save();
			presentation.Close();

			Assert.Equal(DocumentStateEnum.lkDocumentStateNone, document.State);
			Assert.Equal("Changed by the user", Read(document).Texts[0]);

			// After a read-only checkout, Save in PowerPoint throws and the stored contents keep
			// the earlier edit.
			document.CheckOut(CheckOutEnum.lkCheckOutReadOnly);
			((IDocumentViewer) Addin).Open(document);
			presentation = EditOpenPresentation("Not to be kept");
			Assert.ThrowsAny<System.Exception>(() => presentation.Save());
			presentation.Close();
			Assert.Equal("Changed by the user", Read(document).Texts[0]);
		}

		[Fact]
		public void LogoutWithNothingOpenAsksNothingAndDisconnectionSavesWhatIsOpen()
		{
			Assert.False(Host.Logout());

			var document = Create();
			((IDocumentViewer) Addin).Open(document);
			EditOpenPresentation("Saved at disconnection");
			// Disconnecting with a presentation open saves the edit into the document, checks it
			// in and leaves no presentation open.
			Disconnect();

			Assert.Equal(DocumentStateEnum.lkDocumentStateNone, document.State);
			Assert.Equal("Saved at disconnection", Read(document).Texts[0]);
			Assert.Empty(PowerPoint.Application.Running.SelectMany(app => app.Presentations));
		}
	}
}
