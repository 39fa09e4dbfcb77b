using System.IO;

namespace MimeKit {
	/// <summary>
	/// The content of a part.
	/// </summary>
	public interface IMimeContent
	{
		/// <summary>
		/// Get the stream holding the content.
		/// </summary>
		/// <value>The content stream.</value>
		Stream Stream { get; }

		/// <summary>
		/// Open a new read-only stream over the whole content.
		/// </summary>
		/// <returns>The stream.</returns>
		Stream Open ();
	}
}
