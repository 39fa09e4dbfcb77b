/*
 * Converts a tree of MarkdownNode elements into Markdown text on a TextWriter, holding output in
 * an 8192-char buffer and counting every character against options.MaxOutputLength. Render walks
 * the root with RenderChildren, which keeps an explicit stack of Group frames for container
 * elements, turns each run of inline siblings into a wrapped paragraph, and hands lists, tables,
 * headings, preformatted blocks and rules to RenderNode. Every output line starts with BeginLine,
 * which writes the shared prefixes list of blockquote, list and definition markers. Blank
 * separator lines are deferred through gapDepth, so a gap is written only when a later line needs
 * it. Flush must run last.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Collections.Generic;

namespace MimeKit.Text {
	internal sealed class MarkdownBlocks
	{
		#region Constants

		/// <summary>
		/// Bounds how deeply lists and tables may nest, since RenderNode, RenderList or
		/// RenderTable, RenderChildren and RenderNode again recurse into each other; reaching it
		/// throws FormatException.
		/// </summary>
		const int MaxLayoutDepth = 128;

		#endregion

		#region Types

		/// <summary>
		/// One level of line prefix. A null Marker stands for a blockquote '&gt;'; any other marker
		/// is written on the first consuming line only while Fresh, and later lines get Indent
		/// spaces in its place.
		/// </summary>
		sealed class Prefix
		{
			public readonly string Marker;
			public readonly int Indent;
			public bool Fresh = true;

			public Prefix (string marker, int indent)
			{
				Marker = marker;
				Indent = indent;
			}
		}

		/// <summary>
		/// Frame on RenderChildren's stack. Next is the next child to visit, and Initial is the
		/// line count when the frame opened. Before and GapDepth hold the line count and pending
		/// gap from when the last child started, so a child that wrote nothing can undo the gap
		/// requested for it. Prefixed means a prefix was pushed and must be popped at the end.
		/// </summary>
		struct Group
		{
			public readonly bool IsItem;
			public readonly bool Prefixed;
			public readonly int Initial;
			public MarkdownNode Next;
			public int Before;
			public int GapDepth;

			public Group (MarkdownNode parent, int initial, bool prefixed)
			{
				IsItem = parent.Name == "li";
				Prefixed = prefixed;
				Initial = initial;
				Next = parent.First;
				Before = -1;
				GapDepth = 0;
			}
		}
		#endregion

		#region Core Properties

		readonly HtmlToMarkdown options;
		readonly TextWriter writer;
		/// <summary>
		/// Number of chars held in buffer and not yet written.
		/// </summary>
		int buffered;
		/// <summary>
		/// Characters emitted so far, with a surrogate pair counted once; compared with
		/// MaxOutputLength.
		/// </summary>
		int length;
		/// <summary>
		/// Count of EndLine calls, which callers compare before and after a child to learn whether
		/// it produced any output.
		/// </summary>
		int lines;
		/// <summary>
		/// Current list/table nesting, checked against MaxLayoutDepth.
		/// </summary>
		int depth;

		readonly List<Prefix> prefixes = new ();
		readonly char[] buffer = new char[8192];

		/// <summary>
		/// -1 when no blank line is pending; otherwise how many prefix levels the pending blank
		/// line repeats.
		/// </summary>
		int gapDepth = -1;
		#endregion

		#region List State

		/// <summary>
		/// Value of lines when the last list ended, its prefix depth and its marker char, so
		/// RenderList can tell when a new list directly follows it.
		/// </summary>
		int listEnd = -1;
		int listLevel;
		char listMarker;
		#endregion

		MarkdownBlocks (HtmlToMarkdown options, TextWriter writer)
		{
			this.options = options;
			this.writer = writer;
		}

		/// <summary>
		/// Accepts only h1 to h6; RenderHeading uses the digit as the number of '#' characters.
		/// </summary>
		static bool IsHeading (string name)
		{
			return name != null && name.Length == 2 && name[0] == 'h' &&
				name[1] >= '1' && name[1] <= '6';
		}

		/// <summary>
		/// Any other name, including null, counts as inline and is gathered into a paragraph.
		/// </summary>
		internal static bool IsBlock (string name)
		{
			switch (name) {
			case "address": case "article": case "caption": case "details":
			case "section": case "listing": case "summary": case "aside":
			case "table": case "tbody": case "tfoot": case "thead":
			case "blockquote": case "figcaption": case "body": case "form":
			case "html": case "main": case "menu": case "center": case "footer":
			case "dialog": case "figure":
			case "header": case "hgroup": case "legend": case "col": case "dir":
			case "div": case "nav": case "pre": case "xmp":
			case "colgroup": case "fieldset": case "textarea": case "dd":
			case "dl": case "dt": case "hr": case "li": case "ol": case "td":
			case "th": case "tr": case "ul": case "p": case "plaintext":
				return true;
			}

			return IsHeading (name);
		}

		static bool IsList (string name)
		{
			if (name == "ol" || name == "ul" || name == "dir" || name == "menu")
				return true;

			return false;
		}

		static bool IsPreformatted (string name)
		{
			if (name == "pre" || name == "listing" || name == "plaintext" ||
				name == "textarea" || name == "xmp")
				return true;

			return false;
		}

		/// <summary>
		/// The tab, LF, FF, CR and space characters that HTML treats as whitespace.
		/// </summary>
		static bool IsSpace (char c)
		{
			switch (c) {
			case '\t': case '\n': case '\f': case '\r': case ' ':
				return true;
			default:
				return false;
			}
		}

		/// <summary>
		/// True only for a node with text made entirely of whitespace, empty text included; nodes
		/// whose Text is null return false.
		/// </summary>
		static bool IsWhitespace (MarkdownNode node)
		{
			if (node.Text == null)
				return false;

			var text = node.Text;
			for (int i = 0; i < text.Length; i++) {
				var c = text[i];

				if (!IsSpace (c))
					return false;
			}

			return true;
		}

		/// <summary>
		/// Compares with the remaining room instead of adding to length, so a large count cannot
		/// wrap around; it throws before anything is written.
		/// </summary>
		void CheckAvailable (long count)
		{
			if (count > options.MaxOutputLength - length)
				throw new FormatException ("The Markdown output length limit has been exceeded.");
		}

		void Flush ()
		{
			if (buffered > 0) {
				writer.Write (buffer, 0, buffered);
				buffered = 0;
			}
		}

		/// <summary>
		/// Does not touch length; callers account for it themselves.
		/// </summary>
		void Append (char c)
		{
			if (buffered == buffer.Length)
				Flush ();

			buffer[buffered++] = c;
		}

		/// <summary>
		/// Counts each char as one. Text that does not fit in the free space flushes first, and
		/// text at least as large as the whole buffer goes straight to the writer.
		/// </summary>
		void WriteAscii (string text)
		{
			CheckAvailable (text.Length);
			length += text.Length;

			if (text.Length > buffer.Length - buffered) {
				Flush ();

				if (text.Length >= buffer.Length) {
					writer.Write (text);
					return;
				}
			}

			text.CopyTo (0, buffer, buffered, text.Length);
			buffered += text.Length;
		}

		/// <summary>
		/// A zero or negative count writes nothing.
		/// </summary>
		void Repeat (char c, long count)
		{
			CheckAvailable (count);
			length += (int) count;
			for (int i = 0; i < count; i++)
				Append (c);
		}

		/// <summary>
		/// Counts a surrogate pair as one character toward the limit but copies every UTF-16 unit;
		/// for example, 'a' followed by an emoji is 3 units and 2 characters.
		/// </summary>
		void Write (char[] text, int start, int end)
		{
			int count = end - start, characters = count;
			for (int i = start + 1; i < end; i++) {
				if (char.IsSurrogatePair (text[i - 1], text[i])) characters--;
			}

			CheckAvailable (characters);
			length += characters;

			if (count > buffer.Length - buffered) {
				Flush ();

				if (count >= buffer.Length) {
					writer.Write (text, start, count);
					return;
				}
			}

			Array.Copy (text, start, buffer, buffered, count);
			buffered += count;
		}

		/// <summary>
		/// Requests a blank line before the next line, but never before the first output line. If a
		/// gap is already pending deeper, it drops to the current depth: a pending gap at 2 with
		/// Separate called at depth 1 becomes 1, so the blank line repeats only the prefixes shared
		/// on both sides.
		/// </summary>
		void Separate ()
		{
			if (lines != 0 && (gapDepth < 0 || prefixes.Count < gapDepth))
				gapDepth = prefixes.Count;
		}

		/// <summary>
		/// Clamps a pending gap so it never refers to a removed prefix; -1 stays -1.
		/// </summary>
		void PopPrefix ()
		{
			prefixes.RemoveAt (prefixes.Count - 1);
			gapDepth = Math.Min (gapDepth, prefixes.Count);
		}

		/// <summary>
		/// Indentation builds up lazily and is written only before the next marker, or at the end
		/// unless blank. With [blockquote, Fresh "-"] the first line is "&gt; - ": the '&gt;' sets
		/// block, the list level adds one space before "-" and one after. Later lines get "&gt;"
		/// plus 1+2 spaces. Gap lines pass consume false, so markers stay fresh.
		/// </summary>
		void WritePrefix (int levels, bool consume, bool blank)
		{
			long indent = 0;
			bool block = false;

			for (int i = 0; i < levels; i++) {
				var prefix = prefixes[i];

				if (prefix.Marker == null) {
					Repeat (' ', indent);
					WriteAscii (">");
					indent = 0;
					block = true;
					continue;
				}

				if (block)
					indent++;

				if (prefix.Fresh && consume) {
					Repeat (' ', indent);
					WriteAscii (prefix.Marker);
					indent = 1;
					prefix.Fresh = false;
				} else {
					indent += prefix.Indent;
				}

				block = false;
			}

			if (!blank)
				Repeat (' ', indent + (block ? 1 : 0));
		}

		/// <summary>
		/// Writes any pending gap line (without trailing spaces) and then this line's prefix. It
		/// returns the prefix width, which RenderParagraph uses as the starting column for
		/// wrapping.
		/// </summary>
		int BeginLine (bool blank = false)
		{
			if (gapDepth != -1) {
				WritePrefix (gapDepth, false, true);
				WriteAscii ("\n");
				gapDepth = -1;
			}

			int start = length;
			WritePrefix (prefixes.Count, true, blank);

			return length - start;
		}

		void EndLine ()
		{
			WriteAscii ("\n");
			lines++;
		}

		/// <summary>
		/// An empty string gives a prefixed line with no trailing spaces that still consumes fresh
		/// markers, so an empty list item still shows its marker.
		/// </summary>
		void WriteLine (string ascii)
		{
			BeginLine (ascii.Length == 0);
			WriteAscii (ascii);
			EndLine ();
		}

		/// <summary>
		/// Renders the siblings from first up to but not including stop (null means to the end)
		/// into one buffer, checking the limit as the text grows so that oversized inline content
		/// fails before the whole string is built.
		/// </summary>
		char[] GetInlines (MarkdownNode first, MarkdownNode stop)
		{
			var text = new StringBuilder ();

			for (var child = first; child != stop; child = child.Next) {
				MarkdownInlineRenderer.Render (options, child, text);
				CheckAvailable (text.Length / 2 - 2);
			}

			char[] chars = new char[text.Length];

			text.CopyTo (0, chars, 0, chars.Length);

			return chars;
		}

		/// <summary>
		/// Word-wraps inline text: runs of spaces collapse to one separator, and AtomicSpace
		/// becomes a real space only once word bounds are known, so it never breaks a line. Each
		/// newline is a hard break written as a trailing backslash or two spaces. A break at the
		/// very end, or in two-space mode on a line with no words yet or right after another break,
		/// is written inline as "&lt;br&gt;".
		/// </summary>
		void RenderParagraph (MarkdownNode first, MarkdownNode stop)
		{
			char[] text = GetInlines (first, stop);

			bool twoSpaces = options.HardBreak == MarkdownHardBreak.TwoSpaces;
			bool lineStarted = false, pending = false;
			int indent = 0;

			for (int i = 0; i < text.Length;) {
				if (text[i] == ' ') {
					i++;
					continue;
				}

				if (text[i] == '\n') {
					// i moves past the newline and next skips the spaces after it. The "<br>"
					// branch jumps to next, while the other branch leaves them for the
					// space-skipping step at the top of the loop.
					int next = i = i + 1;
					while (next < text.Length && text[next] == ' ')
						next++;

					// A break before any word still needs a prefixed line to sit on.
					if (!lineStarted) indent = BeginLine ();

					if (next == text.Length || (twoSpaces && (!lineStarted || pending))) {
						WriteAscii ("<br>");
						// Counts the four columns of "<br>"; pending then makes the next word
						// follow directly, with no space and no wrap check.
						indent += 4;
						lineStarted = pending = true;
						i = next;
					} else {
						WriteAscii (twoSpaces ? "  " : @"\");
						EndLine ();
						lineStarted = pending = false;
					}

					continue;
				}

				int start = i, width = 0;

				while (i < text.Length && text[i] != ' ' && text[i] != '\n') {
					if (text[i] == MarkdownInlineRenderer.AtomicSpace)
						text[i] = ' ';

					// The first unit of a word always counts, and a low surrogate after its high
					// surrogate does not, so width is in characters.
					if (i == start || !char.IsSurrogatePair (text[i - 1], text[i]))
						width++;

					i++;
				}

				// MaxLineLength 0 disables wrapping, and the first word on a line never wraps. For
				// example, at column 6 with limit 10, a 4-wide word needs 6+1+4=11 and moves to a
				// new line.
				if (lineStarted && !pending && options.MaxLineLength != 0 &&
					(long) indent + width + 1 > options.MaxLineLength) {
					EndLine ();
					lineStarted = false;
				}

				if (!lineStarted) {
					indent = BeginLine ();
					lineStarted = true;
				} else if (!pending) {
					WriteAscii (" ");
					indent++;
				}

				Write (text, start, i);
				indent += width;
				pending = false;
			}

			if (lineStarted)
				EndLine ();
		}

		/// <summary>
		/// Finds bounds that exclude leading and trailing ' ' only; all-space text gives start ==
		/// end.
		/// </summary>
		static void Trim (char[] text, out int start, out int end)
		{
			start = 0;
			end = text.Length;

			while (start < end && text[start] == ' ')
				start++;

			while (start < end && text[end - 1] == ' ')
				end--;
		}

		/// <summary>
		/// Keeps content on one line: a newline becomes "&lt;br&gt;", and in table cells a '|' not
		/// preceded by an unpaired backslash gets a backslash before it. start stays at the pipe so
		/// it is written with the next chunk. In "\\|" the second backslash is escaped, so the pipe
		/// still gets one.
		/// </summary>
		void WriteSingleLine (char[] text, int start, int end, bool cell)
		{
			bool escaped = false;

			for (int i = start; i < end; i++) {
				char c = text[i];

				if (c == '\n') {
					Write (text, start, i);
					WriteAscii ("<br>");
					start = i + 1;
				} else if (cell && c == '|' && !escaped) {
					Write (text, start, i);
					WriteAscii (@"\");
					start = i;
				} else if (c == MarkdownInlineRenderer.AtomicSpace) {
					text[i] = ' ';
				}

				escaped = c == '\\' && !escaped;
			}

			Write (text, start, end);
		}

		/// <summary>
		/// Headings with only spaces write nothing; "h3" yields "### " followed by the text.
		/// </summary>
		void RenderHeading (MarkdownNode node)
		{
			var markedText = GetInlines (node.First, null);
			int start, end;

			Trim (markedText, out start, out end);
			if (start == end)
				return;

			BeginLine ();
			Repeat ('#', node.Name[1] - '0');
			WriteAscii (" ");
			WriteSingleLine (markedText, start, end, false);
			EndLine ();
		}

		/// <summary>
		/// A blockquote pushes a '&gt;' prefix and a dd pushes ":" with indent 2; other containers
		/// push nothing.
		/// </summary>
		Group OpenGroup (MarkdownNode node)
		{
			bool prefixed = node.Name == "blockquote" || node.Name == "dd";

			if (prefixed) {
				prefixes.Add (new Prefix (node.Name == "dd" ? ":" : null,
					node.Name == "dd" ? 2 : 0));
			}

			return new Group (node, lines, prefixed);
		}

		/// <summary>
		/// Depth-first walk without recursion for plain containers. A container's frame is pushed
		/// above its parent's, so it finishes before the parent continues; leaf-like blocks go
		/// through RenderNode instead. Before any child after the group's first output a blank line
		/// is requested, except when a nested ul, dir or menu follows content inside an li.
		/// </summary>
		void RenderChildren (MarkdownNode parent)
		{
			var stack = new Stack<Group> ();
			stack.Push (OpenGroup (parent));

			while (stack.Count != 0) {
				var group = stack.Pop ();
				var node = group.Next;

				// The previous child of this frame wrote no line, so the gap state from before it
				// is restored.
				if (lines == group.Before)
					gapDepth = group.GapDepth;

				if (node == null) {
					if (group.Prefixed)
						PopPrefix ();

					continue;
				}

				group.Before = lines;
				group.GapDepth = gapDepth;
				group.Next = node.Next;

				// Starting at Before = -1 means this never matches on the first visit, because
				// lines is never negative.
				if (lines != group.Initial) {
					if (!group.IsItem || !IsList (node.Name) ||
						node.Name == "ol")
						Separate ();
				}

				// Consecutive inline siblings form one paragraph; Next skips past them, and the
				// frame is pushed again before rendering so the walk resumes after them.
				if (!IsBlock (node.Name)) {
					while (group.Next != null && !IsBlock (group.Next.Name))
						group.Next = group.Next.Next;

					stack.Push (group);
					RenderParagraph (node, group.Next);
					continue;
				}

				stack.Push (group);

				if (IsList (node.Name) || IsHeading (node.Name) ||
					IsPreformatted (node.Name) || node.Name == "hr" ||
					node.Name == "table") {
					RenderNode (node);
					continue;
				}

				stack.Push (OpenGroup (node));
			}
		}

		/// <summary>
		/// Returns the next node in document order after node's subtree without leaving root, or
		/// null when none remains.
		/// </summary>
		static MarkdownNode AfterSubtree (MarkdownNode root, MarkdownNode node)
		{
			while (node != root && node.Next == null)
				node = node.Parent;

			return node != root ? node.Next : null;
		}

		static bool IsRowGroup (string name)
		{
			return name == "thead" || name == "tbody" || name == "tfoot";
		}

		/// <summary>
		/// Pre-order walk. With tableStructureOnly it descends only into thead, tbody, tfoot and
		/// colgroup, so rows and captions are yielded but their contents are not.
		/// </summary>
		static IEnumerable<MarkdownNode> Descendants (MarkdownNode root, bool tableStructureOnly = false)
		{
			for (var node = root.First; node != null; ) {
				yield return node;

				if (node.First != null && (!tableStructureOnly ||
					IsRowGroup (node.Name) || node.Name == "colgroup")) {
					node = node.First;
				} else {
					node = AfterSubtree (root, node);
				}
			}
		}

		/// <summary>
		/// Returns the suffix of the first class token "language-X" whose X is 1 to 64 letters,
		/// digits, '_', '+', '-' or '.'; class="x language-c++" gives "c++". Tokens failing the
		/// check are skipped.
		/// </summary>
		static string GetLanguage (MarkdownNode node)
		{
			var names = node.GetAttribute ("class");
			if (names == null)
				return null;

			int start = 0;

			while (start < names.Length) {
				while (start < names.Length && IsSpace (names[start]))
					start++;

				int end = start;
				while (end < names.Length && !IsSpace (names[end]))
					end++;

				if (end - start > "language-".Length && end - start <= "language-".Length + 64 &&
					string.CompareOrdinal (names, start, "language-", 0, "language-".Length) == 0) {
					int language = start + "language-".Length;
					while (language < end && ((names[language] >= 'A' && names[language] <= 'Z') ||
						(names[language] >= 'a' && names[language] <= 'z') ||
						(names[language] >= '0' && names[language] <= '9') ||
						names[language] == '_' || names[language] == '+' ||
						names[language] == '-' || names[language] == '.'))
						language++;

					if (language == end)
						return names.Substring (start + "language-".Length, end - start - "language-".Length);
				}

				start = end;
			}

			return null;
		}

		/// <summary>
		/// Lazily yields the text of all descendants with br as "\n", and CRLF or a lone CR as
		/// "\n". With SkipInitialLF a leading CR, LF or CRLF is dropped: the CR is skipped as
		/// initial, and the LF after it is stripped.
		/// </summary>
		static IEnumerable<char> PreformattedText (MarkdownNode root)
		{
			bool initial = root.SkipInitialLF;
			bool cr = false;

			foreach (var node in Descendants (root)) {
				var text = node.Text;

				if (node.Name == "br") {
					cr = false;
					text = "\n";
				}

				if (text == null)
					continue;

				for (int i = 0; i < text.Length; i++) {
					char c = text[i];
					bool stripped = c == '\n' && cr;

					cr = c == '\r';

					if (initial) {
						initial = false;

						if (cr || c == '\n')
							continue;
					}

					if (!stripped)
						yield return cr ? '\n' : c;
				}
			}
		}

		/// <summary>
		/// Reads the text twice: first to size the fence and check the whole block against the
		/// limit, then to write it. The fence is one backtick longer than the longest backtick run
		/// and at least three long, so content holding "````" gets a 5-backtick fence.
		/// </summary>
		void RenderPreformatted (MarkdownNode root)
		{
			string language = GetLanguage (root);

			for (var child = root.First; language == null && child != null; child = child.Next) {
				if (child.Name == "code")
					language = GetLanguage (child);
			}

			int closing = 2, run = 0;
			char previous = '\0';
			long content = 0;

			foreach (char c in PreformattedText (root)) {
				if (!char.IsSurrogatePair (previous, c))
					content++;

				run = c == '`' ? run + 1 : 0;
				closing = Math.Max (closing, run);
				CheckAvailable (content + closing * 2L + 4);
				previous = c;
			}

			BeginLine ();
			Repeat ('`', closing + 1);
			if (language != null)
				WriteAscii (language);
			EndLine ();

			bool lineStarted = false;
			previous = '\0';
			foreach (char c in PreformattedText (root)) {
				if (!lineStarted)
					BeginLine (c == '\n');

				if (c == '\n') {
					EndLine ();
					lineStarted = false;
				} else {
					// Content chars go through Append, so length is increased here, once per
					// character.
					if (!char.IsSurrogatePair (previous, c)) {
						CheckAvailable (1);
						length++;
					}

					Append (c);
					lineStarted = true;
				}

				previous = c;
			}

			if (lineStarted)
				EndLine ();

			BeginLine ();
			Repeat ('`', closing + 1);
			EndLine ();
		}

		/// <summary>
		/// Parses with invariant culture; a missing or unparsable attribute returns false.
		/// </summary>
		static bool TryGetNumber (MarkdownNode node, string name, out long number)
		{
			var value = node.GetAttribute (name);
			if (value == null) {
				number = 0;
				return false;
			}

			return long.TryParse (value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
		}

		static string Decimal (long number)
		{
			return number.ToString (CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Picks the item markers. A list that directly follows another at the same depth switches
		/// '.' to ')' or '-' to '*', and a value attribute that jumps the count switches the
		/// separator after the first item, since a changed marker starts a new CommonMark list.
		/// Items that are not li render at the list's own prefix level.
		/// </summary>
		void RenderList (MarkdownNode node)
		{
			bool ordered = node.Name == "ol";
			bool firstItem = true;
			bool reversed = ordered && node.HasAttribute ("reversed");
			bool continuing = listEnd == lines && listLevel == prefixes.Count;
			char separator = continuing && listMarker == '.' ? ')' : '.';
			char bullet = continuing && listMarker == '-' ? '*' : '-';
			char marker = '\0';
			long number = 1;

			// Reversed lists without start count their li children, so three items go 3, 2, 1.
			if (ordered && TryGetNumber (node, "start", out long startValue)) {
				number = startValue;
			} else if (reversed) {
				number = 0;

				for (var child = node.First; child != null; child = child.Next) {
					if (child.Name == "li")
						number++;
				}
			}

			for (var child = node.First; child != null; child = child.Next) {
				if (child.Name != "li") {
					RenderNode (child);
					continue;
				}

				bool escaped = false;

				string markerText;
				if (ordered) {
					if (TryGetNumber (child, "value", out long value) &&
						value != number) {
						if (!firstItem)
							separator = separator == '.' ? ')' : '.';

						number = value;
					}

					// Reversed lists and numbers outside 0 to 999,999,999 use a bullet plus an
					// escaped number: 1000000000 becomes "- 1000000000\.".
					escaped = reversed || number < 0 || number > 999_999_999;
					marker = escaped ? bullet : separator;
					markerText = !escaped ? Decimal (number) + marker : marker + " " + Decimal (number) + @"\.";

					// Stops at the long range ends so the count cannot overflow.
					if (reversed && number > long.MinValue)
						number--;
					else if (!reversed && number < long.MaxValue)
						number++;
				} else {
					marker = bullet;
					markerText = bullet == '-' ? "-" : "*";
				}

				firstItem = false;
				int before = lines;
				// Escaped items indent content by 2; others use the marker length plus one, so
				// "10." gives 4.
				prefixes.Add(new Prefix (markerText, escaped ? 2 : markerText.Length + 1));

				// When an escaped item starts with a block other than p, the marker gets a line of
				// its own and the block follows after a gap.
				if (escaped) {
					var first = child.First;

					while (first != null && IsWhitespace (first))
						first = first.Next;

					if (first != null && IsBlock (first.Name)
						&& first.Name != "p") {
						WriteLine (string.Empty);
						Separate ();
					}
				}

				RenderChildren (child);

				if (lines == before)
					WriteLine (string.Empty);

				PopPrefix ();
			}

			// Stays '\0' when there were no li children, leaving the previous list state
			// untouched.
			if (marker != '\0') {
				listEnd = lines;
				listLevel = prefixes.Count;
				listMarker = marker;
			}
		}

		static bool IsCell (MarkdownNode node)
		{
			return node.Name == "th" || node.Name == "td";
		}

		static bool HasSpan (MarkdownNode node, string name)
		{
			var value = node.GetAttribute (name);
			return value != null && value != "1";
		}

		/// <summary>
		/// A cell fits a pipe table only if it has no block descendants and no code, kbd, tt or
		/// samp span holds a '|' right after a backslash. codeEnd is the first node past the code
		/// element's subtree and ends code mode there.
		/// </summary>
		static bool IsSimpleCell (MarkdownNode cell)
		{
			bool code = false, escaped = false;
			MarkdownNode codeEnd = null;

			foreach (var node in Descendants (cell)) {
				if (IsBlock (node.Name))
					return false;

				if (node == codeEnd)
					code = false;

				if (!code && (node.Name == "code" || node.Name == "kbd" ||
					node.Name == "tt" || node.Name == "samp")) {
					code = true;
					codeEnd = AfterSubtree (cell, node);
					escaped = false;
				} else if (code && node.Text != null) {
					var text = node.Text;

					for (int i = 0; i < text.Length; i++) {
						char c = text[i];

						if (c == '|' && escaped)
							return false;

						escaped = c == '\\';
					}
				} else if (node.Name == "br") {
					escaped = false;
				}
			}

			return true;
		}

		/// <summary>
		/// Writes exactly columns cells, leaving missing ones empty and skipping non-cell children.
		/// A null row gives an empty header, and separator gives "| --- | --- |" for two columns.
		/// </summary>
		void WriteTableRow (MarkdownNode row, int columns, bool separator = false)
		{
			var cell = row != null ? row.First : null;

			BeginLine ();
			WriteAscii ("|");
			for (int column = 0; column < columns; column++) {
				while (cell != null && !IsCell (cell))
					cell = cell.Next;

				WriteAscii (separator ? " ---" : " ");
				if (cell != null) {
					var text = GetInlines (cell.First, null);

					Trim (text, out int start, out int end);
					WriteSingleLine (text, start, end, true);
					cell = cell.Next;
				}

				WriteAscii (" |");
			}

			EndLine ();
		}

		/// <summary>
		/// Gives " (rowspan 2)" only when the attribute is not "1" and parses.
		/// </summary>
		static string DescribeSpan (MarkdownNode cell, string name)
		{
			if (!HasSpan (cell, name) || !TryGetNumber (cell, name, out long value))
				return string.Empty;

			return " (" + name + " " + Decimal (value) + ")";
		}

		/// <summary>
		/// Writes "Row N:" and then each cell as a "-" item such as "Header 1 (colspan 2):", with
		/// the cell's content as blocks beneath it. Non-whitespace children that are not cells
		/// render at row level.
		/// </summary>
		void WriteFallbackRow (MarkdownNode row, int index)
		{
			WriteLine ("Row " + Decimal (index) + ":");

			int cell = 0;
			for (var node = row.First; node != null; node = node.Next) {
				if (!IsCell (node)) {
					if (!IsWhitespace (node))
						RenderNode (node);

					continue;
				}

				prefixes.Add(new Prefix ("-", 2));

				string name = node.Name == "th" ? "Header " : "Cell ";
				WriteLine (name + Decimal (++cell) + DescribeSpan (node, "rowspan") +
					DescribeSpan (node, "colspan") + ":");

				if (node.First != null) {
					Separate ();
					RenderChildren (node);
				}

				PopPrefix ();
			}
		}

		static bool IsTableDecoration (MarkdownNode node)
		{
			return IsRowGroup (node.Name) || node.Name == "colgroup" || node.Name == "col" || IsWhitespace (node);
		}

		/// <summary>
		/// The first pass renders captions at once and decides whether a pipe table fits. That
		/// needs every row to be non-empty, all of its cells td or th without spans and with simple
		/// content, th only in a first row made entirely of th, and no other content. Otherwise
		/// every row uses the fallback layout, separated by blank lines.
		/// </summary>
		void RenderTable (MarkdownNode root)
		{
			bool simple = true, caption = false;
			MarkdownNode header = null;
			int columns = 0, rows = 0;

			foreach (var child in Descendants(root, true)) {
				if (child.Name == "caption") {
					int before = lines;

					if (caption)
						Separate ();

					RenderChildren (child);
					// Once any caption has produced lines, later captions and the table body are
					// separated from it.
					caption |= lines != before;
				} else if (child.Name == "tr") {
					int cells = 0, header_cells = 0;

					for (var cell = child.First; cell != null; cell = cell.Next) {
						if (IsWhitespace (cell))
							continue;

						cells++;

						if (cell.Name == "th")
							header_cells++;

						if (simple &&  (!IsCell (cell) || HasSpan (cell, "rowspan") ||
							HasSpan (cell, "colspan") || !IsSimpleCell (cell)))
							simple = false;
					}

					if (cells == 0)
						simple = false;

					if (rows == 0 && header_cells > 0 && header_cells == cells) {
						header = child;
					} else if (header_cells != 0) {
						simple = false;
					}

					columns = Math.Max (columns, cells);
					rows++;
				} else if (!IsTableDecoration (child)) {
					simple = false;
				}
			}

			if (caption)
				Separate ();

			if (simple && rows > 0) {
				WriteTableRow (header, columns);
				WriteTableRow (null, columns, true);
			}

			int index = 0;
			foreach (var child in Descendants (root, true)) {
				if (child.Name == "tr") {
					if (!simple) {
						if (index != 0)
							Separate ();

						WriteFallbackRow (child, ++index);
					} else if (child != header) {
						WriteTableRow (child, columns);
					}
				} else if (!simple && child.Name != "caption" && !IsTableDecoration (child)) {
					RenderNode (child);
				}
			}
		}
		#region Simple Node Renderer

		/// <summary>
		/// Dispatches on the element name. Only lists and tables count toward depth, because they
		/// are the ones that nest.
		/// </summary>
		void RenderNode (MarkdownNode node)
		{
			if (IsList (node.Name) || node.Name == "table") {
				if (depth == MaxLayoutDepth)
					throw new FormatException ("The Markdown nested list/table layout limit has been exceeded.");

				depth++;

				if (node.Name == "table") {
					RenderTable (node);
				} else {
					RenderList (node);
				}

				depth--;
			} else if (IsHeading (node.Name)) {
				RenderHeading (node);
			} else if (IsPreformatted (node.Name)) {
				RenderPreformatted (node);
			} else if (node.Name == "hr") {
				WriteLine ("---");
			} else if (IsBlock (node.Name)) {
				RenderChildren (node);
			} else {
				RenderParagraph (node, node.Next);
			}
		}

		#endregion

		/// <summary>
		/// Entry point; the final Flush writes whatever is still buffered.
		/// </summary>
		internal static void Render (HtmlToMarkdown options, MarkdownNode root, TextWriter writer)
		{
			var blocks = new MarkdownBlocks (options, writer);
			blocks.RenderChildren (root);
			blocks.Flush ();
		}
	}
}
