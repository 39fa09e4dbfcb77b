using System;
using System.IO;

namespace MimeKit.Text
{
	/// <summary>
	/// A previewer for plain text body parts.
	/// </summary>
	/// <remarks>
	/// <para>Builds a preview from the first <see cref="TextPreviewer.MaximumPreviewLength"/>
	/// characters of the text, collapsing runs of whitespace into a single space.</para>
	/// </remarks>
	public class PlainTextPreviewer : TextPreviewer
	{
		/// <summary>
		/// Initialize a new instance of the <see cref="PlainTextPreviewer"/> class.
		/// </summary>
		/// <remarks>
		/// Initializes a new instance of the <see cref="PlainTextPreviewer"/> class.
		/// </remarks>
		public PlainTextPreviewer () : base ()
		{
		}

		/// <summary>
		/// The format the <see cref="TextPreviewer"/> reads.
		/// </summary>
		/// <remarks>
		/// Gets the format the <see cref="TextPreviewer"/> reads.
		/// </remarks>
		/// <value>The input format.</value>
		public override TextFormat InputFormat {
			get { return TextFormat.Plain; }
		}

		/// <summary>
		/// The unsigned comparison matches U+200B, U+200C and U+200D in one test. Smaller
		/// characters wrap around to large values and fail it.
		/// </summary>
		static bool IsWhiteSpace (char c)
		{
			return char.IsWhiteSpace (c) || (uint) (c - '\u200B') <= 2;
		}

		/// <summary>
		/// Gets the first <see cref="TextPreviewer.MaximumPreviewLength"/>
		/// characters of the text as a preview.
		/// </summary>
		/// <remarks>
		/// <para>Gets the preview of the supplied text.</para>
		/// </remarks>
		/// <returns>The preview text.</returns>
		/// <param name="text">The text to preview.</param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="text"/> is <c>null</c>.
		/// </exception>
		public override string GetPreviewText (string text)
		{
			if (text == null)
				throw new ArgumentNullException (nameof (text));

			if (text.Length == 0)
				return string.Empty;

			var buffer = new char[Math.Min (MaximumPreviewLength, text.Length)];
			int length = 0;
			// Starts true, so leading whitespace produces no space.
			bool space = true;
			int i = 0;

			while (i < text.Length && length < buffer.Length) {
				if (IsWhiteSpace (text[i])) {
					if (!space) {
						buffer[length++] = ' ';
						space = true;
					}

					i++;
					continue;
				}

				buffer[length++] = text[i++];
				space = false;
			}

			// Drop the single space left by whitespace at the end of the text. Example: "  a
			// b " gives "a b". When input remains, the ellipsis takes that space's place instead.
			if (space && length > 0 && i == text.Length)
				length--;

			// Input remains only when the buffer filled, so the last kept character becomes the
			// ellipsis.
			if (i < text.Length)
				buffer[length - 1] = '…';

			return new string (buffer, 0, length);
		}

		/// <summary>
		/// Gets the first <see cref="TextPreviewer.MaximumPreviewLength"/>
		/// characters of the text as a preview.
		/// </summary>
		/// <remarks>
		/// <para>Gets the preview of the supplied text.</para>
		/// </remarks>
		/// <returns>The preview text.</returns>
		/// <param name="reader">The text reader.</param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="reader"/> is <c>null</c>.
		/// </exception>
		public override string GetPreviewText (TextReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException (nameof (reader));

			var buffer = new char[MaximumPreviewLength];
			var chunk = new char[4096];
			int length = 0;
			bool space = true;
			int n;

			while ((n = reader.ReadBlock (chunk, 0, chunk.Length)) > 0) {
				int i = 0;

				while (i < n && length < buffer.Length) {
					// This overload treats only char.IsWhiteSpace characters as whitespace.
					if (char.IsWhiteSpace (chunk[i])) {
						if (!space) {
							buffer[length++] = ' ';
							space = true;
						}
					} else {
						buffer[length++] = chunk[i];
						space = false;
					}

					i++;
				}

				// Unread characters in a chunk mean the buffer is full. Clearing space keeps the
				// ellipsis from being trimmed below.
				if (i < n) {
					buffer[length - 1] = '…';
					space = false;
					break;
				}
			}

			if (space && length > 0)
				length--;

			return new string (buffer, 0, length);
		}
	}
}
