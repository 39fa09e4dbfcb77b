using System;

namespace MimeKit.Encodings {
	/// <summary>
	/// The values of the =ybegin and =ypart lines of a yEnc block.
	/// </summary>
	public class YEncHeader
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="YEncHeader"/> class.
		/// </summary>
		/// <param name="fileName">The file name.</param>
		/// <param name="size">The decoded size of the whole file.</param>
		/// <exception cref="System.ArgumentNullException">
		/// <paramref name="fileName"/> is <c>null</c>.
		/// </exception>
		/// <exception cref="System.ArgumentOutOfRangeException">
		/// <paramref name="size"/> is negative.
		/// </exception>
		public YEncHeader (string fileName, long size)
		{
			if (fileName == null)
				throw new ArgumentNullException (nameof (fileName));

			if (size < 0)
				throw new ArgumentOutOfRangeException (nameof (size));

			FileName = fileName;
			Size = size;
			End = size;
		}

		/// <summary>
		/// Gets the file name.
		/// </summary>
		public string FileName { get; }

		/// <summary>
		/// Gets the decoded size of the whole file.
		/// </summary>
		public long Size { get; }

		/// <summary>
		/// Gets or sets the number of encoded characters per line (default: 128).
		/// </summary>
		public int LineLength { get; set; } = 128;

		/// <summary>
		/// Gets or sets the part number, or 0 for a single-part post.
		/// </summary>
		public int PartNumber { get; set; }

		/// <summary>
		/// Gets or sets the total number of parts, or 0 when not given.
		/// </summary>
		public int TotalParts { get; set; }

		/// <summary>
		/// Gets or sets the 1-based offset in the file of the first byte of this part (default: 1).
		/// </summary>
		public long Begin { get; set; } = 1;

		/// <summary>
		/// Gets or sets the 1-based offset in the file of the last byte of this part (default: the size).
		/// </summary>
		public long End { get; set; }

		/// <summary>
		/// Gets the decoded size of this block: <see cref="Size"/> for a single part, otherwise
		/// <see cref="End"/> - <see cref="Begin"/> + 1.
		/// </summary>
		public long DecodedSize {
			get { return PartNumber == 0 ? Size : End - Begin + 1; }
		}
	}
}
