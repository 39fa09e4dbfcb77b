using System;

namespace MimeKit.Cryptography {
	/// <summary>
	/// The reasons behind an Autocrypt recommendation.
	/// </summary>
	[Flags]
	public enum AutocryptRecommendationReason
	{
		/// <summary>
		/// The recipient has no usable key.
		/// </summary>
		NoUsableKey = 1 << 0,

		/// <summary>
		/// A direct key was selected.
		/// </summary>
		DirectKey = 1 << 1,

		/// <summary>
		/// A direct key older than the last activity by more than 35 days was selected.
		/// </summary>
		StaleDirectKey = 1 << 2,

		/// <summary>
		/// A gossip key was selected.
		/// </summary>
		GossipKey = 1 << 3,

		/// <summary>
		/// Both sides prefer mutual encryption.
		/// </summary>
		MutualPreference = 1 << 4,

		/// <summary>
		/// The message replies to an encrypted message.
		/// </summary>
		EncryptedReply = 1 << 5
	}
}
