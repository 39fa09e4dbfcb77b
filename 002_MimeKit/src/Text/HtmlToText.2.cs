using System;
using System.IO;
using System.Collections.Generic;
using MimeKit.Utils;
namespace MimeKit.Text {
public class HtmlToText : TextConverter {
    int maxElementDepth = 4096, maxInputLength = 16777216, maxOutputLength = 67108864;
    public bool OutputLinkUrls { get; set; } = true;
    public bool OutputImageAltText { get; set; } = true;
    public HtmlToText() { }
    public override TextFormat InputFormat => TextFormat.Html;
    public override TextFormat OutputFormat => TextFormat.Plain;
    public int MaxElementDepth { get => maxElementDepth; set { if (value < 1) throw new System.ArgumentOutOfRangeException(nameof(value)); maxElementDepth = value; } }
    public int MaxInputLength { get => maxInputLength; set { if (value < 1) throw new System.ArgumentOutOfRangeException(nameof(value)); maxInputLength = value; } }
    public int MaxOutputLength { get => maxOutputLength; set { if (value < 1) throw new System.ArgumentOutOfRangeException(nameof(value)); maxOutputLength = value; } }
    public override void Convert(TextReader reader, TextWriter writer) {
        if (reader is null) throw new System.ArgumentNullException(nameof(reader));
        if (writer is null) throw new System.ArgumentNullException(nameof(writer));
        if (!string.IsNullOrEmpty(Header)) writer.Write(Header);
        // The input limit applies to the body only; Header and Footer are written outside the
        // converter and do not count toward MaxOutputLength either.
        using (var limited = new LimitedReader(reader, maxInputLength)) new Converter(this, writer).Convert(limited);
        if (!string.IsNullOrEmpty(Footer)) writer.Write(Footer);
    }
    sealed class LimitedReader : TextReader {
        readonly TextReader source; int remaining;
        public LimitedReader(TextReader source, int limit) { this.source = source; remaining = limit; }
        /// <summary>
        /// Counts only characters actually returned, so a source of exactly the limit passes; the
        /// first character beyond it throws instead of being truncated silently.
        /// </summary>
        public override int Read() { int c = source.Read(); if (c != -1 && remaining-- == 0) throw new FormatException("The HTML input length limit has been exceeded."); return c; }
        public override int Read(char[] buffer, int index, int count) {
        if (count == 0) return 0;
        // With the budget spent, one probing Read decides the outcome: end of input returns 0
        // normally, any further character throws.
        if (remaining == 0) { Read(); return 0; }
        // Never asks the source for more than the remaining budget, so this path cannot overrun;
        // the overflow is caught on the next call via the probe above.
        int n = source.Read(buffer, index, System.Math.Min(remaining, count));
        remaining -= n; return n; }
    }
    sealed class Element : HtmlTagContext {
        readonly HtmlTagToken tag; public readonly int Index; public int Indent, QuoteDepth, PreDepth;
        public Element List, Item, Link, Heading; public bool Visible; public string Url; public int LinkLength; public long NextNumber; public bool LinkMatches = true;
        public Element(HtmlTagToken tag, int index) : base(tag.Id) { this.tag = tag; Index = index; }
        public override HtmlAttributeCollection Attributes => tag.Attributes;
        public override string TagName => tag.Name;
        public override bool IsEmptyElementTag => false;
        public override bool IsEndTag => false;
    }
    sealed class Converter {
        readonly HtmlToText options; readonly TextWriter writer;
        readonly HtmlTagContextStack<Element> contexts = new HtmlTagContextStack<Element>();
        readonly List<Element> elements = new List<Element>();
        Element list, item, link, heading; int indent, quoteDepth, preDepth, pendingBreaks, newLines, outputLength;
        bool hasOutput, pendingSpace, lineStart = true, skipPreNewLine, previousCR; string marker;
        public Converter(HtmlToText options, TextWriter writer) { this.options = options; this.writer = writer; }
        static bool IsWhiteSpace(char c) => c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '\f';
        static bool IsHeading(HtmlTagId id) => id >= HtmlTagId.H1 && id <= HtmlTagId.H6;
        static bool IsList(HtmlTagId id) => id is HtmlTagId.OL or HtmlTagId.UL or HtmlTagId.Menu or HtmlTagId.Dir;
        static int Spacing(HtmlTagId id) => id switch {
            HtmlTagId.BlockQuote or HtmlTagId.DL or HtmlTagId.H1 or HtmlTagId.H2 or HtmlTagId.H3 or HtmlTagId.H4 or HtmlTagId.H5 or HtmlTagId.H6 or HtmlTagId.Listing or HtmlTagId.P or HtmlTagId.PlainText or HtmlTagId.Pre or HtmlTagId.Table or HtmlTagId.Xmp => 2,
            HtmlTagId.Address or HtmlTagId.Article or HtmlTagId.Aside or HtmlTagId.Caption or HtmlTagId.Center or HtmlTagId.DD or HtmlTagId.Details or HtmlTagId.Dialog or HtmlTagId.Dir or HtmlTagId.Div or HtmlTagId.DT or HtmlTagId.FieldSet or HtmlTagId.FigCaption or HtmlTagId.Figure or HtmlTagId.Footer or HtmlTagId.Form or HtmlTagId.Header or HtmlTagId.LI or HtmlTagId.Main or HtmlTagId.Menu or HtmlTagId.Nav or HtmlTagId.OL or HtmlTagId.Section or HtmlTagId.Summary or HtmlTagId.TextArea or HtmlTagId.TR or HtmlTagId.UL => 1, _ => 0 };
        static bool SuppressesContent(HtmlTagToken tag) => tag.Id is HtmlTagId.IFrame or HtmlTagId.NoFrames or HtmlTagId.Script or HtmlTagId.Style or HtmlTagId.Title || tag.Name.Equals("template", StringComparison.OrdinalIgnoreCase) || tag.Attributes.TryGetValue("hidden", out _);
        /// <summary>
        /// While a list marker is waiting, block breaks are dropped so the marker and the item's
        /// first text stay on one line.
        /// </summary>
        void Boundary(int count) { if (marker is null) pendingBreaks = System.Math.Max(pendingBreaks, count); pendingSpace = false; }
        /// <summary>
        /// Compares against the remaining room rather than adding first, so outputLength + count
        /// cannot overflow int near the limit.
        /// </summary>
        void ReserveOutput(int count) { if (count > options.MaxOutputLength - outputLength) throw new FormatException("The HTML output length limit has been exceeded."); outputLength += count; }
        void WriteOutput(char c) { ReserveOutput(1); writer.Write(c); }
        void WriteOutput(string text) { ReserveOutput(text.Length); writer.Write(text); }
        void WriteNewLine() { ReserveOutput(writer.NewLine.Length); writer.WriteLine(); }
        /// <summary>
        /// Breaks are only requested, never written, until visible text follows; newLines counts
        /// those already written so nested blocks merge. A paragraph after a div asks for 2 while 1
        /// is written, so only one more newline goes out.
        /// </summary>
        void FlushBreaks() { if (hasOutput && pendingBreaks > newLines) { for (int i = newLines; i < pendingBreaks; i++) WriteNewLine(); lineStart = true; newLines = pendingBreaks; pendingSpace = false; } pendingBreaks = 0; }
        void WriteCharacter(char c) {
        FlushBreaks();
        if (pendingSpace && !lineStart) { WriteOutput(' '); TrackLinkCharacter(' '); }
        pendingSpace = false;
        // Each line starts with quote marks, then indent padding; a marker takes its length out of
        // the padding. Indent 4 with marker "1. " gives one space and then "1. ".
        if (lineStart) { for (int i = 0; i < quoteDepth; i++) WriteOutput('>'); if (quoteDepth > 0) WriteOutput(' '); int pad = marker is null ? indent : indent - marker.Length; for (int i = 0; i < pad; i++) WriteOutput(' '); if (marker != null) { WriteOutput(marker); marker = null; } lineStart = false; }
        WriteOutput(c); TrackLinkCharacter(c);
        hasOutput = true; newLines = 0;
    }
        /// <summary>
        /// Compares visible link text against the URL one character at a time. A leading space is
        /// ignored; any mismatch or extra character sets LinkLength past the URL length so the URL
        /// is appended later.
        /// </summary>
        void TrackLinkCharacter(char c) { if (link?.Url is not null) { if (link.LinkLength == 0 && c == ' ') return; if (link.LinkLength < link.Url.Length && link.Url[link.LinkLength] == c) { link.LinkLength++; return; } link.LinkMatches = false; link.LinkLength = link.Url.Length + 1; } }
        void WriteText(ReadOnlySpan<char> text) { foreach (char c in text) if (IsWhiteSpace(c)) pendingSpace = true; else WriteCharacter(c); }
        /// <summary>
        /// A forced break right after an item start writes the waiting marker as plain text first.
        /// The saved indent is restored because FinishMarker takes the marker width off it.
        /// </summary>
        void LineBreak() { FlushBreaks(); if (marker is not null) { int indent = this.indent; FinishMarker(); this.indent = indent; } WriteNewLine(); hasOutput = true; lineStart = true; newLines = System.Math.Min(newLines + 1, 2); pendingSpace = false; TrackLinkCharacter('\n'); }
        void WritePreformatted(ReadOnlySpan<char> text) {
        foreach (char c in text) {
            // A CRLF split across separate reads counts as a single newline.
            if (previousCR && c == '\n') { previousCR = false; continue; }
            previousCR = c == '\r';
            // A <pre> (but not <xmp>) swallows one newline right after its start tag.
            if (skipPreNewLine) { skipPreNewLine = false; if (c == '\r' || c == '\n') continue; }
            if (c == '\r' || c == '\n') LineBreak(); else WriteCharacter(c);
        } }
        /// <summary>
        /// The marker goes out with trailing spaces removed, since what follows is a line break or
        /// the end of the item.
        /// </summary>
        void FinishMarker() { if (marker is null) return; string label = marker.TrimEnd(); indent -= marker.Length; marker = null; WriteText(label.AsSpan()); }
        void CloseAt(int index) {
        while (elements.Count > index) {
            Element element = elements[elements.Count - 1];
            if (element.Visible) {
                if (element.TagId == HtmlTagId.A && element.Url is not null) {
                    link = null;
                    // Breaks requested while the link was open are held back so the appended URL
                    // stays on the same line as the link text.
                    int pending = pendingBreaks; pendingBreaks = 0;
                    // A link with no text is shown as its URL alone. One whose text differs gets "
                    // (url)" appended; one whose text equals the URL gets nothing more.
                    if (element.LinkLength == 0) WriteText(element.Url.AsSpan());
                    else if (!element.LinkMatches || element.LinkLength != element.Url.Length) { WriteText(" (".AsSpan()); WriteText(element.Url.AsSpan()); WriteCharacter(')'); }
                    pendingBreaks = System.Math.Max(pendingBreaks, pending);
                }
                if (element.TagId == HtmlTagId.LI) { FinishMarker(); pendingBreaks = 1; }
                int after = Spacing(element.TagId);
                // A nested list ends with one break, a top-level list with two.
                if (IsList(element.TagId)) after = element.List is null ? 2 : 1;
                if (after > 0) Boundary(after);
                if (element.TagId is HtmlTagId.TD or HtmlTagId.TH) pendingSpace = true;
            }
            // Restores the state saved when the element opened, so every closed element, visible
            // or not, undoes its indent, quote, pre, list and link changes.
            indent = element.Indent; quoteDepth = element.QuoteDepth; preDepth = element.PreDepth; list = element.List; item = element.Item; link = element.Link; heading = element.Heading;
            // The pending CRLF and the newline after a pre start never carry over past a closing
            // element.
            contexts.Pop(element.TagName); elements.RemoveAt(elements.Count - 1); previousCR = skipPreNewLine = false;
        } }
        void Close(string name) { var element = contexts.Peek(name); if (element is not null) CloseAt(element.Index); }
        /// <summary>
        /// The element closes only if it was opened after the innermost template and the scope
        /// element, so a dd inside a nested dl leaves the outer one open.
        /// </summary>
        void CloseInScope(string name, string scope) { var element = contexts.Peek(name); var root = contexts.Peek(scope); if (element is not null && IsInTemplateScope(element) && (root is null || element.Index > root.Index)) CloseAt(element.Index); }
        bool IsInTemplateScope(Element element) { var template = contexts.Peek("template"); return template is null || element.Index > template.Index; }
        /// <summary>
        /// A p behind a button, table cell, caption or template opened later stays open.
        /// </summary>
        void CloseParagraph() { var element = contexts.Peek("p"); if (element is null) return; foreach (string scope in ParagraphScopes) { var boundary = contexts.Peek(scope); if (boundary is not null && boundary.Index > element.Index) return; } CloseAt(element.Index); }
        /// <summary>
        /// The value is parsed as int and widened to long, so anything outside int range, or not a
        /// number, falls back to the default.
        /// </summary>
        static long GetNumber(HtmlTagToken tag, string name, long defaultValue) { if (tag.Attributes.TryGetValue(name, out var value) && int.TryParse(value.Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int n)) return n; return defaultValue; }
        static readonly string[] ParagraphScopes = { "button", "table", "td", "th", "caption", "applet", "marquee", "object", "template" };
        void StartTag(HtmlTagToken tag) {
        if (tag.Id == HtmlTagId.Head) return;
        // html and body add no element of their own unless they carry hidden or sit inside
        // suppressed content, so their content's state is the same as the top level.
        if ((tag.Id == HtmlTagId.Html || tag.Id == HtmlTagId.Body) && !contexts.SuppressContent && !tag.Attributes.TryGetValue("hidden", out _)) return;
        if (Spacing(tag.Id) > 0) CloseParagraph();
        // A new li closes the open item only when both belong to the current list; an li inside a
        // nested list does not close the outer item.
        if (tag.Id == HtmlTagId.LI && item is not null && ReferenceEquals(item.List, list) && IsInTemplateScope(item)) CloseAt(item.Index);
        if (IsHeading(tag.Id) && heading is not null && IsInTemplateScope(heading)) CloseAt(heading.Index);
        if (tag.Id == HtmlTagId.A) CloseInScope("a", "template");
        if (tag.Id is HtmlTagId.DD or HtmlTagId.DT) { CloseInScope("dd", "dl"); CloseInScope("dt", "dl"); }
        bool suppress = contexts.SuppressContent || SuppressesContent(tag);
        // Void elements push no context. Inside suppressed content they write nothing.
        if (HtmlTagIdExtensions.IsEmptyElement(tag.Id)) {
            if (!suppress) switch (tag.Id) {
                case HtmlTagId.Br: LineBreak(); break;
                case HtmlTagId.HR: Boundary(2); WriteText("---".AsSpan()); Boundary(2); break;
                case HtmlTagId.Image: if (options.OutputImageAltText && tag.Attributes.TryGetValue(HtmlAttributeId.Alt, out var alt)) WriteText(alt.Value.AsSpan()); break;
            }
            return;
        }
        // Checked before pushing, so the stack never holds more than MaxElementDepth elements.
        if (elements.Count >= options.MaxElementDepth) throw new FormatException("The HTML element depth limit has been exceeded.");
        var element = new Element(tag, elements.Count) { Indent = indent, QuoteDepth = quoteDepth, PreDepth = preDepth, List = list, Item = item, Link = link, Heading = heading, SuppressInnerContent = suppress, Visible = !suppress };
        contexts.Push(element); elements.Add(element);
        // Suppressed lists, items and headings are still tracked, so later li and heading tags
        // close them the same way as visible ones.
        if (suppress) { if (IsList(tag.Id)) list = element; if (tag.Id == HtmlTagId.LI) item = element; if (IsHeading(tag.Id)) heading = element; }
        else {
            int before = Spacing(tag.Id); if (before > 0) Boundary(before);
            switch (tag.Id) {
                case HtmlTagId.BlockQuote: quoteDepth++; break;
                // Only listing, pre and textarea swallow a leading newline; xmp and plaintext keep
                // it.
                case HtmlTagId.Listing or HtmlTagId.PlainText or HtmlTagId.Pre or HtmlTagId.TextArea or HtmlTagId.Xmp: preDepth++; skipPreNewLine = tag.Id != HtmlTagId.Xmp && tag.Id != HtmlTagId.PlainText; previousCR = false; break;
                // A list opened inside an item first writes that item's marker, so the nested list
                // starts on its own line.
                case HtmlTagId.Dir or HtmlTagId.Menu or HtmlTagId.OL or HtmlTagId.UL: FinishMarker(); Boundary(list is null ? 2 : 1); element.NextNumber = GetNumber(tag, "start", 1); list = element; break;
                // Items line up with their list's indent rather than stacking on the previous
                // item. An explicit value resets the count, e.g. value=5 gives "5. " and the next
                // item gets "6. ".
                case HtmlTagId.LI: item = element; indent = list?.Indent ?? indent; if (list?.TagId == HtmlTagId.OL) { list.NextNumber = GetNumber(tag, "value", list.NextNumber); marker = list.NextNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) + ". "; list.NextNumber++; } else marker = "- "; indent += marker.Length; break;
                case HtmlTagId.DD: indent += 2; break;
                case HtmlTagId.A: if (options.OutputLinkUrls && tag.Attributes.TryGetValue(HtmlAttributeId.Href, out var href)) { element.Url = href.Value?.Trim(); if (!string.IsNullOrEmpty(element.Url)) link = element; } break;
                case HtmlTagId.TD: case HtmlTagId.TH: pendingSpace = true; break;
            }
            // Heading ids are taken to be consecutive from H1, so H3 gives "### ".
            if (IsHeading(tag.Id)) { heading = element; WriteText(new string('#', (int)tag.Id - (int)HtmlTagId.H1 + 1) + " "); }
        }
        // Self-closing unknown elements close immediately.
        if (tag.IsEmptyElement && tag.Id == HtmlTagId.Unknown && !tag.Name.Equals("template", StringComparison.OrdinalIgnoreCase)) CloseAt(element.Index);
    }
        public void Convert(TextReader reader) {
        var tokenizer = new HtmlTokenizer(reader) { DecodeCharacterReferences = true, ScriptingEnabled = false, IgnoreTruncatedTags = true, ReuseDataTokens = true, MaxElementDepth = options.MaxElementDepth };
        var construction = tokenizer.TreeConstruction; construction.TrackClosedElements = true;
        while (tokenizer.ReadNextToken(out var token)) {
            if (construction.DepthExceeded) throw new FormatException("The HTML element depth limit has been exceeded.");
            // Elements closed implicitly by tree construction are popped before the current token
            // is handled, once for each time they were closed.
            foreach (var closed in construction.ClosedElements) for (int i = 0; i < closed.Count; i++) Close(closed.Name);
            construction.ClearClosedElements();
            // Any non-text token ends a pending CR and the leading pre newline check.
            if (token.Kind != HtmlTokenKind.Data && token.Kind != HtmlTokenKind.CDataSection) previousCR = skipPreNewLine = false;
            if (token is HtmlTagToken tag) {
                // Ignored tags have no effect. Merged attributes, as on a second body tag, open
                // nothing new.
                if (construction.LastTag.Disposition == HtmlTreeConstruction.TagDisposition.Ignored) continue;
                if (tag.IsEndTag) {
                    if (IsHeading(tag.Id) && heading is not null) CloseAt(heading.Index);
                    else if (tag.Id == HtmlTagId.Br && !contexts.SuppressContent) LineBreak();
                    else Close(tag.Name);
                } else if (construction.LastTag.Disposition != HtmlTreeConstruction.TagDisposition.AttributesMerged) StartTag(tag);
            } else if (!contexts.SuppressContent && !construction.IsInFrameset && (token.Kind == HtmlTokenKind.Data || token.Kind == HtmlTokenKind.CDataSection)) {
                var span = ((HtmlDataToken)token).DataSpan;
                if (preDepth > 0) WritePreformatted(span); else WriteText(span);
            }
        }
        // Closes everything still open at end of input, so trailing link URLs and list markers get
        // written.
        CloseAt(0);
    }
    }
}
}
