using System;

using Org.BouncyCastle.Bcpg.OpenPgp;

namespace MimeKit.Cryptography {
	/// <summary>
	/// A local Autocrypt account: its address, its public key and the matching secret keys.
	/// </summary>
	public sealed class AutocryptAccount
	{
		/// <summary>
		/// Initialize a new instance of the <see cref="AutocryptAccount"/> class.
		/// </summary>
		/// <param name="address">The account address.</param>
		/// <param name="key">The account's Autocrypt key.</param>
		/// <param name="signingSecretKey">The secret key of the primary signing key.</param>
		/// <param name="encryptionSecretKey">The secret key of the encryption subkey.</param>
		/// <param name="preference">The account's encryption preference.</param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="address"/> or <paramref name="key"/> is <c>null</c>.
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <paramref name="address"/> is not an addr-spec.
		/// </exception>
		public AutocryptAccount (string address, AutocryptKey key, PgpSecretKey? signingSecretKey, PgpSecretKey? encryptionSecretKey, AutocryptPreference preference = AutocryptPreference.NoPreference)
		{
			Address = AutocryptValue.Canonicalize (address);
			Key = key ?? throw new ArgumentNullException (nameof (key));
			SigningSecretKey = signingSecretKey;
			EncryptionSecretKey = encryptionSecretKey;
			Preference = preference;
		}

		/// <summary>
		/// Get the canonical account address.
		/// </summary>
		/// <value>The address.</value>
		public string Address { get; }

		/// <summary>
		/// Get the account's Autocrypt key.
		/// </summary>
		/// <value>The key.</value>
		public AutocryptKey Key { get; }

		/// <summary>
		/// Get the secret key of the primary signing key.
		/// </summary>
		/// <value>The signing secret key.</value>
		public PgpSecretKey? SigningSecretKey { get; }

		/// <summary>
		/// Get the secret key of the encryption subkey.
		/// </summary>
		/// <value>The encryption secret key.</value>
		public PgpSecretKey? EncryptionSecretKey { get; }

		/// <summary>
		/// Get the account's encryption preference.
		/// </summary>
		/// <value>The preference.</value>
		public AutocryptPreference Preference { get; }
	}
}
