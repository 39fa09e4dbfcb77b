using System;
using System.Collections.Generic;

namespace MimeKit.Text {
	/// <summary>
	/// A simplified form of the tree construction of the HTML standard, which an
	/// <see cref="HtmlTokenizer"/> runs on each token before returning it.
	/// </summary>
	/// <remarks>
	/// It keeps the stack of open elements, with the implied closes, the ignored and merged tags, the
	/// misnested formatting and the foreign content of the standard's rules, but builds no document.
	/// Unlike the standard, an unknown element written with "/&gt;" is closed at once.
	/// </remarks>
	public class HtmlTreeConstruction
	{
		/// <summary>
		/// What the tree construction did with a tag.
		/// </summary>
		public enum TagDisposition
		{
			/// <summary>
			/// The tag opened or closed its element.
			/// </summary>
			Normal,

			/// <summary>
			/// The tag was ignored.
			/// </summary>
			Ignored,

			/// <summary>
			/// The tag repeated an html or body element that was already there, which takes its
			/// attributes.
			/// </summary>
			AttributesMerged,

			/// <summary>
			/// The end tag of a formatting element that was not the current node closed it with all
			/// opened after it.
			/// </summary>
			FormattingMoved
		}

		/// <summary>
		/// Elements that a token closed: a name and how many of that name in a row.
		/// </summary>
		public readonly struct ClosedElement
		{
			internal ClosedElement (string name, int count)
			{
				Name = name;
				Count = count;
			}

			/// <summary>
			/// Get the lowercased tag name.
			/// </summary>
			public string Name { get; }

			/// <summary>
			/// Get how many elements of that name were closed in a row.
			/// </summary>
			public int Count { get; }
		}

		/// <summary>
		/// The last tag and what the tree construction did with it.
		/// </summary>
		public readonly struct TagRecord
		{
			internal TagRecord (HtmlTagToken tag, TagDisposition disposition)
			{
				Tag = tag;
				Disposition = disposition;
			}

			/// <summary>
			/// Get the tag.
			/// </summary>
			public HtmlTagToken Tag { get; }

			/// <summary>
			/// Get what the tree construction did with the tag.
			/// </summary>
			public TagDisposition Disposition { get; }
		}

		[Flags]
		enum Category
		{
			None = 0,
			Block = 1,           // its start tag closes an open p
			Formatting = 2,
			Scope = 4,           // bounds the search for an element in scope
			ButtonScope = 8,     // also bounds it when a block closes a p
			Marker = 16,         // puts a marker in the list of active formatting elements
			TablePart = 32,      // its start tag is ignored with no open table
			Head = 64,           // its start tag does not begin body content
			NoReconstruct = 128, // its start tag does not reopen formatting
			Breakout = 256       // its start tag ends foreign content
		}

		sealed class Element
		{
			public readonly HtmlTagToken Tag;
			public readonly string Name;
			public readonly HtmlNamespace Namespace;
			public readonly Category Kind;
			public bool Open = true;

			public Element (HtmlTagToken tag, string name, HtmlNamespace ns)
			{
				Kind = ns == HtmlNamespace.Html ? Categories[(int) tag.Id] : Category.None;
				Namespace = ns;
				Name = name;
				Tag = tag;
			}

			public HtmlTagId Id {
				get { return Namespace == HtmlNamespace.Html ? Tag.Id : HtmlTagId.Unknown; }
			}
		}

		static readonly Category[] Categories = CreateCategories ();

		static Category[] CreateCategories ()
		{
			var table = new Category[Enum.GetValues<HtmlTagId> ().Length];

			void Set (Category category, string names)
			{
				foreach (var name in names.Split (' '))
					table[(int) HtmlTagIdExtensions.ToHtmlTagId (name)] |= category;
			}

			Set (Category.Block, "address article aside blockquote center details dialog dir div dl fieldset figcaption figure footer form header hgroup main menu nav ol p section summary ul h1 h2 h3 h4 h5 h6 pre listing plaintext xmp table hr li dd dt");
			Set (Category.Formatting, "a b big code em font i nobr s small strike strong tt u");
			Set (Category.Scope, "applet caption html marquee object table td th template");
			Set (Category.ButtonScope, "button");
			Set (Category.Marker, "applet caption marquee object td th template");
			Set (Category.TablePart, "caption col colgroup tbody td tfoot th thead tr");
			Set (Category.Head, "html head body frameset frame base basefont bgsound link meta noframes noscript script style template title");
			Set (Category.NoReconstruct, "textarea iframe noembed param source track");
			Set (Category.Breakout, "b big blockquote body br center code dd div dl dt em embed h1 h2 h3 h4 h5 h6 head hr i img li listing menu meta nobr ol p pre ruby s small span strong strike sub sup table tt u ul var");

			return table;
		}

		readonly List<ClosedElement> closed = new List<ClosedElement> ();
		readonly List<Element> stack = new List<Element> ();

		/// <summary>
		/// The list of active formatting elements, kept only with formatting recovery. A null
		/// entry is a marker.
		/// </summary>
		readonly List<Element> formatting = new List<Element> ();
		readonly HtmlTokenizer tokenizer;
		bool htmlImplied, headOpened, bodyOpened, bodyContent;
		TagDisposition disposition;

		internal HtmlTreeConstruction (HtmlTokenizer tokenizer)
		{
			this.tokenizer = tokenizer;
		}

		/// <summary>
		/// Get or set whether <see cref="ClosedElements"/> is filled.
		/// </summary>
		/// <remarks>
		/// Gets or sets whether the elements that each token closes are listed.
		/// </remarks>
		/// <value><c>true</c> if closed elements are listed; otherwise, <c>false</c>.</value>
		public bool TrackClosedElements { get; set; }

		/// <summary>
		/// Get the elements closed since <see cref="ClearClosedElements"/>, innermost first.
		/// </summary>
		/// <remarks>
		/// An end tag of disposition <see cref="TagDisposition.Normal"/> closes the innermost open
		/// element of its name, which is not listed; all it closes above that element is.
		/// </remarks>
		/// <value>The closed elements.</value>
		public IReadOnlyList<ClosedElement> ClosedElements {
			get { return closed; }
		}

		/// <summary>
		/// Get whether an element would have made the stack deeper than the
		/// <see cref="HtmlTokenizer.MaxElementDepth"/>.
		/// </summary>
		/// <remarks>
		/// Gets whether the element depth limit has been exceeded.
		/// </remarks>
		/// <value><c>true</c> if the depth limit has been exceeded; otherwise, <c>false</c>.</value>
		public bool DepthExceeded { get; private set; }

		/// <summary>
		/// Get whether the document is a frameset document, whose text is not shown.
		/// </summary>
		/// <remarks>
		/// Gets whether a frameset came before any body content.
		/// </remarks>
		/// <value><c>true</c> if the document is a frameset document; otherwise, <c>false</c>.</value>
		public bool IsInFrameset { get; private set; }

		/// <summary>
		/// Get the last tag and what was done with it.
		/// </summary>
		/// <remarks>
		/// Gets the last tag and its disposition.
		/// </remarks>
		/// <value>The last tag.</value>
		public TagRecord LastTag { get; private set; }

		internal HtmlNamespace Namespace {
			get { return stack.Count > 0 ? stack[^1].Namespace : HtmlNamespace.Html; }
		}

		internal HtmlTagToken CurrentTag {
			get { return stack.Count > 0 ? stack[^1].Tag : null; }
		}

		/// <summary>
		/// Clear <see cref="ClosedElements"/>.
		/// </summary>
		/// <remarks>
		/// Clears the list of closed elements.
		/// </remarks>
		public void ClearClosedElements ()
		{
			closed.Clear ();
		}

		/// <summary>
		/// Determine whether an element is a void element, which is never pushed.
		/// </summary>
		/// <remarks>
		/// Determines whether an element is a void element.
		/// </remarks>
		/// <returns><c>true</c> if the element is a void element; otherwise, <c>false</c>.</returns>
		/// <param name="id">The tag identifier.</param>
		/// <param name="name">The tag name, looked up when <paramref name="id"/> is unknown.</param>
		public static bool IsVoidElement (HtmlTagId id, string name)
		{
			if (id == HtmlTagId.Unknown && name != null)
				id = HtmlTagIdExtensions.ToHtmlTagId (name);

			return id.IsEmptyElement ();
		}

		static bool IsHeading (HtmlTagId id)
		{
			return id >= HtmlTagId.H1 && id <= HtmlTagId.H6;
		}

		bool Recovery {
			get { return tokenizer.EnableFormattingRecovery; }
		}

		/// <summary>
		/// The index of the innermost open HTML element of one of the ids, or -1.
		/// </summary>
		int Last (HtmlTagId a, HtmlTagId b = HtmlTagId.Unknown, HtmlTagId c = HtmlTagId.Unknown, HtmlTagId d = HtmlTagId.Unknown, HtmlTagId e = HtmlTagId.Unknown)
		{
			int i = stack.Count - 1;

			for (; i >= 0; i--) {
				var id = stack[i].Id;

				if (id != HtmlTagId.Unknown && (id == a || id == b || id == c || id == d || id == e))
					break;
			}

			return i;
		}

		int Last (Category category)
		{
			int i = stack.Count - 1;

			while (i >= 0 && (stack[i].Kind & category) == 0)
				i--;

			return i;
		}

		/// <summary>
		/// The index of the innermost open element of that name (any heading for a heading) in
		/// scope, or -1. For the parts of a table, as in the standard's table scope, only html,
		/// table and template bound the search, so that &lt;/table&gt; also closes an open cell.
		/// </summary>
		int InScope (string name, bool heading, bool table)
		{
			for (int i = stack.Count - 1; i >= 0; i--) {
				var element = stack[i];

				if (heading ? IsHeading (element.Id) : element.Name == name)
					return i;

				if (table ? element.Id is HtmlTagId.Html or HtmlTagId.Table or HtmlTagId.Template : (element.Kind & Category.Scope) != 0)
					break;
			}

			return -1;
		}

		/// <summary>
		/// Pops the element at index with all above it, listing them, the element itself only if
		/// listTarget. A marker element clears the list of active formatting elements to its marker.
		/// </summary>
		void PopTo (int index, bool listTarget)
		{
			while (stack.Count > index) {
				var element = stack[^1];

				stack.RemoveAt (stack.Count - 1);
				element.Open = false;

				if ((element.Kind & Category.Marker) != 0 && Recovery) {
					int marker = formatting.LastIndexOf (null);

					formatting.RemoveRange (Math.Max (marker, 0), formatting.Count - Math.Max (marker, 0));
				}

				if (TrackClosedElements && (listTarget || stack.Count > index)) {
					if (closed.Count > 0 && closed[^1].Name == element.Name)
						closed[^1] = new ClosedElement (element.Name, closed[^1].Count + 1);
					else
						closed.Add (new ClosedElement (element.Name, 1));
				}
			}
		}

		/// <summary>
		/// Pops the element at index with all above it if it opened after the boundary.
		/// </summary>
		void CloseAfter (int index, int boundary)
		{
			if (index > boundary)
				PopTo (index, true);
		}

		// Puts the element on the stack, unless that would make more than MaxElementDepth open elements.
		bool Add (Element element)
		{
			if (stack.Count >= tokenizer.MaxElementDepth) {
				DepthExceeded = true;
				return false;
			}

			stack.Add (element);

			return true;
		}

		Element Push (HtmlTagToken tag, string name, HtmlNamespace ns)
		{
			var element = new Element (tag, name, ns);

			if (!Add (element))
				return null;

			if (Recovery && (element.Kind & Category.Marker) != 0)
				formatting.Add (null);
			else if (Recovery && (element.Kind & Category.Formatting) != 0)
				AddFormatting (element);

			return element;
		}

		static bool SameAttributes (HtmlAttributeCollection a, HtmlAttributeCollection b)
		{
			if (a.Count != b.Count)
				return false;

			for (int i = 0; i < a.Count; i++) {
				if (!b.TryGetValue (a[i].Name, out var other) || other.Value != a[i].Value)
					return false;
			}

			return true;
		}

		/// <summary>
		/// Adds a formatting element to the list; as the standard has it, no more than three of the
		/// same name and attributes after the last marker, the earliest giving way.
		/// </summary>
		void AddFormatting (Element element)
		{
			int count = 0, earliest = -1;

			for (int i = formatting.Count - 1; i >= 0 && formatting[i] != null; i--) {
				if (formatting[i].Name == element.Name && SameAttributes (formatting[i].Tag.Attributes, element.Tag.Attributes)) {
					earliest = i;
					count++;
				}
			}

			if (count >= 3)
				formatting.RemoveAt (earliest);

			formatting.Add (element);
		}

		/// <summary>
		/// Removes the last formatting element of that name after the last marker if it is
		/// waiting to be opened again.
		/// </summary>
		bool RemovePending (string name)
		{
			int i = formatting.Count - 1;

			while (i >= 0 && formatting[i] != null && formatting[i].Name != name)
				i--;

			if (i < 0 || formatting[i] == null || formatting[i].Open)
				return false;

			formatting.RemoveAt (i);

			return true;
		}

		/// <summary>
		/// The standard's "reconstruct the active formatting elements": the formatting elements
		/// after the last marker that are no longer open are pushed again, without a token.
		/// </summary>
		void Reconstruct ()
		{
			int i = formatting.Count - 1;

			if (i < 0 || formatting[i] == null || formatting[i].Open)
				return;

			while (i > 0 && formatting[i - 1] != null && !formatting[i - 1].Open)
				i--;

			for (; i < formatting.Count; i++) {
				var element = new Element (formatting[i].Tag, formatting[i].Name, HtmlNamespace.Html);

				if (!Add (element))
					return;

				formatting[i] = element;
			}
		}

		/// <summary>
		/// Body content closes an open head.
		/// </summary>
		void BeginBody ()
		{
			if (!bodyContent) {
				bodyContent = true;
				CloseAfter (Last (HtmlTagId.Head), -1);
			}
		}

		internal void ProcessText (ReadOnlySpan<char> text, bool data)
		{
			bool space = true;

			foreach (char c in text) {
				if (!HtmlTokenizer.IsSpace (c)) {
					space = false;
					break;
				}
			}

			htmlImplied |= !space;

			// Text in RCDATA, RAWTEXT or script data, and in foreign content, neither begins the
			// body nor reopens formatting.
			if (!data || Namespace != HtmlNamespace.Html)
				return;

			var current = stack.Count > 0 ? stack[^1].Id : HtmlTagId.Unknown;

			if (!space && !IsInFrameset && current != HtmlTagId.Template && current != HtmlTagId.NoScript)
				BeginBody ();

			if (Recovery)
				Reconstruct ();
		}

		internal void ProcessTag (HtmlTagToken tag)
		{
			disposition = TagDisposition.Normal;

			// The end tag of br acts as its start tag.
			if (tag.IsEndTag && tag.Id != HtmlTagId.Br)
				EndTag (tag);
			else
				StartTag (tag);

			htmlImplied = true;
			LastTag = new TagRecord (tag, disposition);
		}

		static bool IsBreakout (HtmlTagToken tag)
		{
			if (tag.Id == HtmlTagId.Font)
				return tag.Attributes.Contains ("color") || tag.Attributes.Contains ("face") || tag.Attributes.Contains ("size");

			return (Categories[(int) tag.Id] & Category.Breakout) != 0;
		}

		void StartTag (HtmlTagToken tag)
		{
			var name = HtmlTagIdExtensions.ToAsciiLower (tag.Name);
			var ns = name == "svg" ? HtmlNamespace.Svg : name == "math" ? HtmlNamespace.MathML : HtmlNamespace.Html;
			var id = tag.Id;

			if (Namespace != HtmlNamespace.Html) {
				// In foreign content an element takes the namespace of the current node, and "/>"
				// closes it at once; a breakout tag closes the open foreign elements instead.
				if (!IsBreakout (tag)) {
					if (!tag.IsEmptyElement)
						Push (tag, name, ns == HtmlNamespace.Html ? Namespace : ns);
					return;
				}

				int html = stack.Count;

				while (html > 0 && stack[html - 1].Namespace != HtmlNamespace.Html)
					html--;

				PopTo (html, true);
			}

			if (IsInFrameset && id != HtmlTagId.FrameSet && id != HtmlTagId.Frame && id != HtmlTagId.NoFrames) {
				disposition = TagDisposition.Ignored;
				return;
			}

			switch (id) {
			case HtmlTagId.Html:
				if (htmlImplied)
					disposition = TagDisposition.AttributesMerged;
				else
					Push (tag, name, ns);
				return;
			case HtmlTagId.Head:
				if (headOpened || bodyContent)
					disposition = TagDisposition.Ignored;
				else
					headOpened = Push (tag, name, ns) != null;
				return;
			case HtmlTagId.Body:
				if (bodyOpened || bodyContent) {
					disposition = TagDisposition.AttributesMerged;
				} else {
					BeginBody ();
					bodyOpened = Push (tag, name, ns) != null;
				}
				return;
			case HtmlTagId.FrameSet:
				if (bodyContent) {
					disposition = TagDisposition.Ignored;
				} else {
					CloseAfter (Last (HtmlTagId.Head), -1);
					IsInFrameset |= Push (tag, name, ns) != null;
				}
				return;
			}

			var kind = Categories[(int) id];

			if ((kind & Category.Head) == 0)
				BeginBody ();

			if (id == HtmlTagId.Form && Last (HtmlTagId.Form) >= 0 || (kind & Category.TablePart) != 0 && Last (HtmlTagId.Table) < 0) {
				disposition = TagDisposition.Ignored;
				return;
			}

			// A new a closes an open one as its end tag would; one waiting to be reopened is dropped.
			if (id == HtmlTagId.A) {
				int a = InScope ("a", false, false);

				if (a >= 0) {
					formatting.Remove (stack[a]);
					PopTo (a, true);
				} else if (Recovery) {
					RemovePending ("a");
				}
			}

			if (Recovery && (kind & (Category.Head | Category.TablePart | Category.NoReconstruct)) == 0 && ((kind & Category.Block) == 0 || id == HtmlTagId.Xmp)) {
				Reconstruct ();

				if (DepthExceeded)
					return;
			}

			switch (id) {
			case HtmlTagId.LI:
				CloseAfter (Last (HtmlTagId.LI), Last (HtmlTagId.OL, HtmlTagId.UL, HtmlTagId.Menu, HtmlTagId.Dir, HtmlTagId.Template));
				break;
			case HtmlTagId.DD: case HtmlTagId.DT:
				CloseAfter (Last (HtmlTagId.DD, HtmlTagId.DT), Last (HtmlTagId.DL, HtmlTagId.Template));
				break;
			case HtmlTagId.TR:
				CloseAfter (Last (HtmlTagId.TR), Last (HtmlTagId.Table, HtmlTagId.Template));
				break;
			case HtmlTagId.TD: case HtmlTagId.TH:
				CloseAfter (Last (HtmlTagId.TD, HtmlTagId.TH), Last (HtmlTagId.TR, HtmlTagId.Table, HtmlTagId.Template));
				break;
			case HtmlTagId.TBody: case HtmlTagId.THead: case HtmlTagId.TFoot:
				CloseAfter (Last (HtmlTagId.TBody, HtmlTagId.THead, HtmlTagId.TFoot), Last (HtmlTagId.Table, HtmlTagId.Template));
				break;
			}

			if ((kind & Category.Block) != 0)
				CloseAfter (Last (HtmlTagId.P), Last (Category.Scope | Category.ButtonScope));

			if (IsHeading (id) && stack.Count > 0 && IsHeading (stack[^1].Id))
				PopTo (stack.Count - 1, true);

			// Void elements are not pushed, nor, as the converters have it, svg, math and unknown
			// elements closed with "/>".
			if (!id.IsEmptyElement () && (id != HtmlTagId.Unknown || !tag.IsEmptyElement))
				Push (tag, name, ns);
		}

		void EndTag (HtmlTagToken tag)
		{
			var name = HtmlTagIdExtensions.ToAsciiLower (tag.Name);
			bool isFormatting = (Categories[(int) tag.Id] & Category.Formatting) != 0;

			// The end tag of a formatting element closed by a block, waiting to be reopened,
			// closes it for good.
			if (isFormatting && Recovery && RemovePending (name))
				return;

			int index = InScope (name, IsHeading (tag.Id), tag.Id == HtmlTagId.Table || (Categories[(int) tag.Id] & Category.TablePart) != 0);

			if (index < 0) {
				disposition = TagDisposition.Ignored;
				return;
			}

			var element = stack[index];

			if (isFormatting && element.Namespace == HtmlNamespace.Html) {
				formatting.Remove (element);

				if (index < stack.Count - 1) {
					disposition = TagDisposition.FormattingMoved;
					PopTo (index, true);
					return;
				}
			}

			PopTo (index, false);
		}
	}
}
