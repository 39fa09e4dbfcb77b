using System.Text;

namespace MimeKit.Encodings {
	/// <summary>
	/// Options for <see cref="YEncWriter"/>.
	/// </summary>
	public class YEncOptions
	{
		/// <summary>
		/// Gets or sets the newline format written after each line (default: <see cref="MimeKit.NewLineFormat.Dos"/>).
		/// </summary>
		public NewLineFormat NewLineFormat { get; set; } = NewLineFormat.Dos;

		/// <summary>
		/// Gets or sets the maximum length of a line, not counting the newline (default: 998,
		/// the longest line RFC 5322 allows).
		/// </summary>
		public int MaxLineLength { get; set; } = 998;

		/// <summary>
		/// Gets or sets the largest decoded size of a block that may be written (default: <see cref="long.MaxValue"/>).
		/// </summary>
		public long MaxDecodedSize { get; set; } = long.MaxValue;

		/// <summary>
		/// Gets or sets the encoding of the file name in the =ybegin line (default: UTF-8 without a BOM).
		/// </summary>
		public Encoding FileNameEncoding { get; set; } = new UTF8Encoding (false);

		/// <summary>
		/// Gets a copy of the options.
		/// </summary>
		internal YEncOptions Snapshot ()
		{
			return (YEncOptions) MemberwiseClone ();
		}
	}
}
