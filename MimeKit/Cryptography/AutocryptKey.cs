using System;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;

using MimeKit.Utils;

namespace MimeKit.Cryptography {
	/// <summary>
	/// An Autocrypt key parsed from exactly five packets, holding the primary key, one encryption
	/// subkey and one self-certified User ID, usable only inside a validity window derived from all
	/// of them.
	/// </summary>
	public sealed class AutocryptKey
	{
		/// <summary>
		/// 10 * 1024 - 2560 = 7680 bytes; longer key data is rejected before any parsing.
		/// </summary>
		private const int MaxKeyLength = 10 * 1024 - 2560;
		/// <summary>
		/// The only packet order TryParse accepts; each entry must appear exactly once with nothing
		/// before, between or after.
		/// </summary>
		private static readonly PacketTag[] Packets = { PacketTag.PublicKey, PacketTag.UserId, PacketTag.Signature, PacketTag.PublicSubkey, PacketTag.Signature };
		private readonly DateTime validFrom;
		private readonly DateTime validUntil;

		private AutocryptKey (byte[] keyData, PgpPublicKey primary, PgpPublicKey encryption, string userId, PgpSignature certification, PgpSignature binding)
		{
			KeyData = keyData;
			PrimaryKey = primary;
			EncryptionKey = encryption;
			UserId = userId;
			// The key becomes usable only once every key and signature exists, so the latest
			// creation time wins.
			validFrom = new[] { primary.CreationTime, encryption.CreationTime, certification.CreationTime, binding.CreationTime }.Max ();
			// The earliest expiration wins; with no expirations at all this is DateTime.MaxValue.
			validUntil = new[] { Expiration (primary, certification), Expiration (encryption, binding) }.Min ();
		}

		/// <summary>
		/// A zero expiration subpacket means no expiry. A key expiry counts from the key's creation
		/// and a signature expiry from the signature's; the earlier one applies, e.g. key expiry
		/// 86400 on a key created at T gives T plus one day.
		/// </summary>
		private static DateTime Expiration (PgpPublicKey key, PgpSignature signature)
		{
			var subpackets = signature.GetHashedSubPackets ();
			long seconds = subpackets.GetKeyExpirationTime ();
			var expires = seconds == 0 ? DateTime.MaxValue : key.CreationTime.AddSeconds (seconds);
			seconds = subpackets.GetSignatureExpirationTime ();
			if (seconds != 0 && signature.CreationTime.AddSeconds (seconds) < expires)
				expires = signature.CreationTime.AddSeconds (seconds);
			return expires;
		}

		/// <summary>
		/// Gets the decoded binary Autocrypt key data.
		/// </summary>
		/// <value>The decoded binary key data.</value>
		public ReadOnlyMemory<byte> KeyData {
			get; private set;
		}

		/// <summary>
		/// Gets the primary signing key.
		/// </summary>
		/// <value>The primary signing key.</value>
		public PgpPublicKey PrimaryKey {
			get; private set;
		}

		/// <summary>
		/// Gets the encryption subkey.
		/// </summary>
		/// <value>The encryption subkey.</value>
		public PgpPublicKey EncryptionKey {
			get; private set;
		}

		/// <summary>
		/// Gets the self-certified User ID.
		/// </summary>
		/// <value>The self-certified User ID.</value>
		public string UserId {
			get; private set;
		}

		/// <summary>
		/// Determines whether the key is usable at the specified time.
		/// </summary>
		/// <returns><c>true</c> if the key is usable at the specified time; otherwise, <c>false</c>.</returns>
		/// <param name="time">The time of validation.</param>
		public bool IsUsableAt (DateTimeOffset time)
		{
			var value = time.UtcDateTime;

			// Half-open window: usable at validFrom but no longer at validUntil.
			return value >= validFrom && value < validUntil;
		}

		/// <summary>
		/// Reads one packet header whose tag must equal expected and slices its body. Returns
		/// false, without throwing, on truncated input, a different tag or a length that is
		/// indeterminate, partial or beyond the data. On success index moves past the body.
		/// </summary>
		internal static bool ReadPacket (ReadOnlySpan<byte> data, ref int index, PacketTag expected, out ReadOnlySpan<byte> body)
		{
			body = default;

			if (index >= data.Length)
				return false;

			int meta = data[index++];
			if ((meta & 0x80) == 0)
				return false;

			int width;
			long length = 0;

			// Old-format header: tag in bits 5-2, length type in bits 1-0 giving 1, 2 or 4 length
			// octets; type 3 (indeterminate) is rejected.
			if ((meta & 0x40) == 0) {
				if (((meta >> 2) & 0x0F) != (int) expected || (meta & 0x03) == 0x03)
					return false;
				width = 1 << (meta & 0x03);
			} else {
				// New-format header: tag in bits 5-0 followed by a one-, two- or five-octet
				// length.
				if ((meta & 0x3F) != (int) expected || index == data.Length)
					return false;
				int octet = data[index++];
				if (octet < 192) {
					length = octet;
					width = 0;
				} else if (octet < 224) {
					if (index == data.Length)
						return false;
					// Two-octet length, e.g. octets 197 and 16 give (5 << 8) + 16 + 192 = 1488.
					length = ((octet - 192) << 8) + data[index++] + 192;
					width = 0;
				} else if (octet == 255) {
					width = 4;
				} else {
					// First octets 224 to 254 are partial body lengths and are not accepted.
					return false;
				}
			}

			if (width > data.Length - index)
				return false;

			while (width-- > 0)
				length = length * 256 + data[index++];

			// A four-octet length can reach 2^32 - 1; this check runs before the int casts below,
			// so they cannot overflow.
			if (length > data.Length - index)
				return false;

			body = data.Slice (index, (int) length);
			index = index + (int) length;
			return true;
		}

		/// <summary>
		/// RSA must be 2048 to 8192 bits and may only take the roles its algorithm allows; EdDSA is
		/// accepted only as the primary and ECDH only as the subkey, each on a single curve OID.
		/// </summary>
		static bool SupportedKey (PgpPublicKey key, bool primary)
		{
			switch (key.Algorithm) {
			case PublicKeyAlgorithmTag.RsaGeneral:
				return key.BitStrength >= 2048 && key.BitStrength <= 8192;
			case PublicKeyAlgorithmTag.RsaEncrypt:
				return !primary && key.BitStrength >= 2048 && key.BitStrength <= 8192;
			case PublicKeyAlgorithmTag.RsaSign:
				return primary && key.BitStrength >= 2048 && key.BitStrength <= 8192;
			case PublicKeyAlgorithmTag.EdDsa:
				return primary && key.PublicKeyPacket.Key is EdDsaPublicBcpgKey edDsa && edDsa.CurveOid.Id == "1.3.6.1.4.1.11591.15.1";
			case PublicKeyAlgorithmTag.ECDH:
				return !primary && key.PublicKeyPacket.Key is ECDHPublicBcpgKey ecDh && ecDh.CurveOid.Id == "1.3.6.1.4.1.3029.1.5.1";
			default:
				return false;
			}
		}

		/// <summary>
		/// Both signatures are made by the primary key, so their algorithm must match it. Only
		/// SHA-256/384/512 are accepted. Any critical subpacket outside the listed set rejects the
		/// signature.
		/// </summary>
		static bool SupportedSignature (PgpSignature sig, PgpPublicKey primary, int flags)
		{
			if (sig.KeyAlgorithm != primary.Algorithm)
				return false;

			switch (sig.HashAlgorithm) {
			case HashAlgorithmTag.Sha256:
			case HashAlgorithmTag.Sha384:
			case HashAlgorithmTag.Sha512:
				break;
			default:
				return false;
			}

			var subpackets = sig.GetHashedSubPackets ();
			if (subpackets == null || !subpackets.HasSignatureCreationTime () || !subpackets.IsExportable ())
				return false;

			foreach (var tag in subpackets.GetCriticalTags ()) {
				switch (tag) {
				case SignatureSubpacketTag.CreationTime:
				case SignatureSubpacketTag.ExpireTime:
				case SignatureSubpacketTag.Exportable:
				case SignatureSubpacketTag.KeyExpireTime:
				case SignatureSubpacketTag.KeyFlags:
					break;
				default:
					return false;
				}
			}

			// Absent key flags allow the key; present flags must include at least one requested
			// flag.
			return !subpackets.HasSubpacket (SignatureSubpacketTag.KeyFlags) || (subpackets.GetKeyFlags () & flags) != 0;
		}

		/// <summary>
		/// Tries to parse Autocrypt key data.
		/// </summary>
		/// <returns><c>true</c> if the Autocrypt key data was successfully parsed; otherwise, <c>false</c>.</returns>
		/// <param name="keyData">The key data.</param>
		/// <param name="key">The parsed key.</param>
		public static bool TryParse (ReadOnlyMemory<byte> keyData, [NotNullWhen (true)] out AutocryptKey? key)
		{
			key = null;

			if (keyData.Length == 0 || keyData.Length > MaxKeyLength)
				return false;

			byte[] data = keyData.ToArray ();
			int index = 0;

			foreach (var packet in Packets) {
				if (!ReadPacket (data, ref index, packet, out var body))
					return false;
				// Key and signature bodies must start with version 4; the User ID body is free
				// text.
				if (packet != PacketTag.UserId && (body.IsEmpty || body[0] != 4))
					return false;
			}

			// Trailing bytes after the fifth packet reject the key.
			if (index != data.Length)
				return false;

			try {
				var keyring = new PgpPublicKeyRing (data);
				var primary = keyring.GetPublicKey ();
				// With exactly one subkey, the last key in the ring is that subkey.
				var encryption = keyring.GetPublicKeys ().Last ();
				if (!SupportedKey (primary, true) || !SupportedKey (encryption, false))
					return false;
				// Single throws on zero or several User IDs or signatures; the filter below turns
				// that into false.
				var userId = CharsetUtils.UTF8.GetString (primary.GetRawUserIds ().Single ());
				var certification = primary.GetSignatures ().Single ();
				var binding = encryption.GetSignatures ().Single ();
				if (!certification.IsCertification () || binding.SignatureType != PgpSignature.SubkeyBinding || !SupportedSignature (certification, primary, KeyFlags.SignData) || !SupportedSignature (binding, primary, KeyFlags.EncryptComms))
					return false;

				// Decodes the subkey material here so malformed values fail inside the filtered
				// catch.
				_ = encryption.GetKey ();
				certification.InitVerify (primary);
				binding.InitVerify (primary);
				if (!certification.VerifyCertification (userId, primary) || !binding.VerifyCertification (primary, encryption))
					return false;

				key = new AutocryptKey (data, primary, encryption, userId, certification, binding);
				return true;
			} catch (Exception ex) when (ex is IOException || ex is PgpException || ex is Org.BouncyCastle.Crypto.CryptoException || ex is ArgumentException || ex is InvalidOperationException || ex is ArithmeticException || ex is IndexOutOfRangeException) {
				return false;
			}
		}

		/// <summary>
		/// Exports a self-certified Autocrypt Level-1-compatible advertisement key.
		/// </summary>
		/// <remarks>
		/// The selected encryption subkey must bind to the primary key and be valid
		/// at the specified time. Revocation signatures and direct-key signatures
		/// are not compatible with Autocrypt Level 1, so they are rejected
		/// rather than removed from the exported binary.
		/// </remarks>
		/// <returns>The decoded binary Autocrypt key data.</returns>
		/// <param name="keyRing">The OpenPGP keyring.</param>
		/// <param name="userId">The UTF-8 User ID to self-certify.</param>
		/// <param name="encryptionKeyFingerprint">The fingerprint of the encryption subkey.</param>
		/// <param name="time">The time that the encryption subkey must satisfy.</param>
		public static byte[] Export (PgpPublicKeyRing keyRing, string userId, byte[] encryptionKeyFingerprint, DateTimeOffset time)
		{
			if (keyRing is null)
				throw new ArgumentNullException (nameof (keyRing));

			if (userId is null)
				throw new ArgumentNullException (nameof (userId));

			if (encryptionKeyFingerprint is null)
				throw new ArgumentNullException (nameof (encryptionKeyFingerprint));

			var primary = keyRing.GetPublicKey ();
			// The primary comes from the ring's first key; the fingerprint must select a subkey of
			// the same ring.
			var encryption = keyRing.GetPublicKey (encryptionKeyFingerprint);
			if (encryption is null || encryption.IsMasterKey)
				throw new ArgumentException ("Expected the fingerprint of a subkey in the selected keyring.", nameof (encryptionKeyFingerprint));

			// Export always passes a time, so the exported key must be usable at that moment.
			return FromSelection (primary, encryption, userId, time).KeyData.ToArray ();
		}

		/// <summary>
		/// Builds the five-packet form from the newest self-certification for userId and the newest
		/// subkey binding. A null time skips the usability check.
		/// </summary>
		internal static AutocryptKey FromSelection (PgpPublicKey primary, PgpPublicKey encryption, string userId, DateTimeOffset? time)
		{
			var signatures = primary.GetSignaturesForId (userId) ?? throw new ArgumentException ("User ID not found in the selected keyring.", nameof (userId));

			// A revoked primary or any direct-key signature cannot be preserved
			// by a Level 1 advertisement, and a revoked subkey cannot be encrypted to.
			if (primary.HasRevocation () || encryption.HasRevocation () || primary.GetSignaturesOfType (PgpSignature.DirectKey).Any () || signatures.Any (sig => sig.SignatureType == PgpSignature.CertificationRevocation))
				throw new PgpException ("Cannot strip revocations or direct-key signatures from an Autocrypt advertisement.");

			// The user ID must be self-certified, and the encryption subkey must be
			// bound to the primary key.
			var userIdCertification = signatures.Where (sig => sig.IsCertification () && sig.KeyId == primary.KeyId).OrderByDescending (sig => sig.CreationTime).FirstOrDefault ();
			var subkeyBinding = encryption.GetSignaturesOfType (PgpSignature.SubkeyBinding).OrderByDescending (sig => sig.CreationTime).FirstOrDefault ();
			if (userIdCertification is null || subkeyBinding is null)
				throw new PgpException ("Missing self-certification or subkey binding.");

			using var memory = new MemoryStream ();
			using (var stream = new BcpgOutputStream (memory)) {
				// Autocrypt's direct-key sequence is PublicKey, UserID, Signature, Subkey, Signature.
				primary.PublicKeyPacket.Encode (stream);
				new UserIdPacket (userId).Encode (stream);
				userIdCertification.Encode (stream, true);
				var packet = encryption.PublicKeyPacket;
				// Re-created as a subkey packet so it is written with the PublicSubkey tag that
				// TryParse expects in fourth position.
				new PublicSubkeyPacket (packet.VersionByte, packet.Algorithm, encryption.CreationTime, packet.Key).Encode (stream);
				subkeyBinding.Encode (stream, true);
				stream.Flush ();
			}

			// Read after the packet stream is disposed, so every packet has been written.
			byte[] data = memory.ToArray ();
			// Round-tripping through TryParse applies the same algorithm, signature and
			// verification checks as a received key.
			if (!TryParse (data, out var key))
				throw new PgpException ("The selected keys cannot produce a usable Autocrypt Level 1 advertisement.");

			if (time.HasValue && !key.IsUsableAt (time.Value))
				throw new PgpException ("The selected keys cannot produce a usable Autocrypt Level 1 advertisement.");

			return key;
		}
	}
}
