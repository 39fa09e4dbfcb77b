using System.IO;

using MimeKit.Utils;

namespace MimeKit {
	/// <summary>
	/// A text part, its content stored as UTF-8.
	/// </summary>
	public class TextPart : MimePart
	{
		/// <summary>
		/// Initialize a new instance of the <see cref="TextPart"/> class.
		/// </summary>
		/// <param name="subtype">The text subtype, e.g. <c>plain</c>.</param>
		public TextPart (string subtype) : base ("text", subtype)
		{
		}

		/// <summary>
		/// Set the text, stored as UTF-8 content.
		/// </summary>
		/// <value>The text.</value>
		/// <exception cref="System.ArgumentNullException">
		/// <paramref name="value"/> is <c>null</c>.
		/// </exception>
		public string Text {
			set { Content = new MimeContent (new MemoryStream (CharsetUtils.UTF8.GetBytes (value), false), ContentEncoding.Default); }
		}
	}
}
