/*
 * Renders a tree of inline MarkdownNode elements into Markdown text, escaping any character that
 * Markdown would otherwise read as syntax. Render walks the tree depth-first without recursion. It
 * calls Enter on the way down and Leave on the way back up. Strong, emphasis, strike and link
 * elements send their content into a fresh StringBuilder and push a Capture. Leave pops it,
 * restores the parent builder, and wraps the captured text with delimiters chosen by FormatLine or
 * with link syntax from Link. Each append is checked by Reserve against a length limit taken from
 * MaxOutputLength, and MarkdownNode keeps the tree as parent, first-child and next-sibling links.
 */
using System;
using System.Globalization;
using System.Text;

namespace MimeKit.Text {
struct MarkdownInlineRenderer
{
	/// <summary>
	/// Classed as whitespace and counted as a word start, this character replaces plain spaces in
	/// code spans, link labels and link titles.
	/// </summary>
	internal const char AtomicSpace = '\u0001';

	/// <summary>
	/// One entry per open styled element: the node that opened it, the builder to restore on Leave,
	/// and the style bit to clear.
	/// </summary>
	readonly struct Capture
	{
		public readonly MarkdownNode Node;
		public readonly StringBuilder Parent;
		public readonly MarkdownInlineRenderStyle Style;

		public Capture (MarkdownNode node, StringBuilder parent, MarkdownInlineRenderStyle style)
		{
			Node = node;
			Parent = parent;
			Style = style;
		}
	}

	enum DelimiterClass
	{
		Word, WhiteSpace, Punctuation
	}

	[Flags]
	enum MarkdownInlineRenderStyle
	{
		None      = 0,
		Strong    = 1,
		Emphasis  = 2,
		Strike    = 4,
		Link      = 8
	}

	/// <summary>
	/// Classifies a code point for delimiter flanking. Listed ASCII spaces and separator categories
	/// are whitespace. Printable non-alphanumeric ASCII and the Unicode punctuation and symbol
	/// categories are punctuation. Everything else, including control characters, is word.
	/// </summary>
	readonly struct Edge
	{
		public readonly int Value;
		public readonly DelimiterClass Class;

		public Edge (int value, UnicodeCategory category = UnicodeCategory.OtherNotAssigned)
		{
			Value = value;
			switch (value) {
				case '\t': case '\n': case '\f': case '\r': case ' ':
				case AtomicSpace:
					Class = DelimiterClass.WhiteSpace;
					return;
			}
			// The default category OtherNotAssigned matches none of these tests, so ASCII values
			// passed without a category are classed only by the ASCII checks.
			if (category == UnicodeCategory.SpaceSeparator
				|| category == UnicodeCategory.LineSeparator
				|| category == UnicodeCategory.ParagraphSeparator) {
				Class = DelimiterClass.WhiteSpace;
			} else if (value > ' ' && value < 127 && !IsAsciiAlnum ((char) value)
				|| category >= UnicodeCategory.ConnectorPunctuation
				&& category <= UnicodeCategory.OtherSymbol) {
				Class = DelimiterClass.Punctuation;
			} else {
				Class = DelimiterClass.Word;
			}
		}

		public int Width => Value <= char.MaxValue ? 1 : 2;
	}

	readonly HtmlToMarkdown options;
	readonly int limit;
	StringBuilder output;
	Capture[] captures;
	MarkdownInlineRenderStyle active;
	int depth;

	MarkdownInlineRenderer (HtmlToMarkdown options, StringBuilder output)
	{
		this.options = options;
		this.output = output;
		// Computed in long so a large MaxOutputLength cannot overflow; for example 1000 gives 4 *
		// 1000 + 16 = 4016 characters.
		limit = (int) Math.Min (int.MaxValue, options.MaxOutputLength * 4L + 16);
	}

	void Reserve (int length)
	{
		// Subtracting from limit avoids overflow in output.Length + length. The check applies to
		// whichever builder is current, including a capture builder.
		if (length > limit - output.Length)
			throw new FormatException ("The Markdown output length limit has been exceeded.");
	}

	void Append (char c)
	{
		Reserve (1);
		output.Append (c);
	}

	void Append (string text)
	{
		Reserve (text.Length);
		output.Append (text);
	}

	void Append (string text, int start, int end)
	{
		Reserve (end - start);
		output.Append (text, start, end - start);
	}

	static bool IsAsciiLetter (char c)
	{
		return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
	}

	static bool IsDigit (char c)
	{
		return c >= '0' && c <= '9';
	}

	static bool IsAsciiAlnum (char c)
	{
		return IsAsciiLetter (c) || IsDigit (c);
	}

	static bool IsHtmlSpace (char c)
	{
		return c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == 0x0C;
	}

	static bool IsEntityChar (char c)
	{
		return c == '#' || IsAsciiAlnum (c);
	}

	static int WidthAt (string text, int index)
	{
		return char.IsSurrogatePair (text, index) ? 2 : 1;
	}

	/// <summary>
	/// ASCII skips the category lookup; a surrogate pair is combined into one code point.
	/// </summary>
	static Edge At (string text, int index)
	{
		char c = text[index];
		if (c < 128)
			return new Edge (c);

		int value = char.IsSurrogatePair (text, index) ? char.ConvertToUtf32 (text, index) : c;
		return new Edge (value, CharUnicodeInfo.GetUnicodeCategory (text, index));
	}

	/// <summary>
	/// Needs end &gt; 0; when the last char is the low half of a pair it steps back to the high
	/// half.
	/// </summary>
	static Edge Before (string text, int end)
	{
		int index = end - 1;
		if (index > 0 && char.IsSurrogatePair (text[index - 1], text[index]))
			index--;

		return At (text, index);
	}

	Edge Before (int end)
	{
		// The start of output counts as a newline, so a delimiter written first is seen as
		// preceded by whitespace.
		if (end == 0)
			return new Edge ('\n');

		char c = output[end - 1];
		if (c < 128)
			return new Edge (c);

		if (char.IsLowSurrogate (c) && end > 1 && char.IsHighSurrogate (output[end - 2])) {
			int value = char.ConvertToUtf32 (output[end - 2], c);
			return new Edge (value, System.Text.Rune.GetUnicodeCategory (new Rune (value)));
		}

		return new Edge (c, char.GetUnicodeCategory (c));
	}

	bool IsWordStart (int end)
	{
		// Only AtomicSpace, newline and space count here; a tab does not.
		return end == 0 || output[end - 1] is AtomicSpace or '\n' or ' ';
	}

	void AppendSpace ()
	{
		// Collapses spaces: nothing is written at the start or after a space, newline or
		// AtomicSpace.
		if (output.Length == 0 || !IsWordStart (output.Length))
			Append (' ');
	}

	/// <summary>
	/// Writes a decimal numeric reference. For 97 the divisor grows to 10, then '9' and '7' are
	/// written, giving "&amp;#97;"; 0 gives "&amp;#0;".
	/// </summary>
	void AppendEntity (int value)
	{
		var divisor = 1;
		while (value / divisor >= 10)
			divisor *= 10;

		Append ("&#");
		do {
			Append ((char) ('0' + value / divisor));
			value %= divisor;
			divisor /= 10;
		} while (divisor > 0);
		Append (';');
	}

	/// <summary>
	/// True when output ends in 1 to 9 digits at a word start, such as "\n12", where a following
	/// '.' or ')' would form an ordered list marker.
	/// </summary>
	bool EndsInOrderedMarker ()
	{
		int end = output.Length, start = end;
		while (start > 0 && end - start < 9 && IsDigit (output[start - 1]))
			start--;

		return start < end && IsWordStart (start);
	}

	/// <summary>
	/// True when output ends in '&amp;' plus 1 to 32 entity characters, so a ';' would complete a
	/// reference.
	/// </summary>
	bool EndsInEntityBody ()
	{
		int end = output.Length, start = end;
		while (start > 0 && end - start < 32 && IsEntityChar (output[start - 1]))
			start--;

		return start > 0 && start < end && output[start - 1] == '&';
	}

	static bool StartsEntity (string text, int amp)
	{
		int index = amp + 1;
		while (index < text.Length && index - amp <= 32 && IsEntityChar (text[index]))
			index++;

		// Needs 1 to 32 '#' or alphanumeric characters and then ';'. "&amp;" matches, "&;" does
		// not.
		return index - amp > 1 && index < text.Length && text[index] == ';';
	}

	/// <summary>
	/// Returns the index where the trailing run of c ending at end begins, or 0 if it reaches the
	/// start. The first 64 characters are read one by one; after that, chunks of 128, 256 and more
	/// are copied and scanned backward.
	/// </summary>
	int StartOfRun (char c, int end)
	{
		int start = end;
		while (start > 0 && end - start < 64) {
			if (output[start - 1] != c)
				return start;

			start--;
		}

		var size = 128;
		while (start > 0) {
			int count = Math.Min (start, size);
			var chunk = output.ToString (start - count, count);
			for (var i = count - 1; i >= 0; i--) {
				if (chunk[i] != c)
					return start;

				start--;
			}

			size = (int) Math.Min (2L * size, int.MaxValue);
		}

		return 0;
	}

	/// <summary>
	/// True when output ends in a run of '*', '_' or '~' that a following word character could turn
	/// into an opener.
	/// </summary>
	bool EndsInDelimiter ()
	{
		int end = output.Length;
		if (end == 0 || output[end - 1] is not ('*' or '_' or '~'))
			return false;

		char delimiter = output[end - 1];
		int start = StartOfRun (delimiter, end);
		// An odd count of backslashes before the run means its first delimiter is escaped, so the
		// run stays active only if another delimiter remains; "\**" has one backslash and a run of
		// two, so the result is true.
		if (((start - StartOfRun ('\\', start)) & 1) != 0) {
			return end - start > 1;
		}

		// Otherwise '_' always counts; '*' and '~' count only after punctuation.
		return delimiter == '_' || Before (start).Class == DelimiterClass.Punctuation;
	}

	/// <summary>
	/// True when the trailing run has exactly mark's length, or one more if its first char is
	/// escaped; with mark "**", output "a**" matches and "a***" does not.
	/// </summary>
	bool EndsInMarker (string mark)
	{
		int start = StartOfRun (mark[0], output.Length);
		return output.Length - start == mark.Length + ((start - StartOfRun ('\\', start)) & 1);
	}

	/// <summary>
	/// Some characters are always escaped. ';' is escaped only when it would close an entity. '#',
	/// '+', '-' and '=' are escaped only at a word start. '.' and ')' are escaped only after
	/// ordered-list digits.
	/// </summary>
	bool NeedsEscape (char c)
	{
		switch (c) {
			case '*': case '_': case '[': case ']': case '`': case '~':
			case '<': case '>': case '\\': case '|':
				return true;
			case ';': return EndsInEntityBody ();
			case '#': case '+': case '-': case '=': return IsWordStart (output.Length);
			case ')': case '.': return EndsInOrderedMarker ();
			default: return false;
		}
	}

	/// <summary>
	/// Each run of HTML whitespace becomes at most one space. Control characters become numeric
	/// references, and surrogate pairs are written as a unit.
	/// </summary>
	void AppendText (string text)
	{
		for (var index = 0; index < text.Length; index++) {
			char c = text[index];
			if (IsHtmlSpace (c)) {
				AppendSpace ();
				while (index + 1 < text.Length && IsHtmlSpace (text[index + 1]))
					index++;
				continue;
			}

			if (c < 0x20 || c == 0x7F) {
				AppendEntity (c);
				continue;
			}

			int width = WidthAt (text, index);
			// A word character right after a delimiter run that could still open is written as a
			// numeric reference, so the run stays literal. Example: "_" then 'a' gives "_&#97;".
			if (EndsInDelimiter ()) {
				Edge next = At (text, index);
				if (next.Class == DelimiterClass.Word) {
					AppendEntity (next.Value);
					index += width - 1;
					continue;
				}
			}

			if (NeedsEscape (c))
				Append ('\\');

			Append (text, index, index + width);
			index += width - 1;
		}
	}

	/// <summary>
	/// Wraps one line of captured text in delimiters. Leading whitespace goes before the opener,
	/// and trailing whitespace goes after the closer.
	/// </summary>
	void FormatLine (MarkdownInlineRenderStyle style, string text, int start, int end, Edge next, bool plain)
	{
		while (start < end) {
			var edge = At (text, start);
			if (edge.Class != DelimiterClass.WhiteSpace)
				break;

			if (edge.Value == ' ')
				AppendSpace ();
			else
				Append (text, start, start + edge.Width);

			start += edge.Width;
		}

		if (start == end)
			return;

		int stop = end;
		// Always stops, because the loop above left a non-whitespace character at start.
		while (true) {
			var edge = Before (text, stop);
			if (edge.Class != DelimiterClass.WhiteSpace)
				break;

			stop -= edge.Width;
		}

		Edge before = Before (output.Length);
		// Only for a single text child with no '&'. Leading punctuation that follows a word
		// character is moved outside the delimiters, for example "(" of "(x)" after "a".
		if (plain && text.IndexOf ('&', start, stop - start) == -1) {
			if (before.Class == DelimiterClass.Word && At (text, start).Class == DelimiterClass.Punctuation) {
				var index = start;
				while (index < stop) {
					var edge = At (text, index);
					if (edge.Class == DelimiterClass.Word)
						break;

					index += edge.Width;
				}

				Append (text, start, index);
				start = index;
				before = Before (output.Length);
			}

			// When a word follows, trailing non-word characters also move outside; text "x)"
			// before "b" gives "*x*)b".
			if (stop == end && next.Class == DelimiterClass.Word) {
				while (stop > start) {
					var edge = Before (text, stop);
					if (edge.Class == DelimiterClass.Word)
						break;

					stop -= edge.Width;
				}
			}

			// Nothing word-like remains, so the whole line is written as plain text without
			// delimiters.
			if (start == stop) {
				Append (text, start, end);
				return;
			}
		}

		var first = At (text, start);
		// With trailing whitespace, the character that follows the closer is that whitespace, not
		// the next sibling.
		if (stop < end)
			next = At (text, stop);
		// A delimiter run between a word character and punctuation cannot open. The preceding
		// character is rewritten as an entity, so the run follows ';'. Example: "a" then "(x)"
		// gives "&#97;*(x)*".
		if (first.Class == DelimiterClass.Punctuation && before.Class == DelimiterClass.Word) {
			output.Length -= before.Width;
			AppendEntity (before.Value);
			before = new Edge (';');
		}

		string delimiter;
		// Emphasis uses '*' beside a word character or after a lone '_' marker, and '_' after any
		// '*'. Strong uses "__" after a '*' unless output ends in exactly "**".
		if (style == MarkdownInlineRenderStyle.Emphasis) {
			bool besideWord = before.Class == DelimiterClass.Word || next.Class == DelimiterClass.Word;
			delimiter = before.Value != '*' && (besideWord || (before.Value == '_' && !EndsInMarker ("_"))) ? "*" : "_";
		} else if (style == MarkdownInlineRenderStyle.Strong) {
			delimiter = before.Value == '*' && !EndsInMarker ("**") ? "__" : "**";
		} else {
			delimiter = "~~";
		}

		// After an outer marker of the other width that follows non-punctuation, the '*' form is
		// kept so the markers stack, as in "***".
		if (before.Value == '*' && first.Class != DelimiterClass.Punctuation
			&& next.Class == DelimiterClass.Word && style != MarkdownInlineRenderStyle.Strike) {
			var outer = style == MarkdownInlineRenderStyle.Emphasis ? "**" : "*";
			if (output.Length > outer.Length && EndsInMarker (outer)
				&& Before (output.Length - outer.Length).Class != DelimiterClass.Punctuation)
				delimiter = style == MarkdownInlineRenderStyle.Emphasis ? "*" : "**";
		}

		// A closer of the same delimiter just written is removed rather than opened again: "**a**"
		// followed by strong "b" becomes "**ab**".
		if (before.Value == delimiter[0] && EndsInMarker (delimiter))
			output.Length -= delimiter.Length;
		else
			Append (delimiter);

		Append (text, start, stop);
		Append (delimiter);
		Append (text, stop, end);
	}

	/// <summary>
	/// Spaces, controls, '"', '&lt;', '&gt;', '\\', '|' and DEL become two uppercase hex digits,
	/// such as space to "%20". An '&amp;' that would start an entity becomes "&amp;amp;", and
	/// parentheses are backslash-escaped.
	/// </summary>
	void AppendDestination (string url)
	{
		for (var index = 0; index < url.Length; index++) {
			char c = url[index];
			if (c <= ' ' || c == '"' || c == '<' || c == '>' || c == '\\' || c == '|' || c == 0x7F) {
				Append ('%');
				Append ("0123456789ABCDEF"[(c >> 4) & 0xF]);
				Append ("0123456789ABCDEF"[c & 0xF]);
			} else if (c == '&' && StartsEntity (url, index)) {
				Append ("&amp;");
			} else {
				if (c == '(' || c == ')')
					Append ('\\');
				Append (c);
			}
		}
	}

	/// <summary>
	/// A null or empty title is omitted. Otherwise the title is quoted after an AtomicSpace, its
	/// spaces become AtomicSpace, and its quotes, angle brackets and backslashes are escaped.
	/// </summary>
	void CloseLink (string url, string title)
	{
		Append ("](");
		AppendDestination (url);
		if (!string.IsNullOrEmpty (title)) {
			Append (AtomicSpace);
			Append ('"');
			for (var index = 0; index < title.Length; index++) {
				char c = title[index];
				if (c == ' ') {
					Append (AtomicSpace);
				} else if (c < ' ' || c == 0x7F) {
					AppendEntity (c);
				} else if (c == '&' && StartsEntity (title, index)) {
					Append ("&amp;");
				} else {
					if (c == '"' || c == '<' || c == '>' || c == '\\')
						Append ('\\');
					Append (c);
				}
			}
			Append ('"');
		}
		Append (')');
	}

	/// <summary>
	/// Needs a scheme of 2 to 32 characters that starts with a letter, then ':' and no spaces,
	/// controls, quotes, angle brackets, backslash or '|'; "a:b" fails because its scheme has one
	/// character.
	/// </summary>
	static bool IsAutoLink (string url)
	{
		if (url.Length == 0 || !IsAsciiLetter (url[0]))
			return false;

		int index = 1;
		while (index < url.Length && (IsAsciiAlnum (url[index]) || url[index] == '+' || url[index] == '-' || url[index] == '.'))
			index++;

		if (index < 2 || index > 32 || index == url.Length || url[index++] != ':')
			return false;

		for (; index < url.Length; index++) {
			char c = url[index];
			if (c <= ' ' || c == '"' || c == '<' || c == '>' || c == '\\' || c == '|' || c == 0x7F)
				return false;
		}

		return true;
	}

	/// <summary>
	/// Needs a non-empty local part, '@', then dot-separated labels of 1 to 63 alphanumerics or
	/// hyphens that do not start or end with a hyphen. A trailing '.' leaves an empty label and
	/// fails.
	/// </summary>
	static bool IsEmail (string address)
	{
		const string LocalPunctuation = ".!#$%&'*+/=?^_`{|}~-";
		int index = 0;
		while (index < address.Length && (IsAsciiAlnum (address[index]) || LocalPunctuation.IndexOf (address[index]) >= 0))
			index++;

		if (index == 0 || index == address.Length || address[index++] != '@')
			return false;

		do {
			int start = index;
			while (index < address.Length && (IsAsciiAlnum (address[index]) || address[index] == '-'))
				index++;

			if (start == index || index - start > 63 || address[start] == '-' || address[index - 1] == '-')
				return false;

			if (index == address.Length)
				return true;
		} while (address[index++] == '.');

		return false;
	}

	/// <summary>
	/// Replaces only the spaces this call wrote, starting from the length saved before it.
	/// </summary>
	void AppendAtomicText (string text)
	{
		int start = output.Length;
		AppendText (text);
		output.Replace (' ', AtomicSpace, start, output.Length - start);
	}

	/// <summary>
	/// Omit writes nothing, and Alt mode or a missing src writes the alt text plainly. Otherwise
	/// the result is "![alt](src "title")".
	/// </summary>
	void Image (MarkdownNode node)
	{
		if (options.ImageMode == MarkdownImageMode.Omit)
			return;

		var alt = node.GetAttribute ("alt");
		var src = node.GetAttribute ("src");
		if (options.ImageMode == MarkdownImageMode.Alt || string.IsNullOrEmpty (src)) {
			if (alt != null)
				AppendText (alt);
			return;
		}

		Append ("![");
		if (alt != null)
			AppendAtomicText (alt);
		CloseLink (src, node.GetAttribute ("title"));
	}

	/// <summary>
	/// Returns the next node in document order after node's subtree without leaving root, or null
	/// when the walk is done.
	/// </summary>
	static MarkdownNode Following (MarkdownNode root, MarkdownNode node)
	{
		while (node != root) {
			if (node.Next != null)
				return node.Next;

			node = node.Parent;
		}

		return null;
	}

	/// <summary>
	/// Code text is built in a separate builder. A CRLF pair counts as one break, and breaks and
	/// spaces become AtomicSpace. hasNonSpace is set by any other character.
	/// </summary>
	void Code (MarkdownNode root)
	{
		bool wasCr = false, hasNonSpace = false;
		int maxTicks = 0, ticks = 0;
		var parent = output;
		// Content goes to a temporary builder so the longest backtick run is known before the
		// fence is written.
		output = new StringBuilder ();
		MarkdownNode node = root.First;
		while (node != null) {
			var text = node.Name == "br" ? "\n" : node.Text;
			if (text != null) {
				foreach (var c in text) {
					if (c == '\n' && wasCr) {
						wasCr = false;
						continue;
					}
					wasCr = c == '\r';

					if (c is '\n' or '\r' or ' ') {
						// A literal AtomicSpace in the source is written as the four characters
						// \x01 so it stays distinct from the converted spaces.
						Append (AtomicSpace);
					} else {
						hasNonSpace = true;
						if (c == AtomicSpace)
							Append ("\\x01");
						else
							Append (c);
					}

					// Tracks the longest run of consecutive backticks; the fence is one longer, so
					// "a`b" becomes "``a`b``".
					ticks = c == '`' ? ticks + 1 : 0;
					maxTicks = Math.Max (maxTicks, ticks);
				}
			}

			node = node.First ?? Following (root, node);
		}

		var content = output;
		output = parent;
		if (content.Length == 0)
			return;

		// A space keeps the new fence from joining a backtick already in output.
		if (output.Length > 0 && output[output.Length - 1] == '`')
			AppendSpace ();

		char first = content[0], last = content[content.Length - 1];
		// Padding is added when content begins or ends with a backtick, or has non-space text and
		// begins and ends with a space.
		var padded = first == '`' || last == '`' || hasNonSpace && first == AtomicSpace && last == AtomicSpace;
		// The total is checked once in long and then written directly, bypassing Reserve.
		long length = content.Length + 2L * (maxTicks + 1) + (padded ? 2 : 0);
		if (length > limit - output.Length)
			throw new FormatException ("The Markdown output length limit has been exceeded.");

		output.Append ('`', maxTicks + 1);
		if (padded)
			output.Append (AtomicSpace);
		output.Append (content);
		if (padded)
			output.Append (AtomicSpace);
		output.Append ('`', maxTicks + 1);
	}

	/// <summary>
	/// True only for exactly one child that is a text node.
	/// </summary>
	static bool PlainChild (MarkdownNode node)
	{
		var child = node.First;
		return child != null && child.Name == null && child.Next == null;
	}

	/// <summary>
	/// Returns whether the children should be visited. Leave still runs for the node when this is
	/// false.
	/// </summary>
	bool Enter (MarkdownNode node)
	{
		MarkdownInlineRenderStyle style;
		switch (node.Name) {
			case null:
				AppendText (node.Text);
				return false;
			case "br":
				// Inside a link a line break becomes a space.
				if ((active & MarkdownInlineRenderStyle.Link) != 0)
					AppendSpace ();
				else
					Append ('\n');
				return false;
			case "code": case "kbd": case "samp": case "tt":
				Code (node);
				return false;
			case "img":
				Image (node);
				return false;
			case "q":
				Append ('"');
				return true;
			case "b": case "strong":
				style = MarkdownInlineRenderStyle.Strong;
				break;
			case "i": case "em": case "u":
				style = MarkdownInlineRenderStyle.Emphasis;
				break;
			case "s": case "del": case "strike":
				style = MarkdownInlineRenderStyle.Strike;
				break;
			case "a":
				var url = node.GetAttribute ("href");
				// Nested links, disabled URLs, an empty href or a skipped fragment link leave only
				// the element's content.
				if ((active & MarkdownInlineRenderStyle.Link) != 0 || !options.OutputLinkUrls
					|| string.IsNullOrEmpty (url) || options.SkipFragmentLinks && url[0] == '#') {
					return true;
				}

				var text = node.First == null ? url : PlainChild (node) ? node.First.Text : null;
				if (text != null && string.IsNullOrEmpty (node.GetAttribute ("title")) && IsAutoLink (url)
					&& (text == url || url.StartsWith ("mailto:", StringComparison.OrdinalIgnoreCase)
					&& url.Length - 7 == text.Length && string.CompareOrdinal (url, 7, text, 0, text.Length) == 0
					&& IsEmail (text))) {
					Append ('<');
					Append (text);
					Append ('>');
					return false;
				}

				style = MarkdownInlineRenderStyle.Link;
				break;
			default:
				return true;
		}

		// An already active style pushes nothing, so nested content flows into the outer capture.
		// With four style bits, depth never exceeds 4.
		if ((active & style) == 0) {
			if (captures == null)
				captures = new Capture[4];

			captures[depth++] = new Capture (node, output, style);
			active |= style;
			output = new StringBuilder ();
		}

		return true;
	}

	/// <summary>
	/// The label is already rendered Markdown. A single leading or trailing space moves outside the
	/// brackets, and inner spaces and newlines become AtomicSpace.
	/// </summary>
	void Link (MarkdownNode node, string label)
	{
		var url = node.GetAttribute ("href");
		int start = 0, end = label.Length;
		bool wasSpace = end > 0 && label[end - 1] == ' ';
		if (end > 0 && label[0] == ' ') {
			AppendSpace ();
			start += 1;
		}

		if (end > start && wasSpace)
			end--;

		// A '!' before the bracket is escaped so the result is not read as an image.
		if (output.Length > 0 && output[output.Length - 1] == '!') {
			output.Length--;
			Append ("\\!");
		}

		Append ('[');
		if (start == end) {
			AppendAtomicText (url);
		} else {
			for (int index = start; index < end; index++) {
				char c = label[index];
				if (c == '\n' || c == ' ') {
					Append (label, start, index);
					Append (AtomicSpace);
					start = index + 1;
				}
			}

			Append (label, start, end);
		}
		CloseLink (url, node.GetAttribute ("title"));

		if (wasSpace)
			AppendSpace ();
	}

	void Leave (MarkdownNode node)
	{
		// Not the top capture: only a closing quote for q, or " (title)" for abbr.
		if (depth <= 0 || captures[depth - 1].Node != node) {
			if (node.Name == "q")
				Append ('"');
			else if (node.Name == "abbr") {
				var expansion = node.GetAttribute ("title");
				if (!string.IsNullOrEmpty (expansion)) {
					AppendSpace ();
					Append ('(');
					AppendText (expansion);
					Append (')');
				}
			}
			return;
		}

		var capture = captures[--depth];
		var text = output.ToString ();
		output = capture.Parent;
		active &= ~capture.Style;
		captures[depth] = default;
		if (capture.Style == MarkdownInlineRenderStyle.Link) {
			Link (node, text);
			return;
		}

		var plain = PlainChild (node);
		// Each line gets its own delimiters. The last line looks ahead to the first character of
		// the next sibling's text, and a missing or element sibling counts as a newline.
		for (int index = 0; index < text.Length;) {
			var n = text.IndexOf ('\n', index);
			var after = node.Next?.Text;
			var lookahead = n == -1 && !string.IsNullOrEmpty (after) ? At (after, 0) : new Edge ('\n');
			FormatLine (capture.Style, text, index, n == -1 ? text.Length : n, lookahead, plain);
			if (n == -1)
				break;

			Append ('\n');
			index = n + 1;
		}
	}

	/// <summary>
	/// Enter runs on the way down and Leave on the way up, and the walk ends after Leave on the
	/// root.
	/// </summary>
	public static void Render (HtmlToMarkdown options, MarkdownNode node, StringBuilder output)
	{
		var renderer = new MarkdownInlineRenderer (options, output);

		var root = node;
		while (true) {
			if (renderer.Enter (node) && node.First != null)
				node = node.First;
			else
				do {
					renderer.Leave (node);
					if (node == root)
						return;

					if (node.Next != null) {
						node = node.Next;
						break;
					}
					node = node.Parent;
				} while (true);
		}
	}
}

/// <summary>
/// The constructor links each node to the end of its parent's child list through the private last
/// field.
/// </summary>
sealed class MarkdownNode
{
	readonly HtmlAttributeCollection attributes;
	MarkdownNode last;

	public readonly MarkdownNode Parent;
	public readonly string Name;
	public readonly string Text;
	public MarkdownNode First;
	public MarkdownNode Next;
	public bool SkipInitialLF;

	public MarkdownNode (MarkdownNode parent, string name, HtmlAttributeCollection attributes = null, string text = null)
	{
		this.attributes = attributes;
		Parent = parent;
		Name = name;
		Text = text;
		if (parent != null) {
			if (parent.last != null)
				parent.last.Next = this;
			else
				parent.First = this;
			parent.last = this;
		}
	}

	public bool HasAttribute (string name)
	{
		return attributes != null && attributes.Contains (name);
	}

	public string GetAttribute (string name)
	{
		// Returns null when there is no attribute collection or the name is missing.
		return attributes != null && attributes.TryGetValue (name, out var attribute) ? attribute.Value : null;
	}
}
}
