/*
 * Turns HTML into plain text by streaming tokens from HtmlTokenizer and its tree construction into
 * a private Converter, which writes straight to the output writer using light markers: "> " for
 * quotes, "- " or "N. " for list items and "#" for headings. Convert wraps the input in
 * LimitedReader to cap the characters read. Converter charges each character it writes against
 * MaxOutputLength, and any exceeded limit, including element depth, throws FormatException.
 * Converter keeps a stack of open Element objects, each saving indent, quote depth, list, item,
 * link and heading state when opened and restoring it when closed. Line breaks and spaces are
 * deferred and flushed only before the next visible character, which collapses whitespace and
 * drops trailing breaks.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;

namespace MimeKit.Text {
	/// <summary>
	/// Convert HTML into plain text.
	/// </summary>
	/// <remarks>
	/// This class converts HTML markup into plain text by removing all
	/// non-inlined markup, retaining the text content.
	/// </remarks>
	///
	/// <example>
	/// <code language="c#" source="Examples/HtmlExamples.cs" region="ConvertHtmlToPlainText"/>
	/// </code>
	/// </example>
	public class HtmlToText : TextConverter
	{
		/// <summary>
		/// Counts the characters handed out by the wrapped reader and throws FormatException once
		/// more than the limit would be read. With a limit of 3 and input "abcd", a buffered read
		/// returns "abc", and the next read probes, finds 'd' and throws; with input "abc" the
		/// probe hits end of input and the read reports 0.
		/// </summary>
		sealed class LimitedReader : TextReader
		{
			readonly TextReader source;
			int remaining;

			public LimitedReader (TextReader source, int limit)
			{
				this.source = source;
				this.remaining = limit;
			}

			/// <summary>
			/// Used directly and as the probe; end of input (-1) never uses up the budget, and the
			/// post-decrement throws on the first character past the limit.
			/// </summary>
			public override int Read ()
			{
				int character = source.Read ();

				if (character != -1 && remaining-- == 0)
					throw new FormatException ("The HTML input length limit has been exceeded.");

				return character;
			}

			public override int Read (char[] buffer, int index, int count)
			{
				if (count == 0)
					return 0;

				// With the budget used up, probe the source instead of returning 0 outright, so
				// input of exactly the limit ends normally while longer input throws.
				if (remaining == 0) {
					Read ();
					return 0;
				}

				// Capping the request at the remaining budget keeps one buffered read from
				// overshooting the limit.
				int read = source.Read (buffer, index, Math.Min (remaining, count));
				remaining -= read;

				return read;
			}
		}

		/// <summary>
		/// Open-element record kept on both the context stack and the elements list; the fields
		/// copied at creation hold converter state from before the element, and CloseAt restores
		/// them, so whatever the element changed is undone when it closes.
		/// </summary>
		sealed class Element : HtmlTagContext
		{
			readonly HtmlTagToken tag;

			/// <summary>
			/// Position in the converter's elements list; CloseAt(Index) closes this element and
			/// every element opened after it.
			/// </summary>
			public readonly int Index;
			public int Indent, QuoteDepth, PreDepth;
			public Element List, Item, Link, Heading;
			/// <summary>
			/// False when opened inside suppressed content; closing such an element writes nothing
			/// but still restores state.
			/// </summary>
			public bool Visible;

			public string Url;
			/// <summary>
			/// Number of link text characters that matched the start of Url so far; set past
			/// Url.Length on the first mismatch so it never matches again, and 0 means the link had
			/// no text.
			/// </summary>
			public int LinkLength;
			public bool LinkMatches = true;
			/// <summary>
			/// Number for the next item of an ordered list, seeded from the start attribute.
			/// </summary>
			public long NextNumber;

			public Element (HtmlTagToken tag, int index) : base (tag.Id)
			{
				this.tag = tag;
				Index = index;
			}

			public override HtmlAttributeCollection Attributes {
				get { return tag.Attributes; }
			}

			public override string TagName {
				get { return tag.Name; }
			}

			public override bool IsEmptyElementTag {
				get { return false; }
			}

			public override bool IsEndTag {
				get { return false; }
			}
		}

		sealed class Converter
		{
			/// <summary>
			/// Elements that shield an open paragraph from implicit closing when they were opened
			/// after it.
			/// </summary>
			static readonly string[] ParagraphScopes = {
				"button", "table", "td", "th", "caption", "applet", "marquee", "object", "template"
			};

			readonly HtmlTagContextStack<Element> contexts = new HtmlTagContextStack<Element> ();
			readonly HtmlToText options;
			readonly TextWriter writer;
			readonly List<Element> elements = new List<Element> ();

			/// <summary>
			/// Innermost open list, list item, link with a URL and heading; each is saved into new
			/// Elements and restored on close.
			/// </summary>
			Element list, item, link, heading;
			/// <summary>
			/// pendingBreaks is how many newlines the next output needs; newLines counts newlines
			/// already written in a row, capped at 2, so blank lines are never doubled.
			/// </summary>
			int indent, quoteDepth, preDepth, pendingBreaks, newLines;
			int outputLength;
			/// <summary>
			/// lineStart means the next character must first get the quote prefix, indent and
			/// marker; pendingSpace holds collapsed whitespace until a character follows.
			/// </summary>
			bool hasOutput, lineStart = true, pendingSpace, skipPreNewLine, previousCR;
			/// <summary>
			/// List item marker such as "- " or "3. " waiting to be written before the item's first
			/// character.
			/// </summary>
			string marker;

			public Converter (HtmlToText options, TextWriter writer)
			{
				this.options = options;
				this.writer = writer;
			}

			static bool IsWhiteSpace (char c)
			{
				return c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '\f';
			}

			static bool IsHeading (HtmlTagId id)
			{
				return id >= HtmlTagId.H1 && id <= HtmlTagId.H6;
			}

			static bool IsList (HtmlTagId id)
			{
				return id == HtmlTagId.OL || id == HtmlTagId.UL || id == HtmlTagId.Menu || id == HtmlTagId.Dir;
			}

			/// <summary>
			/// Line breaks a block element wants around itself: 2 leaves a blank line, 1 starts a
			/// new line, 0 means inline.
			/// </summary>
			static int Spacing (HtmlTagId id)
			{
				switch (id) {
				case HtmlTagId.P: case HtmlTagId.Table: case HtmlTagId.Pre: case HtmlTagId.Listing:
				case HtmlTagId.PlainText: case HtmlTagId.H1: case HtmlTagId.H2: case HtmlTagId.H3:
				case HtmlTagId.H4: case HtmlTagId.H5: case HtmlTagId.H6: case HtmlTagId.BlockQuote:
				case HtmlTagId.DL: case HtmlTagId.Xmp:
					return 2;
				case HtmlTagId.Div: case HtmlTagId.LI: case HtmlTagId.DD: case HtmlTagId.DT:
				case HtmlTagId.OL: case HtmlTagId.UL: case HtmlTagId.Menu: case HtmlTagId.Dir:
				case HtmlTagId.Address: case HtmlTagId.FieldSet: case HtmlTagId.Form:
				case HtmlTagId.Header: case HtmlTagId.Footer: case HtmlTagId.Section:
				case HtmlTagId.Article: case HtmlTagId.Aside: case HtmlTagId.Nav:
				case HtmlTagId.Details: case HtmlTagId.Summary: case HtmlTagId.Figure:
				case HtmlTagId.FigCaption: case HtmlTagId.Main: case HtmlTagId.Dialog:
				case HtmlTagId.TR: case HtmlTagId.Caption: case HtmlTagId.TextArea:
				case HtmlTagId.Center:
					return 1;
				default:
					return 0;
				}
			}

			static bool SuppressesContent (HtmlTagToken tag)
			{
				switch (tag.Id) {
				case HtmlTagId.Script: case HtmlTagId.Style: case HtmlTagId.Title: case HtmlTagId.IFrame:
				case HtmlTagId.NoFrames:
					return true;
				default:
					return tag.Name.Equals ("template", StringComparison.OrdinalIgnoreCase)
						|| tag.Attributes.TryGetValue ("hidden", out _);
				}
			}

			/// <summary>
			/// Requests at least count newlines; while a list marker is pending it requests none,
			/// so the item's first block lands on the marker's line.
			/// </summary>
			void Boundary (int count)
			{
				if (marker == null)
					pendingBreaks = Math.Max (pendingBreaks, count);

				pendingSpace = false;
			}

			void ReserveOutput (int count)
			{
				// Compares with the room left instead of adding to outputLength, so the check
				// cannot overflow.
				if (count > options.MaxOutputLength - outputLength)
					throw new FormatException ("The HTML output length limit has been exceeded.");

				outputLength += count;
			}

			void WriteOutput (char c)
			{
				ReserveOutput (1);
				writer.Write (c);
			}

			void WriteOutput (string text)
			{
				ReserveOutput (text.Length);
				writer.Write (text);
			}

			void WriteNewLine ()
			{
				ReserveOutput (writer.NewLine.Length);
				writer.WriteLine ();
			}

			void FlushBreaks ()
			{
				// Breaks before any output are dropped, and newlines already written count toward
				// the request: after a br wrote one, a pending 2 writes just one more.
				if (hasOutput && pendingBreaks > newLines) {
					for (int i = newLines; i < pendingBreaks; i++)
						WriteNewLine ();

					lineStart = true;
					newLines = pendingBreaks;
					pendingSpace = false;
				}

				pendingBreaks = 0;
			}

			void WriteCharacter (char c)
			{
				FlushBreaks ();

				// A collapsed space is never written at line start, so indentation comes only from
				// the prefix below.
				if (pendingSpace && !lineStart) {
					WriteOutput (' ');
					TrackLinkCharacter (' ');
				}

				pendingSpace = false;

				// Prefix order is one '>' per quote level and a space, then indent minus marker
				// width, then the marker; quoteDepth 1, indent 4 and marker "- " give "> ", two
				// spaces, then "- ".
				if (lineStart) {
					for (int i = 0; i < quoteDepth; i++)
						WriteOutput ('>');

					if (quoteDepth > 0)
						WriteOutput (' ');

					int spaces = marker != null ? indent - marker.Length : indent;

					for (int i = 0; i < spaces; i++)
						WriteOutput (' ');

					if (marker != null) {
						WriteOutput (marker);
						marker = null;
					}

					lineStart = false;
				}

				WriteOutput (c);
				TrackLinkCharacter (c);
				hasOutput = true;
				newLines = 0;
			}

			/// <summary>
			/// Compares the visible link text with its URL character by character; a space before
			/// any match is ignored.
			/// </summary>
			void TrackLinkCharacter (char c)
			{
				if (link?.Url != null) {
					if (link.LinkLength == 0 && c == ' ')
						return;

					if (link.LinkLength < link.Url.Length && link.Url[link.LinkLength] == c) {
						link.LinkLength++;
					} else {
						link.LinkMatches = false;
						link.LinkLength = link.Url.Length + 1;
					}
				}
			}

			void WriteText (ReadOnlySpan<char> text)
			{
				foreach (char c in text) {
					if (IsWhiteSpace (c))
						pendingSpace = true;
					else
						WriteCharacter (c);
				}
			}

			void LineBreak ()
			{
				FlushBreaks ();

				// An item broken before any text still shows its bare marker; indent is restored
				// so the next line aligns under the item text.
				if (marker != null) {
					int saved = indent;

					FinishMarker ();
					indent = saved;
				}

				WriteNewLine ();
				hasOutput = true;
				lineStart = true;
				newLines = Math.Min (newLines + 1, 2);
				pendingSpace = false;
				TrackLinkCharacter ('\n');
			}

			/// <summary>
			/// Keeps whitespace as written and turns each CR, LF or CRLF pair into one line break;
			/// previousCR survives across data tokens, so a pair split between tokens counts once.
			/// </summary>
			void WritePreformatted (ReadOnlySpan<char> text)
			{
				foreach (char c in text) {
					if (previousCR && c == '\n') {
						previousCR = false;
						continue;
					}

					previousCR = c == '\r';

					// A newline right after the opening pre, listing or textarea tag is dropped; a
					// leading CRLF goes whole, since the LF is then eaten by the previousCR check.
					if (skipPreNewLine) {
						skipPreNewLine = false;
						if (c == '\r' || c == '\n')
							continue;
					}

					if (c == '\r' || c == '\n')
						LineBreak ();
					else
						WriteCharacter (c);
				}
			}

			/// <summary>
			/// Writes the marker without its trailing space at the item's outer indent, for items
			/// that end or start a nested list before any text; a caller that continues the item
			/// must restore indent.
			/// </summary>
			void FinishMarker ()
			{
				if (marker == null)
					return;

				string text = marker.TrimEnd ();

				indent -= marker.Length;
				marker = null;
				WriteText (text.AsSpan ());
			}

			void CloseAt (int index)
			{
				while (elements.Count > index) {
					var element = elements[^1];

					if (element.Visible) {
						if (element.TagId == HtmlTagId.A && element.Url != null) {
							link = null;

							// Breaks requested by blocks closed inside the link are held back so
							// the URL stays on the link text's line, then merged back.
							int pending = pendingBreaks;

							pendingBreaks = 0;
							if (element.LinkLength == 0) {
								WriteText (element.Url.AsSpan ());
							} else if (!element.LinkMatches || element.LinkLength != element.Url.Length) {
								WriteText (" (".AsSpan ());
								WriteText (element.Url.AsSpan ());
								WriteCharacter (')');
							}

							pendingBreaks = Math.Max (pendingBreaks, pending);
						}

						if (element.TagId == HtmlTagId.LI) {
							FinishMarker ();
							// Replaces any larger pending break, so a paragraph closed inside the
							// item still leaves consecutive items on adjacent lines.
							pendingBreaks = 1;
						}

						int spacing = Spacing (element.TagId);
						// element.List is the list that enclosed this one when it opened: an
						// outermost list gets a blank line around it, a nested list only a new
						// line.
						if (IsList (element.TagId))
							spacing = element.List == null ? 2 : 1;

						if (spacing > 0)
							Boundary (spacing);

						if (element.TagId == HtmlTagId.TD || element.TagId == HtmlTagId.TH)
							pendingSpace = true;
					}

					indent = element.Indent;
					quoteDepth = element.QuoteDepth;
					preDepth = element.PreDepth;
					list = element.List;
					item = element.Item;
					link = element.Link;
					heading = element.Heading;
					contexts.Pop (element.TagName);
					elements.RemoveAt (elements.Count - 1);
					previousCR = skipPreNewLine = false;
				}
			}

			void Close (string name)
			{
				var element = contexts.Peek (name);

				if (element != null)
					CloseAt (element.Index);
			}

			void CloseInScope (string name, string scope)
			{
				var element = contexts.Peek (name);
				var bounding = contexts.Peek (scope);

				// Closes only when the element lies inside the innermost template and no scope
				// element opened after it; a dt inside a dl nested in a dd leaves that outer dd
				// open.
				if (element != null && IsInTemplateScope (element) && (bounding == null || element.Index > bounding.Index))
					CloseAt (element.Index);
			}

			bool IsInTemplateScope (Element element)
			{
				var template = contexts.Peek ("template");

				return template == null || element.Index > template.Index;
			}

			void CloseParagraph ()
			{
				var paragraph = contexts.Peek ("p");

				if (paragraph == null)
					return;

				foreach (string name in ParagraphScopes) {
					var scope = contexts.Peek (name);

					if (scope != null && scope.Index > paragraph.Index)
						return;
				}

				CloseAt (paragraph.Index);
			}

			/// <summary>
			/// Parses as int and widens to long; a missing or unparsable value gives defaultValue,
			/// so start="abc" numbers from 1.
			/// </summary>
			static long GetNumber (HtmlTagToken tag, string name, long defaultValue)
			{
				return tag.Attributes.TryGetValue (name, out var attribute)
					&& int.TryParse (attribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
					? value : defaultValue;
			}

			void StartTag (HtmlTagToken tag)
			{
				if (tag.Id == HtmlTagId.Head)
					return;

				// html and body are normally not tracked; they are pushed only when hidden or
				// already inside suppressed content, so a hidden body hides all it contains.
				if ((tag.Id == HtmlTagId.Html || tag.Id == HtmlTagId.Body) && !contexts.SuppressContent && !tag.Attributes.TryGetValue ("hidden", out _))
					return;

				if (Spacing (tag.Id) > 0)
					CloseParagraph ();

				// A new item closes the previous one only within the same list, so an item of a
				// nested list leaves the outer item open.
				if (tag.Id == HtmlTagId.LI && item != null && item.List == list && IsInTemplateScope (item))
					CloseAt (item.Index);

				if (IsHeading (tag.Id) && heading != null && IsInTemplateScope (heading))
					CloseAt (heading.Index);

				if (tag.Id == HtmlTagId.A)
					CloseInScope ("a", "template");

				if (tag.Id == HtmlTagId.DD || tag.Id == HtmlTagId.DT) {
					CloseInScope ("dd", "dl");
					CloseInScope ("dt", "dl");
				}

				bool suppressed = contexts.SuppressContent || SuppressesContent (tag);

				// Void elements are never pushed; br, hr and img write here and other void
				// elements write nothing.
				if (HtmlTagIdExtensions.IsEmptyElement (tag.Id)) {
					if (!suppressed) {
						switch (tag.Id) {
						case HtmlTagId.Br: LineBreak (); break;
						case HtmlTagId.HR:
							Boundary (2);
							WriteText ("---".AsSpan ());
							Boundary (2);
							break;
						case HtmlTagId.Image:
							if (options.OutputImageAltText && tag.Attributes.TryGetValue (HtmlAttributeId.Alt, out var alt))
								WriteText (alt.Value.AsSpan ());
							break;
						}
					}

					return;
				}

				if (elements.Count >= options.MaxElementDepth)
					throw new FormatException ("The HTML element depth limit has been exceeded.");

				var element = new Element (tag, elements.Count) {
					Indent = indent,
					QuoteDepth = quoteDepth,
					PreDepth = preDepth,
					List = list,
					Item = item,
					Link = link,
					Heading = heading,
					SuppressInnerContent = suppressed,
					Visible = !suppressed
				};

				contexts.Push (element);
				elements.Add (element);

				// Hidden lists, items and headings are still recorded so later items and headings
				// close against the right element.
				if (suppressed) {
					if (IsList (tag.Id))
						list = element;
					if (tag.Id == HtmlTagId.LI)
						item = element;
					if (IsHeading (tag.Id))
						heading = element;
				} else {
					int spacing = Spacing (tag.Id);
					if (spacing > 0)
						Boundary (spacing);

					switch (tag.Id) {
					case HtmlTagId.BlockQuote: quoteDepth++; break;
					case HtmlTagId.Pre:
					case HtmlTagId.Listing:
					case HtmlTagId.XmlListing:
					case HtmlTagId.Xmp:
					case HtmlTagId.PlainText:
					case HtmlTagId.TextArea:
						preDepth++;
						skipPreNewLine = tag.Id != HtmlTagId.Xmp && tag.Id != HtmlTagId.PlainText;
						previousCR = false;
						break;
					case HtmlTagId.OL:
					case HtmlTagId.UL:
					case HtmlTagId.Menu:
					case HtmlTagId.Dir:
						FinishMarker ();
						// FinishMarker first, so a list opened before any item text prints the
						// outer marker on its own line.
						Boundary (list == null ? 2 : 1);
						element.NextNumber = GetNumber (tag, "start", 1);
						list = element;
						break;
					case HtmlTagId.LI:
						item = element;
						// Items indent from their list's starting indent, not the previous item's,
						// so indents do not accumulate.
						indent = (list?.Indent) ?? indent;
						if (list?.TagId == HtmlTagId.OL) {
							// A value attribute renumbers this item and the following ones:
							// start="3" gives "3. ", "4. ", and value="10" on the next gives "10.
							// ", then "11. ".
							list.NextNumber = GetNumber (tag, "value", list.NextNumber);
							marker = list.NextNumber.ToString (CultureInfo.InvariantCulture) + ". ";
							list.NextNumber++;
						} else {
							marker = "- ";
						}
						indent += marker.Length;
						break;
					case HtmlTagId.DD: indent += 2; break;
					case HtmlTagId.A when options.OutputLinkUrls && tag.Attributes.TryGetValue (HtmlAttributeId.Href, out var href):
						element.Url = href.Value?.Trim ();
						if (!string.IsNullOrEmpty (element.Url))
							link = element;
						break;
					case HtmlTagId.TD:
					case HtmlTagId.TH:
						pendingSpace = true;
						break;
					}

					if (IsHeading (tag.Id)) {
						heading = element;
						// H1 to H6 are consecutive ids, so H3 gives "### "; the trailing space
						// becomes a pending space.
						WriteText ((new string ('#', (int) tag.Id - (int) HtmlTagId.H1 + 1) + " ").AsSpan ());
					}
				}

				// Self-closing unknown elements such as <foo/> get no end tag, so they close at
				// once; template is excluded.
				if (tag.IsEmptyElement && tag.Id == HtmlTagId.Unknown && !tag.Name.Equals ("template", StringComparison.OrdinalIgnoreCase))
					CloseAt (element.Index);
			}

			public void Convert (TextReader reader)
			{
				var tokenizer = new HtmlTokenizer (reader) {
					DecodeCharacterReferences = true,
					ScriptingEnabled = false,
					IgnoreTruncatedTags = true,
					ReuseDataTokens = true,
					MaxElementDepth = options.MaxElementDepth
				};
				var tree = tokenizer.TreeConstruction;
				tree.TrackClosedElements = true;

				// Elements the tree construction closed implicitly are closed here, once per
				// recorded closing, before the token that caused it is handled.
				while (tokenizer.ReadNextToken (out var token)) {
					if (tree.DepthExceeded)
						throw new FormatException ("The HTML element depth limit has been exceeded.");

					foreach (var closed in tree.ClosedElements) {
						for (int i = 0; i < closed.Count; i++)
							Close (closed.Name);
					}

					tree.ClearClosedElements ();

					if (token.Kind != HtmlTokenKind.Data && token.Kind != HtmlTokenKind.CData)
						previousCR = skipPreNewLine = false;

					if (token is HtmlTagToken tag) {
						var disposition = tree.LastTag.Disposition;

						// Tags the tree builder ignored or moved as formatting elements write
						// nothing.
						if (disposition == HtmlTreeConstruction.TagDisposition.Ignored || disposition == HtmlTreeConstruction.TagDisposition.FormattingMoved)
							continue;

						if (tag.IsEndTag) {
							// Any heading end tag closes the open heading whatever its level, and
							// </br> acts as a line break.
							if (IsHeading (tag.Id) && heading != null)
								CloseAt (heading.Index);
							else if (tag.Id == HtmlTagId.Br && !contexts.SuppressContent)
								LineBreak ();
							else
								Close (tag.Name);
						} else if (tree.LastTag.Disposition != HtmlTreeConstruction.TagDisposition.AttributesMerged) {
							StartTag (tag);
						}

						continue;
					}

					// Text inside suppressed elements or a frameset is skipped, as are tokens
					// other than data and CDATA.
					if (contexts.SuppressContent || tree.IsInFrameset || token.Kind != HtmlTokenKind.Data && token.Kind != HtmlTokenKind.CData)
						continue;

					var data = ((HtmlDataToken) token).DataSpan;
					if (preDepth > 0)
						WritePreformatted (data);
					else
						WriteText (data);
				}

				// Closes everything still open so pending link URLs and markers are written;
				// breaks pending after the last character are never flushed, so the output has no
				// trailing newlines.
				CloseAt (0);
			}
		}

		int maxElementDepth = 4096;
		int maxInputLength = 16 * 1024 * 1024;
		int maxOutputLength = 64 * 1024 * 1024;

		/// <summary>
		/// Initialize a new instance of the <see cref="HtmlToText"/> class.
		/// </summary>
		/// <remarks>
		/// Creates a new <see cref="HtmlToText"/>.
		/// </remarks>
		public HtmlToText ()
		{
		}

		/// <summary>
		/// Get the input format.
		/// </summary>
		/// <remarks>
		/// The input format.
		/// </remarks>
		public override TextFormat InputFormat {
			get { return TextFormat.Html; }
		}

		/// <summary>
		/// Get the output format.
		/// </summary>
		/// <remarks>
		/// The output format.
		/// </remarks>
		public override TextFormat OutputFormat {
			get { return TextFormat.Plain; }
		}

		/// <summary>
		/// Get or set whether to output the URL from any <c>&lt;a&gt;</c> tags.
		/// </summary>
		/// <remarks>
		/// Gets or sets whether to output the URL from any <c>&lt;a&gt;</c> tags.
		/// </remarks>
		/// <example>
		/// <code language="c#" source="Examples/HtmlExamples.cs" region="ConvertHtmlToPlainText"/>
		/// </code>
		/// </example>
		public bool OutputLinkUrls { get; set; } = true;

		/// <summary>
		/// Get or set whether to output the alternate text of any <c>&lt;img&gt;</c> tags.
		/// </summary>
		/// <remarks>
		/// Gets or set whether to output the alternate text of any <c>&lt;img&gt;</c> tags.
		/// </remarks>
		public bool OutputImageAltText { get; set; } = true;

		/// <summary>
		/// Get or set the maximum element depth.
		/// </summary>
		/// <remarks>
		/// Gets or sets the maximum element depth.
		/// </remarks>
		/// <value>The maximum element depth.</value>
		/// <exception cref="ArgumentOutOfRangeException">
		/// <paramref name="value"/> is less than 1.
		/// </exception>
		public int MaxElementDepth {
			get { return maxElementDepth; }
			set {
				if (value < 1)
					throw new ArgumentOutOfRangeException (nameof (value));

				maxElementDepth = value;
			}
		}

		/// <summary>
		/// Get or set the maximum input length.
		/// </summary>
		/// <remarks>
		/// Gets or sets the maximum input length.
		/// </remarks>
		/// <value>The maximum input length.</value>
		/// <exception cref="ArgumentOutOfRangeException">
		/// <paramref name="value"/> is less than 1.
		/// </exception>
		public int MaxInputLength {
			get { return maxInputLength; }
			set {
				if (value < 1)
					throw new ArgumentOutOfRangeException (nameof (value));

				maxInputLength = value;
			}
		}

		/// <summary>
		/// Get or set the maximum output length.
		/// </summary>
		/// <remarks>
		/// Gets or sets the maximum output length.
		/// </remarks>
		/// <value>The maximum output length.</value>
		/// <exception cref="ArgumentOutOfRangeException">
		/// <paramref name="value"/> is less than 1.
		/// </exception>
		public int MaxOutputLength {
			get { return maxOutputLength; }
			set {
				if (value < 1)
					throw new ArgumentOutOfRangeException (nameof (value));

				maxOutputLength = value;
			}
		}

		/// <summary>
		/// Convert HTML to text.
		/// </summary>
		/// <remarks>
		/// Converts the content of <paramref name="reader"/> from HTML to text.
		/// </remarks>
		/// <param name="reader">The input reader.</param>
		/// <param name="writer">The output writer.</param>
		/// <exception cref="System.ArgumentNullException">
		/// <paramref name="reader"/> is <c>null</c>.
		/// <para>-or-</para>
		/// <para><paramref name="writer"/> is <c>null</c>.</para>
		/// </exception>
		public override void Convert (TextReader reader, TextWriter writer)
		{
			if (reader is null)
				throw new ArgumentNullException (nameof (reader));

			if (writer is null)
				throw new ArgumentNullException (nameof (writer));

			if (!string.IsNullOrEmpty (Header))
				writer.Write (Header);

			// Only the converter's own writes count toward MaxOutputLength; Header and Footer are
			// written directly and are not charged.
			using (var source = new LimitedReader (reader, maxInputLength)) {
				new Converter (this, writer).Convert (source);
			}

			if (!string.IsNullOrEmpty (Footer))
				writer.Write (Footer);
		}
	}
}
