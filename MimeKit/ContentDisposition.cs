using System;

namespace MimeKit {
	/// <summary>
	/// How an entity is presented, and its file name.
	/// </summary>
	public class ContentDisposition
	{
		/// <summary>
		/// The disposition of an attachment.
		/// </summary>
		public const string Attachment = "attachment";

		/// <summary>
		/// Initialize a new instance of the <see cref="ContentDisposition"/> class.
		/// </summary>
		/// <param name="disposition">The disposition, e.g. <see cref="Attachment"/>.</param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="disposition"/> is <c>null</c>.
		/// </exception>
		public ContentDisposition (string disposition)
		{
			Disposition = disposition ?? throw new ArgumentNullException (nameof (disposition));
		}

		/// <summary>
		/// Get the disposition.
		/// </summary>
		/// <value>The disposition.</value>
		public string Disposition { get; }

		/// <summary>
		/// Get or set the file name.
		/// </summary>
		/// <value>The file name, or <c>null</c>.</value>
		public string FileName { get; set; }
	}
}
