using System;
using System.IO;
using System.Net;
using System.Text;

namespace MimeKit.Text {
	/// <summary>
	/// An HTML tokenizer, after the tokenization section of the HTML standard.
	/// </summary>
	/// <remarks>
	/// Reads HTML into tokens, running the <see cref="TreeConstruction"/> on each before it is
	/// returned, which also switches the tokenizer into the text states that elements such as
	/// title, style and script begin. Line breaks are passed on as written.
	/// </remarks>
	public class HtmlTokenizer
	{
		enum TextState
		{
			Data, RcData, RawText, ScriptData, PlainText,

			/// <summary>
			/// The rest of the input, as written, once the depth limit is exceeded.
			/// </summary>
			Raw
		}

		/// <summary>
		/// Text is given back in tokens of about this many characters at most.
		/// </summary>
		const int MaxDataLength = 4096;

		/// <summary>
		/// The characters of the numeric references 0x80 to 0x9F, which name those of Windows-1252.
		/// </summary>
		const string Windows1252 = "\u20AC\u0081\u201A\u0192\u201E\u2026\u2020\u2021\u02C6\u2030\u0160\u2039\u0152\u008D\u017D\u008F" +
			"\u0090\u2018\u2019\u201C\u201D\u2022\u2013\u2014\u02DC\u2122\u0161\u203A\u0153\u009D\u017E\u0178";

		readonly StringBuilder builder = new StringBuilder ();
		readonly TextReader reader;

		char[] input = new char[4096];
		int inputIndex, inputEnd;
		bool eof;

		/// <summary>
		/// The start of the markup being read. While mark is set, the buffer keeps everything from
		/// it, so that a truncated tag, or one past the depth limit, can be given back as text.
		/// </summary>
		int markupStart, mark = -1;

		char[] text = new char[256];
		int textLength;

		HtmlDataToken dataToken;
		HtmlToken queued;
		TextState state;

		/// <summary>
		/// The lowercased name of the element whose end tag ends RCDATA, RAWTEXT or script data.
		/// </summary>
		string endTagName;

		/// <summary>
		/// In script data: 0, escaped after "&lt;!--" (1), or double escaped after a nested
		/// "&lt;script" (2), with the dashes just read.
		/// </summary>
		int scriptMode, dashes;

		/// <summary>
		/// Initialize a new instance of the <see cref="HtmlTokenizer"/> class.
		/// </summary>
		/// <remarks>
		/// Creates a new <see cref="HtmlTokenizer"/>.
		/// </remarks>
		/// <param name="reader">The reader, read only through <see cref="TextReader.Read(char[], int, int)"/>.</param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="reader"/> is <c>null</c>.
		/// </exception>
		public HtmlTokenizer (TextReader reader)
		{
			if (reader is null)
				throw new ArgumentNullException (nameof (reader));

			this.reader = reader;
			TreeConstruction = new HtmlTreeConstruction (this);
		}

		/// <summary>
		/// Get or set whether character references in text and attribute values are decoded.
		/// </summary>
		/// <remarks>
		/// Gets or sets whether character references are decoded; one that does not decode stays
		/// as written.
		/// </remarks>
		/// <value><c>true</c> if character references are decoded; otherwise, <c>false</c>.</value>
		public bool DecodeCharacterReferences { get; set; }

		/// <summary>
		/// Get or set whether scripting is taken to be enabled, which makes noscript content text.
		/// </summary>
		/// <remarks>
		/// Gets or sets whether scripting is enabled.
		/// </remarks>
		/// <value><c>true</c> if scripting is enabled; otherwise, <c>false</c>.</value>
		public bool ScriptingEnabled { get; set; }

		/// <summary>
		/// Get or set whether a tag that the input ends inside is dropped rather than given back as
		/// text.
		/// </summary>
		/// <remarks>
		/// Gets or sets whether truncated tags are ignored.
		/// </remarks>
		/// <value><c>true</c> if truncated tags are ignored; otherwise, <c>false</c>.</value>
		public bool IgnoreTruncatedTags { get; set; }

		/// <summary>
		/// Get or set whether one <see cref="HtmlDataToken"/> serves for each text token in turn.
		/// </summary>
		/// <remarks>
		/// Gets or sets whether text tokens are reused, each valid only until the next is read.
		/// </remarks>
		/// <value><c>true</c> if text tokens are reused; otherwise, <c>false</c>.</value>
		public bool ReuseDataTokens { get; set; }

		/// <summary>
		/// Get or set the maximum number of open elements.
		/// </summary>
		/// <remarks>
		/// Gets or sets the maximum element depth.
		/// </remarks>
		/// <value>The maximum element depth.</value>
		public int MaxElementDepth { get; set; } = 4096;

		/// <summary>
		/// Get or set whether formatting elements closed by misnested tags are opened again, as the
		/// standard's list of active formatting elements does.
		/// </summary>
		/// <remarks>
		/// Gets or sets whether formatting is recovered.
		/// </remarks>
		/// <value><c>true</c> if formatting is recovered; otherwise, <c>false</c>.</value>
		public bool EnableFormattingRecovery { get; set; }

		/// <summary>
		/// Get or set what happens once the element depth limit is exceeded.
		/// </summary>
		/// <remarks>
		/// Gets or sets what happens once a limit is exceeded.
		/// </remarks>
		/// <value>The behavior.</value>
		public HtmlLimitExceededBehavior LimitExceededBehavior { get; set; }

		/// <summary>
		/// Get the namespace of the current node.
		/// </summary>
		/// <remarks>
		/// Gets the namespace of the innermost open element.
		/// </remarks>
		/// <value>The namespace.</value>
		public HtmlNamespace HtmlNamespace {
			get { return TreeConstruction.Namespace; }
		}

		/// <summary>
		/// Get the tree construction.
		/// </summary>
		/// <remarks>
		/// Gets the tree construction that runs on each token.
		/// </remarks>
		/// <value>The tree construction.</value>
		public HtmlTreeConstruction TreeConstruction { get; }

		/// <summary>
		/// Makes count characters available from inputIndex unless the input ends first, and
		/// returns how many are.
		/// </summary>
		int Fill (int count)
		{
			while (inputEnd - inputIndex < count && !eof) {
				int keep = mark >= 0 ? mark : inputIndex;

				if (keep > 0) {
					Array.Copy (input, keep, input, 0, inputEnd - keep);
					markupStart -= keep;
					inputIndex -= keep;
					inputEnd -= keep;
					if (mark >= 0)
						mark -= keep;
				}

				if (inputEnd == input.Length)
					Array.Resize (ref input, input.Length * 2);

				int read = reader.Read (input, inputEnd, input.Length - inputEnd);

				if (read > 0)
					inputEnd += read;
				else
					eof = true;
			}

			return inputEnd - inputIndex;
		}

		/// <summary>
		/// The character at offset from inputIndex, or -1 past the end of the input.
		/// </summary>
		int Peek (int offset)
		{
			return inputEnd - inputIndex > offset || Fill (offset + 1) > offset ? input[inputIndex + offset] : -1;
		}

		internal static bool IsSpace (int c)
		{
			return c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '\f';
		}

		static bool IsAsciiLetter (int c)
		{
			return (c | 0x20) >= 'a' && (c | 0x20) <= 'z';
		}

		static bool IsAsciiAlphanumeric (int c)
		{
			return IsAsciiLetter (c) || c >= '0' && c <= '9';
		}

		/// <summary>
		/// Whether value is written at offset, ASCII letters compared without case if ignoreCase.
		/// </summary>
		bool Ahead (int offset, string value, bool ignoreCase)
		{
			for (int i = 0; i < value.Length; i++) {
				int c = Peek (offset + i);

				if (c != value[i] && (!ignoreCase || !IsAsciiLetter (c) || (c | 0x20) != (value[i] | 0x20)))
					return false;
			}

			return true;
		}

		/// <summary>
		/// Whether a tag name is written at offset, followed by white space, '/' or '&gt;'.
		/// </summary>
		bool NameAhead (int offset, string name)
		{
			int c = Peek (offset + name.Length);

			return Ahead (offset, name, true) && (IsSpace (c) || c == '/' || c == '>');
		}

		void Append (char c)
		{
			if (textLength == text.Length)
				Array.Resize (ref text, text.Length * 2);

			text[textLength++] = c;
		}

		void Append (string value)
		{
			foreach (char c in value)
				Append (c);
		}

		void AppendInput (int count)
		{
			for (int i = 0; i < count; i++)
				Append (input[inputIndex++]);
		}

		static string Decode (string name)
		{
			var reference = "&" + name + ";";
			var decoded = WebUtility.HtmlDecode (reference);

			return decoded != reference ? decoded : null;
		}

		/// <summary>
		/// Reads a character reference after its '&amp;', and returns what it decodes to, or null,
		/// reading nothing, when it does not decode. A name needs its ';' but for the legacy names
		/// of Latin-1 characters and amp, lt, gt and quot, which in an attribute value stay as
		/// written before '=' or an alphanumeric.
		/// </summary>
		string ReadCharacterReference (bool attribute)
		{
			if (Peek (0) == '#')
				return ReadNumericReference ();

			int length = 0;

			while (length < 32 && IsAsciiAlphanumeric (Peek (length)))
				length++;

			if (length == 0)
				return null;

			var name = new string (input, inputIndex, length);
			string decoded;

			if (Peek (length) == ';' && (decoded = Decode (name)) != null) {
				inputIndex += length + 1;
				return decoded;
			}

			for (int n = Math.Min (length, 6); n >= 2; n--) {
				decoded = Decode (name.Substring (0, n));

				if (decoded != null && (decoded.Length == 1 && decoded[0] >= '\u00A0' && decoded[0] <= '\u00FF' || decoded is "&" or "<" or ">" or "\"")) {
					if (attribute && (n < length || Peek (n) == '='))
						return null;

					inputIndex += n;
					return decoded;
				}
			}

			return null;
		}

		string ReadNumericReference ()
		{
			bool hex = (Peek (1) | 0x20) == 'x';
			int offset = hex ? 2 : 1, start = offset, value = 0;

			while (true) {
				int c = Peek (offset), digit = c >= '0' && c <= '9' ? c - '0' : hex && (c | 0x20) >= 'a' && (c | 0x20) <= 'f' ? (c | 0x20) - 'a' + 10 : -1;

				if (digit < 0)
					break;

				value = Math.Min (value * (hex ? 16 : 10) + digit, 0x110000);
				offset++;
			}

			if (offset == start)
				return null;

			inputIndex += Peek (offset) == ';' ? offset + 1 : offset;

			if (value == 0 || value > 0x10FFFF || value >= 0xD800 && value <= 0xDFFF)
				return "\uFFFD";

			if (value >= 0x80 && value <= 0x9F)
				return Windows1252[value - 0x80].ToString ();

			return char.ConvertFromUtf32 (value);
		}

		HtmlDataToken DataToken ()
		{
			if (!ReuseDataTokens)
				return new HtmlDataToken (HtmlTokenKind.Data, new string (text, 0, textLength));

			dataToken ??= new HtmlDataToken (HtmlTokenKind.Data, string.Empty);
			dataToken.Reset (text, textLength);

			return dataToken;
		}

		/// <summary>
		/// Reads text up to the next token of markup, in the current text state. Returns the text,
		/// with the markup queued after it, or the markup, or null at the end of the input.
		/// </summary>
		HtmlToken Scan ()
		{
			textLength = 0;

			while (inputIndex < inputEnd || Fill (1) > 0) {
				char c = input[inputIndex];

				if (c == '<' && state != TextState.PlainText && state != TextState.Raw) {
					var markup = ReadMarkup ();

					if (markup == null)
						continue;

					if (textLength == 0)
						return markup;

					queued = markup;
					return DataToken ();
				}

				inputIndex++;

				string decoded;

				if (c == '&' && DecodeCharacterReferences && (state == TextState.Data || state == TextState.RcData) && (decoded = ReadCharacterReference (false)) != null) {
					Append (decoded);
				} else {
					// A NUL is passed on in data, and replaced in the other text states.
					if (c == '\0' && state != TextState.Data && state != TextState.Raw)
						c = '\uFFFD';

					if (state == TextState.ScriptData) {
						if (c == '-') {
							dashes++;
						} else {
							if (c == '>' && dashes >= 2)
								scriptMode = 0;
							dashes = 0;
						}
					}

					Append (c);
				}

				// Long text is split, but never inside a surrogate pair or a CRLF.
				if (textLength >= MaxDataLength && !char.IsHighSurrogate (text[textLength - 1]) && text[textLength - 1] != '\r')
					return DataToken ();
			}

			return textLength > 0 ? DataToken () : null;
		}

		/// <summary>
		/// Reads the markup at a '&lt;', or appends what is only text and returns null.
		/// </summary>
		HtmlToken ReadMarkup ()
		{
			markupStart = inputIndex;

			if (state != TextState.Data) {
				// Only the element's own end tag ends RCDATA, RAWTEXT or script data, but not
				// while script data is double escaped.
				if (scriptMode != 2 && Peek (1) == '/' && NameAhead (2, endTagName)) {
					state = TextState.Data;
					return ReadTag (true);
				}

				int length = 1;

				if (state == TextState.ScriptData) {
					if (scriptMode == 0 && Ahead (1, "!--", false)) {
						scriptMode = 1;
						length = 4;
					} else if (scriptMode == 1 && NameAhead (1, "script")) {
						scriptMode = 2;
						length = 8;
					} else if (scriptMode == 2 && Peek (1) == '/' && NameAhead (2, "script")) {
						scriptMode = 1;
						length = 9;
					}

					dashes = length == 4 ? 2 : 0;
				}

				AppendInput (length);
				return null;
			}

			int next = Peek (1);

			if (next == '!') {
				if (Ahead (2, "--", false)) {
					inputIndex += 4;
					return ReadComment ();
				}

				if (Ahead (2, "DOCTYPE", true)) {
					inputIndex += 9;
					return new HtmlDocTypeToken (ReadUntil ('>').Trim ());
				}

				// CDATA sections exist only in foreign content; elsewhere they are bogus comments.
				if (HtmlNamespace != HtmlNamespace.Html && Ahead (2, "[CDATA[", false)) {
					inputIndex += 9;
					return ReadCData ();
				}

				inputIndex += 2;
				return new HtmlCommentToken (ReadUntil ('>'));
			}

			if (next == '/') {
				next = Peek (2);

				if (IsAsciiLetter (next))
					return ReadTag (true);

				if (next == '>') {
					// "</>" is dropped.
					inputIndex += 3;
					return null;
				}

				if (next == -1) {
					AppendInput (2);
					return null;
				}

				inputIndex += 2;
				return new HtmlCommentToken (ReadUntil ('>'));
			}

			if (IsAsciiLetter (next))
				return ReadTag (false);

			if (next == '?') {
				inputIndex++;
				return new HtmlCommentToken (ReadUntil ('>'));
			}

			AppendInput (1);
			return null;
		}

		/// <summary>
		/// Reads a bogus comment or DOCTYPE, up to and past the next '&gt;' or to the end.
		/// </summary>
		string ReadUntil (char end)
		{
			int c;

			builder.Clear ();

			while ((c = Peek (0)) != -1) {
				inputIndex++;

				if (c == end)
					break;

				builder.Append (c == 0 ? '\uFFFD' : (char) c);
			}

			return builder.ToString ();
		}

		bool EndsWith (string value)
		{
			if (builder.Length < value.Length)
				return false;

			for (int i = 0; i < value.Length; i++) {
				if (builder[builder.Length - value.Length + i] != value[i])
					return false;
			}

			return true;
		}

		/// <summary>
		/// Reads a comment after its "&lt;!--". It ends at "--&gt;" or "--!&gt;", or at once with
		/// "&lt;!--&gt;" and "&lt;!---&gt;"; at the end of the input, an unfinished end is dropped.
		/// </summary>
		HtmlToken ReadComment ()
		{
			int c;

			builder.Clear ();

			while ((c = Peek (0)) != -1) {
				inputIndex++;

				if (c == '>') {
					if (builder.Length == 0 || builder.Length == 1 && builder[0] == '-') {
						builder.Clear ();
						return new HtmlCommentToken (string.Empty);
					}

					int end = EndsWith ("--") ? 2 : EndsWith ("--!") ? 3 : 0;

					if (end > 0) {
						builder.Length -= end;
						return new HtmlCommentToken (builder.ToString ());
					}
				}

				builder.Append (c == 0 ? '\uFFFD' : (char) c);
			}

			builder.Length -= EndsWith ("--!") ? 3 : EndsWith ("--") ? 2 : EndsWith ("-") ? 1 : 0;

			return new HtmlCommentToken (builder.ToString ());
		}

		HtmlToken ReadCData ()
		{
			int c;

			builder.Clear ();

			while ((c = Peek (0)) != -1) {
				inputIndex++;

				if (c == '>' && EndsWith ("]]")) {
					builder.Length -= 2;
					break;
				}

				builder.Append ((char) c);
			}

			return new HtmlDataToken (HtmlTokenKind.CData, builder.ToString ());
		}

		int SkipSpace ()
		{
			int c;

			while (IsSpace (c = Peek (0)))
				inputIndex++;

			return c;
		}

		/// <summary>
		/// Reads an attribute value after its opening quote, or an unquoted one; null if the input
		/// ends first.
		/// </summary>
		string ReadValue (int quote)
		{
			builder.Clear ();

			while (true) {
				int c = Peek (0);

				if (c == -1)
					return null;

				if (quote == -1 ? IsSpace (c) || c == '>' : c == quote)
					break;

				inputIndex++;

				if (c == '&' && DecodeCharacterReferences)
					builder.Append (ReadCharacterReference (true) ?? "&");
				else
					builder.Append (c == 0 ? '\uFFFD' : (char) c);
			}

			if (quote != -1)
				inputIndex++;

			return builder.ToString ();
		}

		/// <summary>
		/// Reads a start or end tag at its '&lt;', after the standard's tag name, attribute and
		/// self-closing start tag states. A duplicate attribute is dropped.
		/// </summary>
		HtmlToken ReadTag (bool isEndTag)
		{
			var attributes = new HtmlAttributeCollection ();
			bool selfClosing = false;
			int c;

			mark = markupStart;
			inputIndex += isEndTag ? 2 : 1;
			builder.Clear ();

			while ((c = Peek (0)) != -1 && !IsSpace (c) && c != '/' && c != '>') {
				builder.Append (c == 0 ? '\uFFFD' : (char) c);
				inputIndex++;
			}

			var name = builder.ToString ();

			while (true) {
				c = SkipSpace ();

				if (c == -1)
					return Truncated ();

				if (c == '>') {
					inputIndex++;
					break;
				}

				if (c == '/') {
					inputIndex++;
					if (Peek (0) == '>') {
						inputIndex++;
						selfClosing = true;
						break;
					}
					continue;
				}

				// The first character of a name may be '=', which is then part of it.
				builder.Clear ();
				do {
					builder.Append (c == 0 ? '\uFFFD' : (char) c);
					inputIndex++;
					c = Peek (0);
				} while (c != -1 && !IsSpace (c) && c != '/' && c != '>' && c != '=');

				var attributeName = builder.ToString ();
				var value = string.Empty;

				if (SkipSpace () == '=') {
					inputIndex++;
					c = SkipSpace ();

					if (c == '"' || c == '\'') {
						inputIndex++;
						value = ReadValue (c);
					} else if (c != '>') {
						value = ReadValue (-1);
					}

					if (value == null)
						return Truncated ();
				}

				attributes.Add (new HtmlAttribute (attributeName, value));
			}

			mark = -1;

			return new HtmlTagToken (name, isEndTag, attributes) { IsEmptyElement = selfClosing };
		}

		/// <summary>
		/// The input ended inside a tag, which is dropped or given back as text.
		/// </summary>
		HtmlToken Truncated ()
		{
			if (!IgnoreTruncatedTags) {
				inputIndex = markupStart;
				AppendInput (inputEnd - markupStart);
			}

			inputIndex = inputEnd;
			mark = -1;

			return null;
		}

		void StartTextState (HtmlTagToken tag)
		{
			switch (tag.Id) {
			case HtmlTagId.Title: case HtmlTagId.TextArea:
				state = TextState.RcData;
				break;
			case HtmlTagId.Style: case HtmlTagId.Xmp: case HtmlTagId.IFrame: case HtmlTagId.NoEmbed: case HtmlTagId.NoFrames:
				state = TextState.RawText;
				break;
			case HtmlTagId.NoScript when ScriptingEnabled:
				state = TextState.RawText;
				break;
			case HtmlTagId.Script:
				state = TextState.ScriptData;
				scriptMode = dashes = 0;
				break;
			case HtmlTagId.PlainText:
				state = TextState.PlainText;
				break;
			default:
				return;
			}

			endTagName = HtmlTagIdExtensions.ToAsciiLower (tag.Name);
		}

		/// <summary>
		/// Once the depth limit is exceeded, throws or takes the rest of the input as text.
		/// </summary>
		void DepthExceeded ()
		{
			if (LimitExceededBehavior == HtmlLimitExceededBehavior.Throw)
				throw new FormatException ("The HTML element depth limit has been exceeded.");

			state = TextState.Raw;
		}

		/// <summary>
		/// Read the next token.
		/// </summary>
		/// <remarks>
		/// Reads the next token, once the <see cref="TreeConstruction"/> has run on it.
		/// </remarks>
		/// <returns><c>true</c> if a token was read; <c>false</c> at the end of the input.</returns>
		/// <param name="token">The token.</param>
		/// <exception cref="FormatException">
		/// The element depth limit was exceeded with <see cref="HtmlLimitExceededBehavior.Throw"/>.
		/// </exception>
		public bool ReadNextToken (out HtmlToken token)
		{
			var tree = TreeConstruction;

			while (true) {
				var scanned = state;

				token = queued;
				queued = null;
				token ??= Scan ();

				if (token == null)
					return false;

				if (tree.DepthExceeded)
					return true;

				if (token is HtmlTagToken tag) {
					tree.ProcessTag (tag);

					if (tree.DepthExceeded) {
						// The tag and all after it are read again as text.
						DepthExceeded ();
						inputIndex = markupStart;
						continue;
					}

					if (!tag.IsEndTag && tree.CurrentTag == tag && tree.Namespace == HtmlNamespace.Html)
						StartTextState (tag);
				} else if (token.Kind == HtmlTokenKind.Data) {
					tree.ProcessText (((HtmlDataToken) token).DataSpan, scanned == TextState.Data);

					if (tree.DepthExceeded) {
						DepthExceeded ();

						if (queued is HtmlTagToken) {
							queued = null;
							inputIndex = markupStart;
						}
					}
				}

				return true;
			}
		}
	}
}
