using System;

namespace MimeKit.Cryptography {
	/// <summary>
	/// The Autocrypt advertisement a peer sends about itself.
	/// </summary>
	public sealed class AutocryptAdvertisement
	{
		/// <summary>
		/// Initialize a new instance of the <see cref="AutocryptAdvertisement"/> class.
		/// </summary>
		/// <param name="preference">The advertised encryption preference.</param>
		/// <param name="keyData">The binary key data.</param>
		public AutocryptAdvertisement (AutocryptPreference preference, ReadOnlyMemory<byte> keyData)
		{
			Preference = preference;
			KeyData = keyData;
		}

		/// <summary>
		/// Get the advertised encryption preference.
		/// </summary>
		/// <value>The preference.</value>
		public AutocryptPreference Preference { get; }

		/// <summary>
		/// Get the binary key data.
		/// </summary>
		/// <value>The key data.</value>
		public ReadOnlyMemory<byte> KeyData { get; }
	}
}
