using System;
using System.IO;

namespace MimeKit.Text {
	/// <summary>
	/// Convert HTML into Markdown.
	/// </summary>
	/// <remarks>
	/// This class preserves useful HTML structure such as headings, paragraphs, line breaks, lists,
	/// block quotes, links, images, tables, and preformatted text using conservative Markdown syntax.
	/// Arbitrary HTML such as inline CSS and embedded media cannot be represented in CommonMark.
	/// Unsupported elements are output as plain text, falling back to raw HTML for tables with
	/// structure that cannot be represented safely in Markdown.
	/// </remarks>
	///
	/// <example>
	/// <code language="c#" source="Examples/MarkdownConversionExample.cs" region="HtmlToMarkdown"/>
	/// </code>
	/// </example>
	public class HtmlToMarkdown : TextConverter
	{
		/// <summary>
		/// Caps input by Unicode scalar values rather than UTF-16 code units, and rejects unpaired
		/// surrogates with FormatException.
		/// </summary>
		sealed class ScalarLimitedReader : TextReader
		{
			readonly TextReader source;
			bool pendingSurrogate;
			int remaining;

			public ScalarLimitedReader (TextReader source, int limit)
			{
				this.source = source;
				this.remaining = limit;
			}

			public override int Read (char[] buffer, int index, int count)
			{
				if (count == 0)
					return 0;

				// Requests at least one character even once the allowance is spent. This lets the
				// low half of a pair still arrive, and any further character still reaches the
				// limit check.
				int read = source.Read (buffer, index, Math.Min (count, Math.Max (1, remaining)));

				for (int i = index; i < index + read; i++) {
					char c = buffer[i];

					// A low surrogate must follow a high one, and nothing else may. The state
					// carries across calls, so a pair split between two reads still passes.
					if (pendingSurrogate != char.IsLowSurrogate (c))
						throw new FormatException ("Invalid surrogate in HTML input.");

					if (!pendingSurrogate) {
						// Only a scalar's first code unit is counted. With limit 3, "a", a
						// surrogate pair and "b" use exactly 3 and are accepted.
						if (remaining-- == 0)
							throw new FormatException ("The HTML input length limit has been exceeded.");
					}

					pendingSurrogate = char.IsHighSurrogate (c);
				}

				// Input ended while a high surrogate still awaited its partner.
				if (read == 0 && pendingSurrogate)
					throw new FormatException ("Invalid surrogate in HTML input.");

				return read;
			}
		}

		MarkdownImageMode imageMode;
		MarkdownHardBreak hardBreak;

		/// <summary>
		/// Defaults are depth 4096, input 16,777,216 and output 67,108,864.
		/// </summary>
		int maxElementDepth = 4096;
		int maxOutputLength = 64 * 1024 * 1024;
		int maxInputLength = 16 * 1024 * 1024;
		int maxLineLength = 78;

		/// <summary>
		/// Initialize a new instance of the <see cref="HtmlToMarkdown"/> class.
		/// </summary>
		/// <remarks>
		/// Creates a new <see cref="HtmlToMarkdown"/>.
		/// </remarks>
		public HtmlToMarkdown ()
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
			get { return TextFormat.Markdown; }
		}

		/// <summary>
		/// Get or set whether to output the URLs from HTML links.
		/// </summary>
		/// <remarks>
		/// Gets or sets whether to output the URLs from HTML links.
		/// </remarks>
		public bool OutputLinkUrls { get; set; } = true;

		/// <summary>
		/// Get or set whether to skip links that only point to the current document.
		/// </summary>
		/// <remarks>
		/// Gets or sets whether to skip links that only point to the current document.
		/// </remarks>
		public bool SkipFragmentLinks { get; set; } = true;

		/// <summary>
		/// Get or set the maximum line length.
		/// </summary>
		/// <remarks>
		/// Gets or sets the maximum line length.
		/// </remarks>
		/// <value>The maximum line length.</value>
		/// <exception cref="ArgumentOutOfRangeException">
		/// <paramref name="value"/> is less than zero.
		/// </exception>
		public int MaxLineLength {
			get { return maxLineLength; }
			set {
				// Zero is accepted here, unlike the other limits.
				if (value < 0)
					throw new ArgumentOutOfRangeException (nameof (value));

				maxLineLength = value;
			}
		}

		/// <summary>
		/// Get or set the mode used to represent HTML images.
		/// </summary>
		/// <remarks>
		/// Gets or sets the mode used to represent HTML images.
		/// </remarks>
		/// <value>The image mode.</value>
		/// <exception cref="ArgumentOutOfRangeException">
		/// <paramref name="value"/> is not defined by <see cref="MarkdownImageMode"/>.
		/// </exception>
		public MarkdownImageMode ImageMode {
			get { return imageMode; }
			set {
				// Assumes the enum's defined members are exactly the contiguous range LinkOnly
				// through PreserveRaw.
				if ((int) value < (int) MarkdownImageMode.LinkOnly || (int) value > (int) MarkdownImageMode.PreserveRaw)
					throw new ArgumentOutOfRangeException (nameof (value));

				imageMode = value;
			}
		}

		/// <summary>
		/// Get or set the Markdown syntax used for hard line breaks.
		/// </summary>
		/// <remarks>
		/// Gets or sets the mode used to represent hard line breaks.
		/// </remarks>
		/// <value>The hard break style.</value>
		/// <exception cref="ArgumentOutOfRangeException">
		/// <paramref name="value"/> is not defined by <see cref="MarkdownHardBreak"/>.
		/// </exception>
		public MarkdownHardBreak HardBreak {
			get { return hardBreak; }
			set {
				if (value != MarkdownHardBreak.Backslash && value != MarkdownHardBreak.TwoSpaces)
					throw new ArgumentOutOfRangeException (nameof (value));

				hardBreak = value;
			}
		}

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
		/// Convert HTML to Markdown.
		/// </summary>
		/// <remarks>
		/// Converts the content of <paramref name="reader"/> from HTML to Markdown.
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

			// The wrapper does not override Dispose, so the caller's reader stays open. Header is
			// already written if a limit is then hit.
			using (var source = new ScalarLimitedReader (reader, MaxInputLength)) {
				// The whole input is parsed before rendering starts, so an input limit throws
				// before any Markdown body is written.
				var document = new MarkdownTree (MaxElementDepth, MaxInputLength).Read (source);

				MarkdownBlocks.Render (this, document, writer);

				if (!string.IsNullOrEmpty (Footer))
					writer.Write (Footer);
			}
		}
	}
}
