/*
 * Builds a fresh, random Ed25519/X25519 OpenPGP key ring for each instance, with fixed creation
 * and signing times so that tests can compute validity windows. The constructor generates both
 * rings once; KeyData then exports from the public ring with Signed, and Key parses that export
 * back.
 */
using System;
using System.Linq;

using MimeKit.Cryptography;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Tests {
	// An Ed25519 primary key and an X25519 encryption subkey, made at Created and signed an hour
	// later (the key's valid-from time), protected by Passphrase. The primary key expires after
	// keyExpiry seconds and the subkey after twice that (0: never).
	sealed class AutocryptTestKeys
	{
		public const string Passphrase = "old secret";
		public static readonly DateTime Created = new DateTime (2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		public static readonly DateTime Signed = Created.AddHours (1);

		public AutocryptTestKeys (string userId, long keyExpiry = 0)
		{
			var random = new SecureRandom ();
			var ed25519 = new Ed25519KeyPairGenerator ();
			var x25519 = new X25519KeyPairGenerator ();

			ed25519.Init (new Ed25519KeyGenerationParameters (random));
			x25519.Init (new X25519KeyGenerationParameters (random));

			// Both key pairs carry Created. Only the self-signatures made through Subpackets carry
			// Signed.
			var primary = new PgpKeyPair (PublicKeyAlgorithmTag.EdDsa_Legacy, ed25519.GenerateKeyPair (), Created);
			var subkey = new PgpKeyPair (PublicKeyAlgorithmTag.ECDH, x25519.GenerateKeyPair (), Created);
			// The true argument asks the generator to protect the secret keys with a SHA-1
			// checksum.
			var generator = new PgpKeyRingGenerator (PgpSignature.PositiveCertification, primary, userId, SymmetricKeyAlgorithmTag.Aes256,
				HashAlgorithmTag.Sha256, Passphrase.ToCharArray (), true, Subpackets (KeyFlags.CertifyOther | KeyFlags.SignData, keyExpiry), null, random);
			generator.AddSubKey (subkey, Subpackets (KeyFlags.EncryptComms, 2 * keyExpiry), null, HashAlgorithmTag.Sha256);

			Secret = generator.GenerateSecretKeyRing ();
			Public = generator.GeneratePublicKeyRing ();
			// The subkey is added after the primary key, so the last public key is the encryption
			// subkey whose fingerprint is exported.
			Fingerprint = Public.GetPublicKeys ().Last ().GetFingerprint ();
			UserId = userId;
		}

		public PgpSecretKeyRing Secret { get; }
		public PgpPublicKeyRing Public { get; }
		public byte[] Fingerprint { get; }
		public string UserId { get; }
		public byte[] KeyData => AutocryptKey.Export (Public, UserId, Fingerprint, Signed);

		public AutocryptKey Key {
			get {
				// The success flag is dropped, so Key is null when the export does not parse.
				AutocryptKey.TryParse (KeyData, out var key);
				return key;
			}
		}

		static PgpSignatureSubpacketVector Subpackets (int flags, long keyExpiry)
		{
			var subpackets = new PgpSignatureSubpacketGenerator ();

			subpackets.SetSignatureCreationTime (false, Signed);
			subpackets.SetKeyFlags (false, flags);
			// With 0 no expiration subpacket is written, so the key never expires.
			if (keyExpiry != 0)
				subpackets.SetKeyExpirationTime (false, keyExpiry);

			return subpackets.Generate ();
		}
	}
}
