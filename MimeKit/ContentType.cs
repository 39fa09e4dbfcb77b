using System;

namespace MimeKit {
	/// <summary>
	/// The media type of an entity.
	/// </summary>
	public class ContentType
	{
		/// <summary>
		/// Initialize a new instance of the <see cref="ContentType"/> class.
		/// </summary>
		/// <param name="mediaType">The media type, e.g. <c>text</c>.</param>
		/// <param name="mediaSubtype">The media subtype, e.g. <c>plain</c>.</param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="mediaType"/> or <paramref name="mediaSubtype"/> is <c>null</c>.
		/// </exception>
		public ContentType (string mediaType, string mediaSubtype)
		{
			MediaType = mediaType ?? throw new ArgumentNullException (nameof (mediaType));
			MediaSubtype = mediaSubtype ?? throw new ArgumentNullException (nameof (mediaSubtype));
		}

		/// <summary>
		/// Get the media type.
		/// </summary>
		/// <value>The media type.</value>
		public string MediaType { get; }

		/// <summary>
		/// Get the media subtype.
		/// </summary>
		/// <value>The media subtype.</value>
		public string MediaSubtype { get; }

		/// <summary>
		/// Check whether this is the given media type and subtype, ignoring case.
		/// </summary>
		/// <returns><c>true</c> if both match; otherwise, <c>false</c>.</returns>
		/// <param name="mediaType">The media type.</param>
		/// <param name="subtype">The media subtype.</param>
		public bool IsMimeType (string mediaType, string subtype)
		{
			return string.Equals (MediaType, mediaType, StringComparison.OrdinalIgnoreCase) &&
				string.Equals (MediaSubtype, subtype, StringComparison.OrdinalIgnoreCase);
		}
	}
}
