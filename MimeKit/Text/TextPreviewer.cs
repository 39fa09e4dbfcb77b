using System.IO;

namespace MimeKit.Text {
	/// <summary>
	/// An abstract class for generating a preview of a text body.
	/// </summary>
	public abstract class TextPreviewer
	{
		/// <summary>
		/// Get or set the maximum length of the preview text.
		/// </summary>
		/// <value>The maximum length of the preview text.</value>
		public int MaximumPreviewLength { get; set; } = 256;

		/// <summary>
		/// Get the format that the previewer reads.
		/// </summary>
		/// <value>The input format.</value>
		public abstract TextFormat InputFormat { get; }

		/// <summary>
		/// Get a preview of the text.
		/// </summary>
		/// <returns>The preview text.</returns>
		/// <param name="text">The text to preview.</param>
		public abstract string GetPreviewText (string text);

		/// <summary>
		/// Get a preview of the text read from a reader.
		/// </summary>
		/// <returns>The preview text.</returns>
		/// <param name="reader">The text reader.</param>
		public abstract string GetPreviewText (TextReader reader);
	}
}
