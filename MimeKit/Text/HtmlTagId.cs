using System;
using System.Collections.Generic;

namespace MimeKit.Text {
	/// <summary>
	/// HTML tag identifiers.
	/// </summary>
	/// <remarks>
	/// Each identifier but <see cref="Unknown"/> and <see cref="XmlListing"/> is found from its
	/// tag name without case, the lowercased member name (<see cref="Image"/> is <c>img</c>).
	/// <see cref="H1"/> to <see cref="H6"/> are consecutive.
	/// </remarks>
	public enum HtmlTagId
	{
		/// <summary>
		/// An unknown element.
		/// </summary>
		Unknown,

		/// <summary>
		/// The &lt;a&gt; element.
		/// </summary>
		A,

		/// <summary>
		/// The &lt;address&gt; element.
		/// </summary>
		Address,

		/// <summary>
		/// The &lt;applet&gt; element.
		/// </summary>
		Applet,

		/// <summary>
		/// The &lt;area&gt; element.
		/// </summary>
		Area,

		/// <summary>
		/// The &lt;article&gt; element.
		/// </summary>
		Article,

		/// <summary>
		/// The &lt;aside&gt; element.
		/// </summary>
		Aside,

		/// <summary>
		/// The &lt;b&gt; element.
		/// </summary>
		B,

		/// <summary>
		/// The &lt;base&gt; element.
		/// </summary>
		Base,

		/// <summary>
		/// The &lt;basefont&gt; element.
		/// </summary>
		BaseFont,

		/// <summary>
		/// The &lt;bgsound&gt; element.
		/// </summary>
		BGSound,

		/// <summary>
		/// The &lt;big&gt; element.
		/// </summary>
		Big,

		/// <summary>
		/// The &lt;blockquote&gt; element.
		/// </summary>
		BlockQuote,

		/// <summary>
		/// The &lt;body&gt; element.
		/// </summary>
		Body,

		/// <summary>
		/// The &lt;br&gt; element.
		/// </summary>
		Br,

		/// <summary>
		/// The &lt;button&gt; element.
		/// </summary>
		Button,

		/// <summary>
		/// The &lt;caption&gt; element.
		/// </summary>
		Caption,

		/// <summary>
		/// The &lt;center&gt; element.
		/// </summary>
		Center,

		/// <summary>
		/// The &lt;code&gt; element.
		/// </summary>
		Code,

		/// <summary>
		/// The &lt;col&gt; element.
		/// </summary>
		Col,

		/// <summary>
		/// The &lt;colgroup&gt; element.
		/// </summary>
		ColGroup,

		/// <summary>
		/// The &lt;dd&gt; element.
		/// </summary>
		DD,

		/// <summary>
		/// The &lt;details&gt; element.
		/// </summary>
		Details,

		/// <summary>
		/// The &lt;dialog&gt; element.
		/// </summary>
		Dialog,

		/// <summary>
		/// The &lt;dir&gt; element.
		/// </summary>
		Dir,

		/// <summary>
		/// The &lt;div&gt; element.
		/// </summary>
		Div,

		/// <summary>
		/// The &lt;dl&gt; element.
		/// </summary>
		DL,

		/// <summary>
		/// The &lt;dt&gt; element.
		/// </summary>
		DT,

		/// <summary>
		/// The &lt;em&gt; element.
		/// </summary>
		Em,

		/// <summary>
		/// The &lt;embed&gt; element.
		/// </summary>
		Embed,

		/// <summary>
		/// The &lt;fieldset&gt; element.
		/// </summary>
		FieldSet,

		/// <summary>
		/// The &lt;figcaption&gt; element.
		/// </summary>
		FigCaption,

		/// <summary>
		/// The &lt;figure&gt; element.
		/// </summary>
		Figure,

		/// <summary>
		/// The &lt;font&gt; element.
		/// </summary>
		Font,

		/// <summary>
		/// The &lt;footer&gt; element.
		/// </summary>
		Footer,

		/// <summary>
		/// The &lt;form&gt; element.
		/// </summary>
		Form,

		/// <summary>
		/// The &lt;frame&gt; element.
		/// </summary>
		Frame,

		/// <summary>
		/// The &lt;frameset&gt; element.
		/// </summary>
		FrameSet,

		/// <summary>
		/// The &lt;h1&gt; element.
		/// </summary>
		H1,

		/// <summary>
		/// The &lt;h2&gt; element.
		/// </summary>
		H2,

		/// <summary>
		/// The &lt;h3&gt; element.
		/// </summary>
		H3,

		/// <summary>
		/// The &lt;h4&gt; element.
		/// </summary>
		H4,

		/// <summary>
		/// The &lt;h5&gt; element.
		/// </summary>
		H5,

		/// <summary>
		/// The &lt;h6&gt; element.
		/// </summary>
		H6,

		/// <summary>
		/// The &lt;head&gt; element.
		/// </summary>
		Head,

		/// <summary>
		/// The &lt;header&gt; element.
		/// </summary>
		Header,

		/// <summary>
		/// The &lt;hgroup&gt; element.
		/// </summary>
		HGroup,

		/// <summary>
		/// The &lt;hr&gt; element.
		/// </summary>
		HR,

		/// <summary>
		/// The &lt;html&gt; element.
		/// </summary>
		Html,

		/// <summary>
		/// The &lt;i&gt; element.
		/// </summary>
		I,

		/// <summary>
		/// The &lt;iframe&gt; element.
		/// </summary>
		IFrame,

		/// <summary>
		/// The &lt;img&gt; element.
		/// </summary>
		Image,

		/// <summary>
		/// The &lt;input&gt; element.
		/// </summary>
		Input,

		/// <summary>
		/// The &lt;keygen&gt; element.
		/// </summary>
		Keygen,

		/// <summary>
		/// The &lt;li&gt; element.
		/// </summary>
		LI,

		/// <summary>
		/// The &lt;link&gt; element.
		/// </summary>
		Link,

		/// <summary>
		/// The &lt;listing&gt; element.
		/// </summary>
		Listing,

		/// <summary>
		/// The &lt;main&gt; element.
		/// </summary>
		Main,

		/// <summary>
		/// The &lt;marquee&gt; element.
		/// </summary>
		Marquee,

		/// <summary>
		/// The &lt;menu&gt; element.
		/// </summary>
		Menu,

		/// <summary>
		/// The &lt;meta&gt; element.
		/// </summary>
		Meta,

		/// <summary>
		/// The &lt;nav&gt; element.
		/// </summary>
		Nav,

		/// <summary>
		/// The &lt;nobr&gt; element.
		/// </summary>
		NoBR,

		/// <summary>
		/// The &lt;noembed&gt; element.
		/// </summary>
		NoEmbed,

		/// <summary>
		/// The &lt;noframes&gt; element.
		/// </summary>
		NoFrames,

		/// <summary>
		/// The &lt;noscript&gt; element.
		/// </summary>
		NoScript,

		/// <summary>
		/// The &lt;object&gt; element.
		/// </summary>
		Object,

		/// <summary>
		/// The &lt;ol&gt; element.
		/// </summary>
		OL,

		/// <summary>
		/// The &lt;p&gt; element.
		/// </summary>
		P,

		/// <summary>
		/// The &lt;param&gt; element.
		/// </summary>
		Param,

		/// <summary>
		/// The &lt;plaintext&gt; element.
		/// </summary>
		PlainText,

		/// <summary>
		/// The &lt;pre&gt; element.
		/// </summary>
		Pre,

		/// <summary>
		/// The &lt;ruby&gt; element.
		/// </summary>
		Ruby,

		/// <summary>
		/// The &lt;s&gt; element.
		/// </summary>
		S,

		/// <summary>
		/// The &lt;script&gt; element.
		/// </summary>
		Script,

		/// <summary>
		/// The &lt;section&gt; element.
		/// </summary>
		Section,

		/// <summary>
		/// The &lt;small&gt; element.
		/// </summary>
		Small,

		/// <summary>
		/// The &lt;source&gt; element.
		/// </summary>
		Source,

		/// <summary>
		/// The &lt;span&gt; element.
		/// </summary>
		Span,

		/// <summary>
		/// The &lt;strike&gt; element.
		/// </summary>
		Strike,

		/// <summary>
		/// The &lt;strong&gt; element.
		/// </summary>
		Strong,

		/// <summary>
		/// The &lt;style&gt; element.
		/// </summary>
		Style,

		/// <summary>
		/// The &lt;sub&gt; element.
		/// </summary>
		Sub,

		/// <summary>
		/// The &lt;summary&gt; element.
		/// </summary>
		Summary,

		/// <summary>
		/// The &lt;sup&gt; element.
		/// </summary>
		Sup,

		/// <summary>
		/// The &lt;table&gt; element.
		/// </summary>
		Table,

		/// <summary>
		/// The &lt;tbody&gt; element.
		/// </summary>
		TBody,

		/// <summary>
		/// The &lt;td&gt; element.
		/// </summary>
		TD,

		/// <summary>
		/// The &lt;template&gt; element.
		/// </summary>
		Template,

		/// <summary>
		/// The &lt;textarea&gt; element.
		/// </summary>
		TextArea,

		/// <summary>
		/// The &lt;tfoot&gt; element.
		/// </summary>
		TFoot,

		/// <summary>
		/// The &lt;th&gt; element.
		/// </summary>
		TH,

		/// <summary>
		/// The &lt;thead&gt; element.
		/// </summary>
		THead,

		/// <summary>
		/// The &lt;title&gt; element.
		/// </summary>
		Title,

		/// <summary>
		/// The &lt;tr&gt; element.
		/// </summary>
		TR,

		/// <summary>
		/// The &lt;track&gt; element.
		/// </summary>
		Track,

		/// <summary>
		/// The &lt;tt&gt; element.
		/// </summary>
		TT,

		/// <summary>
		/// The &lt;u&gt; element.
		/// </summary>
		U,

		/// <summary>
		/// The &lt;ul&gt; element.
		/// </summary>
		UL,

		/// <summary>
		/// The &lt;var&gt; element.
		/// </summary>
		Var,

		/// <summary>
		/// The &lt;wbr&gt; element.
		/// </summary>
		Wbr,

		/// <summary>
		/// The XML listing element, which has no HTML tag name.
		/// </summary>
		XmlListing,

		/// <summary>
		/// The &lt;xmp&gt; element.
		/// </summary>
		Xmp
	}

	/// <summary>
	/// <see cref="HtmlTagId"/> extension methods.
	/// </summary>
	public static class HtmlTagIdExtensions
	{
		static readonly Dictionary<string, HtmlTagId> ids = CreateIds ();

		static Dictionary<string, HtmlTagId> CreateIds ()
		{
			var map = new Dictionary<string, HtmlTagId> (StringComparer.Ordinal);

			foreach (HtmlTagId id in Enum.GetValues (typeof (HtmlTagId))) {
				if (id != HtmlTagId.Unknown && id != HtmlTagId.XmlListing)
					map.Add (id == HtmlTagId.Image ? "img" : id.ToString ().ToLowerInvariant (), id);
			}

			return map;
		}

		/// <summary>
		/// Lowercases the ASCII letters of a name only, as HTML compares names, and returns the
		/// same instance when there is none to change.
		/// </summary>
		internal static string ToAsciiLower (string name)
		{
			for (int i = 0; i < name.Length; i++) {
				if (name[i] >= 'A' && name[i] <= 'Z') {
					var chars = name.ToCharArray ();

					for (; i < chars.Length; i++) {
						if (chars[i] >= 'A' && chars[i] <= 'Z')
							chars[i] = (char) (chars[i] + 32);
					}

					return new string (chars);
				}
			}

			return name;
		}

		/// <summary>
		/// Whether two names are equal when ASCII letters are compared without case.
		/// </summary>
		internal static bool NameEquals (string a, string b)
		{
			if (a.Length != b.Length)
				return false;

			for (int i = 0; i < a.Length; i++) {
				char x = a[i], y = b[i];

				if (x != y && ((x | 0x20) != (y | 0x20) || (x | 0x20) < 'a' || (x | 0x20) > 'z'))
					return false;
			}

			return true;
		}

		/// <summary>
		/// Get the tag identifier of a tag name, compared without case.
		/// </summary>
		internal static HtmlTagId ToHtmlTagId (string name)
		{
			return ids.TryGetValue (ToAsciiLower (name), out var id) ? id : HtmlTagId.Unknown;
		}

		/// <summary>
		/// Determine whether the element is a void element, which has no content and no end tag.
		/// </summary>
		/// <remarks>
		/// Determines whether the element is a void element.
		/// </remarks>
		/// <returns><c>true</c> if the element is a void element; otherwise, <c>false</c>.</returns>
		/// <param name="id">The tag identifier.</param>
		public static bool IsEmptyElement (this HtmlTagId id)
		{
			switch (id) {
			case HtmlTagId.Area: case HtmlTagId.Base: case HtmlTagId.Br: case HtmlTagId.Col:
			case HtmlTagId.Embed: case HtmlTagId.HR: case HtmlTagId.Image: case HtmlTagId.Input:
			case HtmlTagId.Link: case HtmlTagId.Meta: case HtmlTagId.Source: case HtmlTagId.Track:
			case HtmlTagId.Wbr: case HtmlTagId.BaseFont: case HtmlTagId.BGSound: case HtmlTagId.Frame:
			case HtmlTagId.Keygen: case HtmlTagId.Param:
				return true;
			default:
				return false;
			}
		}
	}
}
