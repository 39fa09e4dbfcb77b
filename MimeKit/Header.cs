using System;

using MimeKit.Utils;

namespace MimeKit {
	/// <summary>
	/// A header field of a message.
	/// </summary>
	public class Header
	{
		/// <summary>
		/// Initialize a new instance of the <see cref="Header"/> class.
		/// </summary>
		/// <param name="id">The header id.</param>
		/// <param name="value">The header value.</param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="value"/> is <c>null</c>.
		/// </exception>
		public Header (HeaderId id, string value)
		{
			if (value == null)
				throw new ArgumentNullException (nameof (value));

			Id = id;
			Field = id == HeaderId.AutocryptSetupMessage ? "Autocrypt-Setup-Message" : id.ToString ();
			Value = value;
		}

		/// <summary>
		/// Get the header id.
		/// </summary>
		/// <value>The header id.</value>
		public HeaderId Id { get; }

		/// <summary>
		/// Get the field name.
		/// </summary>
		/// <value>The field name, e.g. <c>Autocrypt-Setup-Message</c>.</value>
		public string Field { get; }

		/// <summary>
		/// Get the header value.
		/// </summary>
		/// <value>The header value.</value>
		public string Value { get; internal set; }

		/// <summary>
		/// Get the raw value as written after the colon.
		/// </summary>
		/// <value>The UTF-8 bytes of a space, the value and CRLF.</value>
		public byte[] RawValue {
			get { return CharsetUtils.UTF8.GetBytes (" " + Value + "\r\n"); }
		}
	}
}
