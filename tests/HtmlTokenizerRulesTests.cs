/*
 * Checks tokenizer and tree-construction rules by converting HTML through HtmlToText and
 * HtmlToMarkdown and comparing the exact text, so every rule shows up as output. A few tests use
 * HtmlTokenizer directly to see the raw data tokens and the depth flag. Exceeding any limit on the
 * converters must raise FormatException.
 */
using System;
using System.IO;
using System.Text;

using MimeKit.Text;

using Xunit;

namespace Tests {
	/// <summary>
	/// The tokenizer and tree-construction rules, seen through the converters.
	/// </summary>
	public class HtmlTokenizerRulesTests
	{
		static string Text (string html)
		{
			return HtmlToTextTests.Convert (new HtmlToText (), html);
		}

		static string Markdown (string html)
		{
			return HtmlToTextTests.Convert (new HtmlToMarkdown (), html);
		}

		static TextConverter Create (bool markdown)
		{
			return markdown ? new HtmlToMarkdown () : new HtmlToText ();
		}

		// A later end tag shows whether the tree closed the element: one already closed is ignored.
		[Theory]
		[InlineData ("<p>a<div>b</p>c</div>d", "a\n\nbc\nd")]
		[InlineData ("<p>a<object><div>b</div></object>c</p>d", "a\nb\nc\n\nd")]
		[InlineData ("<ul><li>a<ul><li>b</ul></ul>", "- a\n  - b")]
		[InlineData ("<table><tr><td>a</table>b", "a\n\nb")]
		[InlineData ("<h1>a</h3>b", "# a\n\nb")]
		[InlineData ("<p>a</br>b", "a\nb")]
		[InlineData ("<b>x<div>y</b>z</div>", "x\ny\nz")]
		public void ClosesElementsAsTheTreeDoes (string html, string expected)
		{
			Assert.Equal (expected, Text (html));
		}

		// With room for three open elements, each of these fits only if the tree closes or never
		// pushes the elements that the rules say.
		[Theory]
		[InlineData ("<ul><li>a<li>b<li>c</ul>", "- a\n- b\n- c")]
		[InlineData ("<dl><dt>a<dd>b<dt>c<dd>d</dl>", "a\n  b\nc\n  d")]
		[InlineData ("<table><tr><td>a<td>b<td>c</table>", "a b c")]
		[InlineData ("<table><tr><td>a<tr><td>b<tr><td>c</table>", "a\nb\nc")]
		[InlineData ("<p>a<p>b<p>c<p>d", "a\n\nb\n\nc\n\nd")]
		[InlineData ("<h1>a<h2>b<h3>c<h4>d", "# a\n\n## b\n\n### c\n\n#### d")]
		[InlineData ("<a href=1>a<a href=2>b<a href=3>c<a href=4>d", "a (1)b (2)c (3)d (4)")]
		[InlineData ("<head><div><div><div>x", "x")]
		[InlineData ("<foo/><foo/><img><img><svg><g/><g/><g/></svg>x", "x")]
		public void ImpliedClosesKeepTheStackShallow (string html, string expected)
		{
			// Going past MaxElementDepth fails the conversion, as the last test shows, so an
			// element left open on the stack would make these cases throw.
			Assert.Equal (expected, HtmlToTextTests.Convert (new HtmlToText { MaxElementDepth = 3 }, html));
		}

		/// <summary>
		/// A stray td outside a table is ignored, and a second body or html tag adds nothing
		/// visible. A form nested inside another form is dropped. After a frameset no text is
		/// written, but a frameset after text has begun is ignored.
		/// </summary>
		[Theory]
		[InlineData ("a<td>b", "ab")]
		[InlineData ("<p>x<body hidden>y", "xy")]
		[InlineData ("<html><p>x<html hidden>y", "xy")]
		[InlineData ("<form>a<form>b</form>c</form>d", "ab\ncd")]
		[InlineData ("<frameset><frame></frameset>text", "")]
		[InlineData ("x<frameset>y", "xy")]
		public void IgnoresAndMergesTags (string html, string expected)
		{
			Assert.Equal (expected, Text (html));
		}

		[Theory]
		[InlineData ("<p><b>x<p>y</b>z", "**x**\n\n**y**z\n")]
		[InlineData ("<p><b>x</p></b>y", "**x**\n\ny\n")]
		[InlineData ("<p><i>a<div>b</i>c</div>", "_a_\n\n*b*c\n")]
		public void ReopensMisnestedFormatting (string html, string expected)
		{
			// Formatting still open when a block ends is reopened in the next block; the last case
			// writes the reopened italic with an asterisk.
			Assert.Equal (expected, Markdown (html));
		}

		/// <summary>
		/// Title and style content is dropped. Textarea decodes character references but not tags,
		/// and its end tag matches in any case. Xmp decodes nothing, and after plaintext everything
		/// is text.
		/// </summary>
		[Theory]
		[InlineData ("<title>a<b>t</b></title>x", "x")]
		[InlineData ("<textarea><b>&amp;</TEXTAREA>b", "<b>&\nb")]
		[InlineData ("<xmp><b>&amp;</xmp>", "<b>&amp;")]
		[InlineData ("<style>p { }</style>x", "x")]
		[InlineData ("<noscript><b>n</b></noscript>", "n")]
		[InlineData ("<script><!--<script>x</script>y</script>z", "z")]
		[InlineData ("<plaintext></plaintext><b>", "</plaintext><b>")]
		public void ReadsTheTextStates (string html, string expected)
		{
			Assert.Equal (expected, Text (html));
		}

		[Fact]
		public void PassesANulOnInDataOnly ()
		{
			// A NUL in normal data reaches the text output unchanged. Inside textarea it becomes
			// U+FFFD, and the Markdown converter refuses it.
			Assert.Equal ("a\0b", Text ("a\0b"));
			Assert.Equal ("a\uFFFDb", Text ("<textarea>a\0b</textarea>"));
			Assert.Throws<FormatException> (() => Markdown ("a\0b"));
		}

		/// <summary>
		/// &amp;#x80; is remapped to the euro sign and &amp;#0; to U+FFFD. Legacy names such as
		/// "not" and "amp" decode without a semicolon, so &amp;notit; keeps "it;" after the ¬.
		/// Inside an attribute, &amp;copy followed by "=" stays literal.
		/// </summary>
		[Theory]
		[InlineData ("&amp;&lt;&gt;&quot;&copy;&hellip; &#65;&#x42;&#X43; &#x80;&#0;", "&<>\"©… ABC €\uFFFD")]
		[InlineData ("&notit; &notin; &foo; &#; &amp &ampx", "¬it; ∉ &foo; &#; & &x")]
		[InlineData ("<a href=\"?a=1&copy=2&amp;b&lt\">x</a><img alt=\"&lt;3\">", "x (?a=1&copy=2&b<)<3")]
		public void DecodesCharacterReferences (string html, string expected)
		{
			Assert.Equal (expected, Text (html));
		}

		/// <summary>
		/// A tag or comment cut off at the end is dropped, but a bare "&lt;" or "&lt;/" stays as
		/// text. Empty comments such as &lt;!--&gt; and &lt;!---&gt; end at once, so "c--&gt;" is
		/// text. Bogus comments such as &lt;?x&gt;, &lt;/ x&gt; and &lt;!x&gt; and the empty
		/// &lt;/&gt; disappear.
		/// </summary>
		[Theory]
		[InlineData ("a<b c=\"x", "a")]
		[InlineData ("a<!-- b", "a")]
		[InlineData ("a<", "a<")]
		[InlineData ("a</", "a</")]
		[InlineData ("a<!-->b<!--->c-->d<!--x--!>e<?x>f</ x>g<!x>h</>i", "abc-->defghi")]
		public void DropsTruncatedTagsAndComments (string html, string expected)
		{
			Assert.Equal (expected, Text (html));
		}

		/// <summary>
		/// Only data tokens are collected, each followed by "|", so the test can see where one
		/// token ends and the next begins.
		/// </summary>
		static string Tokenize (HtmlTokenizer tokenizer)
		{
			var text = new StringBuilder ();

			while (tokenizer.ReadNextToken (out var token)) {
				if (token is HtmlDataToken data)
					text.Append (data.Data).Append ('|');
			}

			return text.ToString ();
		}

		[Fact]
		public void GivesBackTruncatedTagsAndTheRestPastTheDepthAsText ()
		{
			// With a depth of 1, <b> fits but <i> does not. Everything from <i> on comes back as
			// one raw token, with the entity not decoded, and DepthExceeded is set.
			var tokenizer = new HtmlTokenizer (new StringReader ("<b>a<i>b</i>&amp;")) { MaxElementDepth = 1 };

			Assert.Equal ("a|<i>b</i>&amp;|", Tokenize (tokenizer));
			Assert.True (tokenizer.TreeConstruction.DepthExceeded);
			// Used directly, the tokenizer returns a truncated tag as text, while the converters
			// drop it.
			Assert.Equal ("a<div a=\"x|", Tokenize (new HtmlTokenizer (new StringReader ("a<div a=\"x"))));
		}

		[Fact]
		public void ReadsForeignContent ()
		{
			// CDATA is read only inside svg. Outside foreign content it becomes a bogus comment,
			// so the "c" is lost.
			Assert.Equal ("a<bd", Text ("<svg><![CDATA[a<b]]></svg><![CDATA[c]]>d"));
			Assert.Equal ("x~~y~~\n", Markdown ("<svg><del>x</del></svg><del>y</del>"));
			// A p inside svg breaks out of foreign content, and so does a font with a color
			// attribute; a bare font does not, so its del stays foreign and gets no strikethrough.
			Assert.Equal ("a\n\nb\n\nc\n", Markdown ("a<svg><p>b</p></svg>c"));
			Assert.Equal ("~~x~~\n", Markdown ("<svg><font color=red><del>x</del></font></svg>"));
			Assert.Equal ("x\n", Markdown ("<svg><font><del>x</del></font></svg>"));
		}

		[Theory]
		[InlineData (false)]
		[InlineData (true)]
		public void KeepsTheLimitsAndArguments (bool markdown)
		{
			var converter = Create (markdown);

			converter.Header = "H:";
			converter.Footer = ":F";
			// The Markdown converter ends the paragraph with a newline before the footer; the
			// plain text converter does not.
			Assert.Equal (markdown ? "H:x\n:F" : "H:x:F", HtmlToTextTests.Convert (converter, "<p>x</p>"));
			Assert.Throws<ArgumentNullException> (() => converter.Convert (null, new StringWriter ()));
			Assert.Throws<ArgumentNullException> (() => converter.Convert (new StringReader ("x"), null));

			string[] limits = { "MaxInputLength", "MaxOutputLength", "MaxElementDepth" };

			foreach (var limit in limits) {
				converter = Create (markdown);
				// Each limit is set through reflection by name, to 3; the input is longer than 3
				// characters and nests four divs, so every limit is exceeded.
				converter.GetType ().GetProperty (limit).SetValue (converter, 3);

				Assert.Throws<FormatException> (() => HtmlToTextTests.Convert (converter, "<div><div><div><div>abcdef"));
			}
		}
	}
}
