namespace MimeKit.Cryptography {
	/// <summary>
	/// An Autocrypt recommendation level, from the lowest to the highest.
	/// </summary>
	public enum AutocryptRecommendationLevel
	{
		/// <summary>
		/// Encryption is not possible.
		/// </summary>
		Disable,

		/// <summary>
		/// Encryption is possible but discouraged.
		/// </summary>
		Discourage,

		/// <summary>
		/// Encryption is available.
		/// </summary>
		Available,

		/// <summary>
		/// Encryption is recommended.
		/// </summary>
		Encrypt
	}
}
