/*
 * Converts small HTML fragments to Markdown through the shared Convert helper and compares the
 * exact output, including the trailing newline.
 */
using System;

using MimeKit.Text;

using Xunit;

namespace Tests {
	public class HtmlToMarkdownTests
	{
		[Theory]
		[InlineData ("<h1>Title</h1><p>Some <b>bold</b> text.</p>", "# Title\n\nSome **bold** text.\n")]
		[InlineData ("<p><a href=\"http://example.com\">Example</a></p>", "[Example](http://example.com)\n")]
		[InlineData ("<ul><li>one</li><li>two</li></ul>", "- one\n- two\n")]
		[InlineData ("<p><b>bold <i>both</b> italic</i></p>", "**bold _both_** _italic_\n")]
		public void ConvertsHtmlToMarkdown (string html, string expected)
		{
			Assert.Equal (expected, HtmlToTextTests.Convert (new HtmlToMarkdown (), html));
		}
	}
}
