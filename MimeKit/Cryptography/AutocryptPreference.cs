namespace MimeKit.Cryptography {
	/// <summary>
	/// An Autocrypt encryption preference.
	/// </summary>
	public enum AutocryptPreference
	{
		/// <summary>
		/// No preference about encryption.
		/// </summary>
		NoPreference,

		/// <summary>
		/// Encryption is preferred when both sides agree.
		/// </summary>
		Mutual
	}
}
