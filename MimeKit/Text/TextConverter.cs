using System.IO;

namespace MimeKit.Text {
	/// <summary>
	/// An abstract class for converting text from one format to another.
	/// </summary>
	/// <remarks>
	/// An abstract class for converting text from one format to another.
	/// </remarks>
	public abstract class TextConverter
	{
		/// <summary>
		/// Initialize a new instance of the <see cref="TextConverter"/> class.
		/// </summary>
		/// <remarks>
		/// Creates a new <see cref="TextConverter"/>.
		/// </remarks>
		protected TextConverter ()
		{
		}

		/// <summary>
		/// Get or set the text written before the converted text.
		/// </summary>
		/// <remarks>
		/// Gets or sets the text written before the converted text.
		/// </remarks>
		/// <value>The header.</value>
		public string Header { get; set; }

		/// <summary>
		/// Get or set the text written after the converted text.
		/// </summary>
		/// <remarks>
		/// Gets or sets the text written after the converted text.
		/// </remarks>
		/// <value>The footer.</value>
		public string Footer { get; set; }

		/// <summary>
		/// Get the input format.
		/// </summary>
		/// <remarks>
		/// Gets the input format.
		/// </remarks>
		/// <value>The input format.</value>
		public abstract TextFormat InputFormat { get; }

		/// <summary>
		/// Get the output format.
		/// </summary>
		/// <remarks>
		/// Gets the output format.
		/// </remarks>
		/// <value>The output format.</value>
		public abstract TextFormat OutputFormat { get; }

		/// <summary>
		/// Convert the contents of <paramref name="reader"/> from the <see cref="InputFormat"/> to
		/// the <see cref="OutputFormat"/> and write the result to <paramref name="writer"/>.
		/// </summary>
		/// <remarks>
		/// Converts text from the input format to the output format.
		/// </remarks>
		/// <param name="reader">The text reader.</param>
		/// <param name="writer">The text writer.</param>
		public abstract void Convert (TextReader reader, TextWriter writer);
	}
}
