/*
 * Checks that the previewer collapses whitespace runs to single spaces and trims the ends, treats
 * zero-width characters as whitespace, cuts long text to a maximum length ending in an ellipsis,
 * and does all of this the same way for strings and readers.
 */
using System;
using System.IO;

using MimeKit.Text;

using Xunit;

namespace Tests {
	public class PlainTextPreviewerTests
	{
		[Fact]
		public void PreviewsAString ()
		{
			var previewer = new PlainTextPreviewer ();

			// The leading spaces, the CRLF pair, the blank line, the tab and the trailing LF all
			// fold into one space between words or vanish at the ends.
			Assert.Equal ("Hello there, world", previewer.GetPreviewText ("  Hello\r\n\r\n there,\t world \n"));
		}

		[Fact]
		public void PreviewsAReader ()
		{
			var previewer = new PlainTextPreviewer ();

			Assert.Equal ("Hello there, world", previewer.GetPreviewText (new StringReader ("  Hello\r\n\r\n there,\t world \n")));
		}

		[Fact]
		public void TreatsZeroWidthSpacesAsWhiteSpaceInStrings ()
		{
			var previewer = new PlainTextPreviewer ();

			Assert.Equal ("a b c", previewer.GetPreviewText ("\u200Ba\u200C\u200Db c\u200B"));
			Assert.Equal (string.Empty, previewer.GetPreviewText (string.Empty));
		}

		[Fact]
		public void EndsATruncatedPreviewWithAnEllipsis ()
		{
			var previewer = new PlainTextPreviewer { MaximumPreviewLength = 5 };

			// The ellipsis counts toward MaximumPreviewLength, so a limit of 5 keeps four letters,
			// while input of exactly 5 stays whole with no ellipsis.
			Assert.Equal ("abcd…", previewer.GetPreviewText ("abcdefgh"));
			Assert.Equal ("abcd…", previewer.GetPreviewText (new StringReader ("abcdefgh")));
			Assert.Equal ("abcde", previewer.GetPreviewText ("abcde"));
			Assert.Equal ("abcde", previewer.GetPreviewText (new StringReader ("abcde")));

			var text = new string ('x', 5000);
			previewer.MaximumPreviewLength = 256;
			Assert.Equal (new string ('x', 255) + "…", previewer.GetPreviewText (new StringReader (text)));
		}

		[Fact]
		public void RejectsNull ()
		{
			var previewer = new PlainTextPreviewer ();

			Assert.Throws<ArgumentNullException> (() => previewer.GetPreviewText ((string) null));
			Assert.Throws<ArgumentNullException> (() => previewer.GetPreviewText ((TextReader) null));
		}
	}
}
