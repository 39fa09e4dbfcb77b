/*
 * Converts HTML fragments to plain text and compares the exact result; unlike Markdown, the plain
 * text output has no trailing newline.
 */
using System;
using System.IO;

using MimeKit.Text;

using Xunit;

namespace Tests {
	public class HtmlToTextTests
	{
		internal static string Convert (TextConverter converter, string html)
		{
			// A fixed "\n" newline keeps the expected strings the same on every platform.
			var writer = new StringWriter { NewLine = "\n" };

			converter.Convert (new StringReader (html), writer);

			return writer.ToString ();
		}

		[Theory]
		[InlineData ("<p>Hello <b>world</b></p><p>Second &amp; last</p>", "Hello world\n\nSecond & last")]
		[InlineData ("<ul><li>one</li><li>two</li></ul>", "- one\n- two")]
		[InlineData ("<ol start=\"3\"><li>a<li>b</ol>", "3. a\n4. b")]
		[InlineData ("<a href=\"http://example.com/\">Example</a>", "Example (http://example.com/)")]
		[InlineData ("<h2>Title</h2><p>x</p>", "## Title\n\nx")]
		[InlineData ("<blockquote><p>quoted</p></blockquote>", "> quoted")]
		[InlineData ("<p>a<script>var x = 1;</script>b</p>", "ab")]
		[InlineData ("<table><tr><td>a<td>b</table>", "a b")]
		public void ConvertsHtmlToText (string html, string expected)
		{
			Assert.Equal (expected, Convert (new HtmlToText (), html));
		}
	}
}
