using System;

namespace MimeKit.Text {
	/// <summary>
	/// The kinds of HTML tokens.
	/// </summary>
	/// <remarks>
	/// The kinds of tokens that an <see cref="HtmlTokenizer"/> reads.
	/// </remarks>
	public enum HtmlTokenKind
	{
		/// <summary>
		/// Text, an <see cref="HtmlDataToken"/>.
		/// </summary>
		Data,

		/// <summary>
		/// The text of a CDATA section in SVG or MathML content, an <see cref="HtmlDataToken"/>.
		/// </summary>
		CData,

		/// <summary>
		/// A character.
		/// </summary>
		Character,

		/// <summary>
		/// A comment, an <see cref="HtmlCommentToken"/>.
		/// </summary>
		Comment,

		/// <summary>
		/// A DOCTYPE declaration, an <see cref="HtmlDocTypeToken"/>.
		/// </summary>
		DocType,

		/// <summary>
		/// A start or end tag, an <see cref="HtmlTagToken"/>.
		/// </summary>
		Tag
	}

	/// <summary>
	/// An HTML token.
	/// </summary>
	/// <remarks>
	/// An HTML token read by an <see cref="HtmlTokenizer"/>.
	/// </remarks>
	public abstract class HtmlToken
	{
		internal HtmlToken (HtmlTokenKind kind)
		{
			Kind = kind;
		}

		/// <summary>
		/// Get the kind of token.
		/// </summary>
		/// <remarks>
		/// Gets the kind of token.
		/// </remarks>
		/// <value>The kind of token.</value>
		public HtmlTokenKind Kind { get; }
	}

	/// <summary>
	/// A token of text, or of the text of a CDATA section.
	/// </summary>
	/// <remarks>
	/// A token of text, or of the text of a CDATA section.
	/// </remarks>
	public class HtmlDataToken : HtmlToken
	{
		char[] chars;
		string data;
		int length;

		internal HtmlDataToken (HtmlTokenKind kind, string data) : base (kind)
		{
			this.data = data;
			length = data.Length;
		}

		/// <summary>
		/// Refers to the tokenizer's buffer, for a token that is reused.
		/// </summary>
		internal void Reset (char[] buffer, int count)
		{
			chars = buffer;
			length = count;
			data = null;
		}

		/// <summary>
		/// Get the text.
		/// </summary>
		/// <remarks>
		/// Gets the text.
		/// </remarks>
		/// <value>The text.</value>
		public string Data {
			get { return data ??= new string (chars, 0, length); }
		}

		/// <summary>
		/// Get the text as a span, valid until the next token is read.
		/// </summary>
		/// <remarks>
		/// Gets the text without making a string of it.
		/// </remarks>
		/// <value>The text.</value>
		public ReadOnlySpan<char> DataSpan {
			get { return data != null ? data.AsSpan () : new ReadOnlySpan<char> (chars, 0, length); }
		}
	}

	/// <summary>
	/// A comment token.
	/// </summary>
	/// <remarks>
	/// A comment token.
	/// </remarks>
	public class HtmlCommentToken : HtmlToken
	{
		internal HtmlCommentToken (string comment) : base (HtmlTokenKind.Comment)
		{
			Comment = comment;
		}

		/// <summary>
		/// Get the text of the comment.
		/// </summary>
		/// <remarks>
		/// Gets the text of the comment.
		/// </remarks>
		/// <value>The comment.</value>
		public string Comment { get; }
	}

	/// <summary>
	/// A DOCTYPE token.
	/// </summary>
	/// <remarks>
	/// A DOCTYPE token.
	/// </remarks>
	public class HtmlDocTypeToken : HtmlToken
	{
		internal HtmlDocTypeToken (string text) : base (HtmlTokenKind.DocType)
		{
			Text = text;
		}

		/// <summary>
		/// Get what follows the DOCTYPE keyword, up to the closing &gt;.
		/// </summary>
		/// <remarks>
		/// Gets the text of the declaration.
		/// </remarks>
		/// <value>The text of the declaration.</value>
		public string Text { get; }
	}

	/// <summary>
	/// A start or end tag token.
	/// </summary>
	/// <remarks>
	/// A start or end tag token.
	/// </remarks>
	public class HtmlTagToken : HtmlToken
	{
		internal HtmlTagToken (string name, bool isEndTag, HtmlAttributeCollection attributes) : base (HtmlTokenKind.Tag)
		{
			Id = HtmlTagIdExtensions.ToHtmlTagId (name);
			Attributes = attributes;
			IsEndTag = isEndTag;
			Name = name;
		}

		/// <summary>
		/// Get the attributes.
		/// </summary>
		/// <remarks>
		/// Gets the attributes.
		/// </remarks>
		/// <value>The attributes.</value>
		public HtmlAttributeCollection Attributes { get; }

		/// <summary>
		/// Get the tag identifier.
		/// </summary>
		/// <remarks>
		/// Gets the tag identifier.
		/// </remarks>
		/// <value>The tag identifier.</value>
		public HtmlTagId Id { get; }

		/// <summary>
		/// Get whether the tag was written with "/&gt;".
		/// </summary>
		/// <remarks>
		/// Gets whether the tag was written with "/&gt;".
		/// </remarks>
		/// <value><c>true</c> if the tag was written with "/&gt;"; otherwise, <c>false</c>.</value>
		public bool IsEmptyElement { get; internal set; }

		/// <summary>
		/// Get whether the tag is an end tag.
		/// </summary>
		/// <remarks>
		/// Gets whether the tag is an end tag.
		/// </remarks>
		/// <value><c>true</c> if the tag is an end tag; otherwise, <c>false</c>.</value>
		public bool IsEndTag { get; }

		/// <summary>
		/// Get the tag name, as written.
		/// </summary>
		/// <remarks>
		/// Gets the tag name.
		/// </remarks>
		/// <value>The tag name.</value>
		public string Name { get; }
	}
}
