using System;
using System.IO;
using System.Collections.Generic;

namespace MimeKit.Text
{
	/// <summary>
	/// Mirrors the tokenizer's tree construction with its own list of open elements, and builds a
	/// MarkdownNode tree from the visible content only. Block elements become nodes under the
	/// current block. Inline formatting becomes span nodes that are recreated whenever the block or
	/// the formatting chain changes.
	/// </summary>
	sealed class MarkdownTree
	{
		static readonly string[] ParagraphScopes = { "template", "table", "td", "th", "caption", "button", "object" };
		static readonly string[] ListScopes = { "template", "ul", "ol", "dir", "menu" };
		static readonly string[] DefinitionScopes = { "template", "dl" };
		static readonly string[] RowScopes = { "template", "table" };
		static readonly string[] CellScopes = { "template", "table", "tr" };
		static readonly string[] TemplateScope = { "template" };
		static readonly string[] Headings = { "h1", "h2", "h3", "h4", "h5", "h6" };

		/// <summary>
		/// One open element. Serial grows with every element opened, so a larger serial always
		/// means opened later. SameName holds the previous open element of the same name, which is
		/// put back in the lookup when this one ends.
		/// </summary>
		sealed class Frame {
			public readonly string Name;
			public readonly HtmlTagToken Tag;
			public readonly int Serial;

			public LinkedListNode<Frame> SameName = null, Style = null;
			public MarkdownNode Block = null, Span = null;

			/// <summary>
			/// The span node is reused only while this equals the tree's generation. Any other
			/// value means it has to be rebuilt.
			/// </summary>
			public long Generation = 0;
			public bool Hidden = false;

			public Frame (string name, HtmlTagToken tag, int serial)
			{
				Name = name;
				Tag = tag;
				Serial = serial;
			}
		}

		readonly int maxDepth;

		/// <summary>
		/// Maps each name to its innermost open element only. Older open elements of that name are
		/// reached through SameName.
		/// </summary>
		readonly Dictionary<string, LinkedListNode<Frame>> names = new Dictionary<string, LinkedListNode<Frame>> (StringComparer.Ordinal);
		readonly LinkedList<Frame> open = new LinkedList<Frame> ();
		readonly LinkedList<Frame> styles = new LinkedList<Frame> ();
		readonly Stack<Frame> reopen = new Stack<Frame> ();
		readonly MarkdownNode root = new MarkdownNode (null, "body", null, null);

		MarkdownNode block;
		MarkdownNode freshPre;

		/// <summary>
		/// For an input limit of 1,000,000 the constructor allows 8,000,000 / 96 = 83,333 nodes.
		/// Any limit below 8,192 gets the floor of 65,536 / 96 = 682 nodes.
		/// </summary>
		long generation = 1, nodesRemaining;
		int hidden, serial;

		public MarkdownTree (int maxDepth, int inputLimit)
		{
			this.maxDepth = maxDepth;
			block = root;

			// Every node we create is charged to the same working storage limit as the input itself.
			//
			// Each node costs about one hundred bytes before its name or text, regardless of how little
			// text the source contains. Eight bytes of work allowance per input byte, with a small fixed
			// allowance, is therefore a conservative ceiling.
			nodesRemaining = Math.Max (65536L, (long) inputLimit * 8) / 96L;
		}

		MarkdownNode Append (MarkdownNode parent, string name, HtmlTagToken tag = null, string text = null)
		{
			// Post-decrement tests the old value, so exactly the initial count of nodes can be
			// created, and the next one throws.
			if (nodesRemaining-- == 0)
				throw new FormatException ("The Markdown working storage limit has been exceeded.");

			return new MarkdownNode (parent, name, tag?.Attributes, text);
		}

		MarkdownNode InlineParent (LinkedListNode<Frame> style)
		{
			// Walk back over formatting whose span belongs to an older generation. These frames
			// are rebuilt in opening order, below the newest span that is still valid, or below
			// the current block when none is.
			while (style != null && style.Value.Generation != generation) {
				reopen.Push (style.Value);
				style = style.Previous;
			}

			var parent = style?.Value.Span ?? block;

			// Rebuild only the suffix of flow that changed. Formatting that is still valid remains
			// attached to its original node, which lets deep nesting stay linear while closing a tag.
			while (reopen.Count > 0) {
				var entry = reopen.Pop ();

				// Each rebuilt span becomes the parent of the next, so nesting follows the order
				// in which the formatting was opened.
				parent = entry.Span = Append (parent, entry.Name, entry.Tag);
				entry.Generation = generation;
			}

			return parent;
		}

		void Remove (LinkedListNode<Frame> entry)
		{
			var frame = entry.Value;

			// Restore a duplicate now that this instance has ended.
			if (frame.SameName != null)
				names[frame.Name] = frame.SameName;
			else
				names.Remove (frame.Name);

			var style = frame.Style;

			if (style != null) {
				// An empty anchor or abbreviation has no formatting output, but its attributes
				// still belong in the output.
				if (frame.Span == null && (frame.Name == "a" || frame.Name == "abbr"))
					InlineParent (style);

				// Earlier styles retain directly attached span nodes. Later styles formed a strict
				// suffix of this chain, so none was directly attached; their valid span nodes remain
				// reachable below this frame.
				if (style.Next != null)
					generation++;

				styles.Remove (style);
			}

			// Closing a block returns output to its parent. The new generation makes open
			// formatting rebuild its spans there, not inside the closed block.
			if (frame.Block != null) {
				block = frame.Block.Parent;
				generation++;
			}

			if (frame.Hidden)
				hidden--;

			open.Remove (entry);
		}

		void Close (LinkedListNode<Frame> entry)
		{
			// Close any element that opened after this one before this one, so that nothing
			// is closed above an open element (for example, a paragraph above an open table cell).
			while (!ReferenceEquals (open.Last, entry))
				Remove (open.Last);

			Remove (entry);
		}

		void CloseInScope (string name, string[] scopes)
		{
			// Close only the innermost matching element, and only if none of the listed scope
			// elements was opened after it.
			if (!names.TryGetValue (name, out var entry))
				return;

			// Checking only the innermost element of each scope name is enough, because it has the
			// largest serial of that name.
			foreach (var scope in scopes) {
				if (names.TryGetValue (scope, out var boundary) && boundary.Value.Serial > entry.Value.Serial)
					return;
			}

			Close (entry);
		}

		/// <summary>
		/// Returns true only when a visible paragraph with its own block is open, something was
		/// opened after it, and everything opened after it is one of the listed formatting
		/// elements. Only the paragraph is removed. The formatting stays open and, through the
		/// generation change in Remove, is rebuilt under the paragraph's parent.
		/// </summary>
		bool ReconstructParagraph ()
		{
			// During paragraph reconstruction, recreate inline formatting as suffix fragments above the
			// ancestor-paragraph marker. Nested inline frames retain their original node identity.

			if (hidden == 0 && names.TryGetValue ("p", out var paragraph) && paragraph.Value.Block != null && open.Last != paragraph) {
				for (var entry = open.Last; entry != paragraph; entry = entry.Previous) {
					// Any frame above the paragraph that is not formatting leaves the paragraph to
					// the ordinary closing path.
					if (entry.Value.Style == null)
						return false;

					switch (entry.Value.Name) {
					case "strong": case "strike": case "em": case "tt": case "code":
					case "a": case "b": case "i": case "s": case "u":
						continue;
					}

					return false;
				}

				Remove (paragraph);

				return true;
			}

			return false;
		}

		void StartTag (HtmlTagToken tag, string name, bool foreign)
		{
			// Finish a paragraph wherever the parser would have ended it: at a block element's tag,
			// so that the block can start a new one.
			bool isBlock = !foreign && MarkdownBlocks.IsBlock (name);

			if (isBlock)
				CloseInScope ("p", ParagraphScopes);

			// A new list item or table cell starts a new one of the same kind, so finish the previous
			// item or cell before this one becomes its child.
			if (!foreign) {
				switch (name) {
				case "li": CloseInScope ("li", ListScopes); break;
				case "dd": case "dt":
					CloseInScope ("dd", DefinitionScopes);
					CloseInScope ("dt", DefinitionScopes);
					break;
				case "tr": CloseInScope ("tr", RowScopes); break;
				case "td": case "th":
					CloseInScope ("td", CellScopes);
					CloseInScope ("th", CellScopes);
					break;
				case "h1": case "h2": case "h3": case "h4": case "h5": case "h6":
					foreach (var heading in Headings)
						CloseInScope (heading, TemplateScope);
					break;
				case "a": CloseInScope ("a", TemplateScope); break;
				}
			}

			// Everything inside a `template`, and everything that a document's author asked the
			// reader not to show, is tracked so that the structure stays balanced, but produces
			// no output. Elements whose content is not meant to be shown, such as `script` and
			// `style`, are hidden for the same reason.
			bool hide = tag.Attributes.Contains ("hidden") || name == "script" || name == "style" || name == "title" || name == "iframe" || name == "noframes" || name == "template";
			MarkdownNode node = null;

			// Nothing is appended inside a hidden region. br and img become inline nodes and
			// return without a frame.
			if (hidden == 0 && !hide) {
				if (isBlock) {
					node = Append (block, name, tag);
				} else if (!foreign && (name == "br" || name == "img")) {
					Append (InlineParent (styles.Last), name, tag);
					return;
				}
			}

			// Foreign elements close themselves only through "/>". HTML elements close themselves
			// by being void, and unknown ones also by "/>", except template, which must stay open
			// to hide its content.
			var isVoid = foreign ? tag.IsEmptyElement : HtmlTreeConstruction.IsVoidElement (tag.Id, name);
			bool selfClosing = (isVoid || (tag.IsEmptyElement && tag.Id == HtmlTagId.Unknown && name != "template"));

			if (selfClosing)
				return;

			// Checked after self-closing elements have returned, so only elements that stay open
			// count toward the depth.
			if (open.Count >= maxDepth)
				throw new FormatException ("The HTML element depth limit has been exceeded.");

			var entry = new Frame (name, tag, ++serial) { Hidden = hide, Block = node };

			// Save the previous same-name entry before the lookup is overwritten, so that Remove
			// can restore it.
			names.TryGetValue (name, out entry.SameName);
			names[name] = open.AddLast (entry);

			if (hide)
				hidden++;

			if (node != null) {
				// Remember the block, so that a line feed directly after its start tag can be
				// dropped once the next token is known.
				if (name == "pre" || name == "listing" || name == "textarea")
					freshPre = node;

				block = node;
				generation++;
			} else if (!foreign && hidden == 0 && name is "a" or "abbr" or "b" or "code" or "del" or "em" or "i" or "kbd" or "q" or "s" or "samp" or "strike" or "strong" or "tt" or "u") {
				entry.Style = styles.AddLast (entry);
			}
		}

		/// <summary>
		/// Lowercases ASCII letters only, independent of culture, and returns the same instance
		/// when there is no capital. "DIV" becomes "div", and non-ASCII letters stay unchanged. The
		/// copy starts at the first capital because the characters before it are already lowercase.
		/// </summary>
		static string NormalizeName (string name)
		{
			for (int i = 0; i < name.Length; i++) {
				if (name[i] >= 'A' && name[i] <= 'Z') {
					var chars = name.ToCharArray ();

					for (; i < chars.Length; i++) {
						var ch = chars[i];

						if (ch >= 'A' && ch <= 'Z')
							chars[i] = (char) (chars[i] + 32);
					}

					return new string (chars);
				}
			}

			return name;
		}

		void ReadToken (HtmlTokenizer tokenizer, HtmlToken token)
		{
			var foreign = tokenizer.HtmlNamespace != HtmlNamespace.Html;
			var construction = tokenizer.TreeConstruction;
			var disposition = construction.LastTag.Disposition;
			var tag = token as HtmlTagToken;
			var name = tag != null ? NormalizeName (tag.Name) : null;
			LinkedListNode<Frame> closing = null;

			// Looked up before the implicit closes below run, because they may remove the element
			// that this end tag names.
			if (tag?.IsEndTag == true)
				names.TryGetValue (name, out closing);

			if (freshPre != null) {
				// Only the token right after the start tag decides. Any token clears freshPre, so
				// the flag is set once.
				freshPre.SkipInitialLF = token.Kind == HtmlTokenKind.Data;
				freshPre = null;
			}

			// A new block element's tag finishes the paragraph it interrupts before the new block
			// is appended, so that nothing of it lands inside that paragraph. When formatting is
			// open around the paragraph but was opened after it, that element is reconstructed
			// around the new block first, so that its text is not lost.
			bool paragraph = !foreign
				&& disposition == HtmlTreeConstruction.TagDisposition.Normal
				&& tag != null
				&& (name == "p" || (!tag.IsEndTag && name is "address" or "article" or "section" or "aside" or "blockquote" or "div" or "nav" or "footer" or "header" or "main" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6"));

			bool reconstructed = paragraph && ReconstructParagraph ();

			if (!reconstructed) {
				foreach (var closed in construction.ClosedElements) {
					var kind = NormalizeName (closed.Name);

					// Implicit closes normally close one element of that kind. End tags may close
					// several formatting elements, so close the open elements in the recorded range
					// newest first, stopping at anything that is no longer open or is not
					// formatting.
					for (int i = 0; i < closed.Count && names.TryGetValue (kind, out var entry) && (entry.Value.Style == null || closing == null || (closing.Value.Style == null && (closing.Value.Block == null || entry.Value.Serial >= closing.Value.Serial))); i++)
						Close (entry);
				}
			}

			// Cleared on every token, so the list only ever holds the closes caused by the current
			// one.
			construction.ClearClosedElements ();

			if (tag != null) {
				// Token events are delivered before tree construction changes the disposition.
				// Ignored and merged elements therefore have neither text output nor an open entry.
				if (disposition == HtmlTreeConstruction.TagDisposition.Ignored || disposition == HtmlTreeConstruction.TagDisposition.AttributesMerged)
					return;
				// An end tag for br is handled as a start tag, so it still yields a line break.
				if (!tag.IsEndTag || name == "br") {
					StartTag (tag, name, foreign);
					return;
				}

				if (!reconstructed) {
					// An end tag closes the most recently opened instance, not the first match in a
					// lookup table. Nested hidden regions therefore remain balanced.
					if (!names.TryGetValue (name, out var entry)) {
						// An end tag of any heading level closes the innermost open heading, so
						// <h2>…</h3> still closes the h2.
						if (name is "h1" or "h2" or "h3" or "h4" or "h5" or "h6") {
							foreach (var heading in Headings) {
								if (names.TryGetValue (heading, out var current) && (entry == null || current.Value.Serial > entry.Value.Serial))
									entry = current;
							}
						}
					}

					// A formatting element's end tag removes that one activation, not a block above it.
					if (entry?.Value.Style != null) {
						Remove (entry);
						return;
					}

					if (entry != null) {
						Close (entry);
						return;
					}
				}
			} else if (hidden == 0 && !construction.IsInFrameset) {
				var kind = token.Kind;

				// Character references have already been decoded, both in text and in attributes.
				if (kind == HtmlTokenKind.Data || kind == HtmlTokenKind.Character) {
					var data = ((HtmlDataToken) token).Data;

					if (data.IndexOf ('\0') >= 0)
						throw new FormatException ("The HTML text contains an embedded NUL.");

					Append (InlineParent (styles.Last), null, null, data);
				}
			}
		}

		public MarkdownNode Read (TextReader reader)
		{
			var tokenizer = new HtmlTokenizer (reader) {
				MaxElementDepth = maxDepth,
				EnableFormattingRecovery = true,
				LimitExceededBehavior = HtmlLimitExceededBehavior.Throw,
				DecodeCharacterReferences = true,
				IgnoreTruncatedTags = true,
				ScriptingEnabled = false
			};

			// ClosedElements is filled only with this set. Without it, implicit closes would leave
			// frames open here.
			tokenizer.TreeConstruction.TrackClosedElements = true;

			while (tokenizer.ReadNextToken (out var token))
				ReadToken (tokenizer, token);

			// Close what the document left open, innermost first, so every counter and lookup is
			// restored before returning.
			while (open.Last != null)
				Remove (open.Last);

			return root;
		}
	}
}
