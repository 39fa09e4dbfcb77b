#nullable enable

using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Bcpg.OpenPgp;

using MimeKit.IO;
using MimeKit.Utils;

namespace MimeKit.Cryptography {
	/// <summary>
	/// An Autocrypt setup transfer containing separate secret signing and encryption keys.
	/// </summary>
	public sealed class AutocryptSetupMessage
	{
		private static readonly PacketTag[] SecretPackets = { PacketTag.SecretKey, PacketTag.UserId, PacketTag.Signature, PacketTag.SecretSubkey, PacketTag.Signature };
		private const string PreferenceHeader = "Autocrypt-Prefer-Encrypt";
		private const int DefaultLimit = 65536;

		/// <summary>
		/// A MemoryStream that zeroes its whole backing array on dispose, including unused
		/// capacity. Used for buffers that hold unprotected key material.
		/// </summary>
		sealed class PlaintextBuffer : MemoryStream
		{
			public PlaintextBuffer (int capacity) : base (capacity)
			{
			}

			protected override void Dispose (bool disposing)
			{
				if (disposing) {
					byte[] buffer = GetBuffer ();

					Array.Clear (buffer, 0, buffer.Length);
				}

				base.Dispose (disposing);
			}
		}

		AutocryptSetupMessage (string address, AutocryptPreference preference, PgpSecretKeyRing keyRing, AutocryptKey key)
		{
			Address = address;
			Preference = preference;
			KeyRing = keyRing;
			Key = key;
		}

		/// <summary>
		/// Get the account address represented by the setup message.
		/// </summary>
		/// <remarks>
		/// Gets the account address represented by the setup message.
		/// </remarks>
		/// <value>The account address.</value>
		public string Address { get; }

		/// <summary>
		/// Get the peer-advertised encryption preference.
		/// </summary>
		/// <remarks>
		/// Gets the peer-advertised encryption preference.
		/// </remarks>
		/// <value>The encryption preference.</value>
		public AutocryptPreference Preference { get; }

		/// <summary>
		/// Get the recovered secret key ring.
		/// </summary>
		/// <remarks>
		/// Gets the recovered secret key ring.
		/// </remarks>
		/// <value>The secret key ring.</value>
		public PgpSecretKeyRing KeyRing { get; }

		/// <summary>
		/// Get the recovered peer key.
		/// </summary>
		/// <remarks>
		/// Gets the recovered peer key.
		/// </remarks>
		/// <value>The peer key.</value>
		public AutocryptKey Key { get; }

		/// <summary>
		/// Re-bases the secret key on the account's minimal public key, then unlocks it with
		/// keyPassphrase and stores it with no protection (Null). The setup-code encryption is then
		/// the only lock, and Unpack requires exactly this unprotected form.
		/// </summary>
		static void WriteSecret (Stream output, PgpSecretKey secret, PgpPublicKey minimal, char[] passphrase, SecureRandom random)
		{
			var replaced = PgpSecretKey.ReplacePublicKey (secret, minimal);
			var encrypted = PgpSecretKey.CopyWithNewPasswordUtf8 (replaced, passphrase, null, SymmetricKeyAlgorithmTag.Null, random);

			encrypted.Encode (output);
		}

		/// <summary>
		/// Create an Autocrypt setup message for the specified account.
		/// </summary>
		/// <remarks>
		/// Creates an Autocrypt setup message for the specified account, containing the account's
		/// secret keys encrypted with a newly generated setup code.
		/// </remarks>
		/// <returns>The setup message.</returns>
		/// <param name="account">The account whose keys are to be enrolled.</param>
		/// <param name="keyPassphrase">The account's secret-key passphrase.</param>
		/// <param name="setupCode">The generated setup code needed to recover the account on another device.</param>
		/// <exception cref="System.ArgumentNullException">
		/// <para><paramref name="account"/> is <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para><paramref name="keyPassphrase"/> is <c>null</c>.</para>
		/// </exception>
		public static MimeMessage Create (AutocryptAccount account, char[] keyPassphrase, out string setupCode)
		{
			if (account is null)
				throw new ArgumentNullException (nameof (account));

			if (keyPassphrase is null)
				throw new ArgumentNullException (nameof (keyPassphrase));

			var random = new SecureRandom ();

			// Nine zero-padded groups of four digits joined by hyphens. A draw of 42 becomes
			// "0042", and nine groups plus eight hyphens give 44 characters, the "numeric9x4"
			// format named below.
			setupCode = string.Join ("-", Enumerable.Range (0, 9).Select (_ => random.Next (10000).ToString ("D4", System.Globalization.CultureInfo.InvariantCulture)));

			// Pre-sized so a payload up to 64 KiB stays in the one array that is zeroed on
			// dispose.
			using (var payload = new PlaintextBuffer (DefaultLimit)) {
				var preference = account.Preference == AutocryptPreference.Mutual ? "mutual" : "nopreference";
				var headers = new Dictionary<string, string> { [PreferenceHeader] = preference };

				// The inner armor carries the preference as an armor header. It is closed, writing
				// its END line, before payload is encrypted below.
				using (var armor = new ArmoredOutputStream (payload, headers, false)) {
					WriteSecret (armor, account.SigningSecretKey!, account.Key.PrimaryKey, keyPassphrase, random);
					WriteSecret (armor, account.EncryptionSecretKey!, account.Key.EncryptionKey, keyPassphrase, random);
				}

				headers.Clear ();
				headers.Add ("Passphrase-Format", "numeric9x4");
				// Puts the first two characters of the setup code in the clear armor header.
				headers.Add ("Passphrase-Begin", setupCode.Substring (0, 2));

				using (var attachment = new MemoryStream ()) {
					using (var armor = new ArmoredOutputStream (attachment, headers, false)) {
						// Integrity protection is on; Recover rejects a transfer without it.
						var generator = new PgpEncryptedDataGenerator (SymmetricKeyAlgorithmTag.Aes256, true, random);
						var passphrase = setupCode.ToCharArray ();

						try {
							generator.AddMethodUtf8 (passphrase, HashAlgorithmTag.Sha256, 224);

							using (var encrypted = generator.Open (armor, new byte[4096])) {
								// Recover expects a literal packet here, either bare or inside one
								// compressed packet.
								using (var literal = new PgpLiteralDataGenerator ().Open (encrypted, PgpLiteralData.Binary, "", payload.Length, DateTime.UtcNow))
									payload.WriteTo (literal);
							}
						} finally {
							Array.Clear (passphrase, 0, passphrase.Length);
						}
					}

					var deliverTo = MailboxAddress.Parse (account.Address);
					var part = new MimePart ("application", "autocrypt-setup") {
						Content = new MimeContent (new MemoryStream (attachment.ToArray (), false), ContentEncoding.Default),
						ContentDisposition = new ContentDisposition (ContentDisposition.Attachment),
						FileName = "autocrypt-setup.asc"
					};

					var message = new MimeMessage ();

					// From and To are the same address; Recover rejects the message unless both
					// match the account.
					message.From.Add (deliverTo);
					message.To.Add (deliverTo);
					message.Subject = "Autocrypt Setup Message";
					message.Headers.Add (HeaderId.AutocryptSetupMessage, "v1");

					// Part order matters: Recover expects the text part first and the setup
					// attachment second.
					var multipart = new Multipart ("mixed");
					multipart.Add (new TextPart ("plain") {
						Text = "Use the setup code from your other device to recover your Autocrypt account. Keep the code separate from this message."
					});
					multipart.Add (part);

					message.Body = multipart;

					return message;
				}
			}
		}

		/// <summary>
		/// Both sides are compared in canonical form; a header that does not parse simply does not
		/// match.
		/// </summary>
		static bool MatchesMailbox (Header header, string address)
		{
			return MailboxAddress.TryParse (header.RawValue, out var mailbox) && AutocryptValue.TryCanonicalize (mailbox.Address, out string? account) && account == address;
		}

		static IMimeContent GetContent (MimeMessage message, string address, string setupCode, char[] newPassphrase, int maxPayloadSize, out string canonical)
		{
			if (message is null)
				throw new ArgumentNullException (nameof (message));

			if (address is null)
				throw new ArgumentNullException (nameof (address));

			if (!AutocryptValue.TryCanonicalize (address, out string? requestedAccount))
				throw new ArgumentException ("Expected an account addr-spec.", nameof (address));

			if (setupCode is null)
				throw new ArgumentNullException (nameof (setupCode));

			if (setupCode.Length == 0)
				throw new ArgumentException ("A setup code is required.", nameof (setupCode));

			if (newPassphrase is null)
				throw new ArgumentNullException (nameof (newPassphrase));

			if (newPassphrase.Length == 0)
				throw new ArgumentException ("A new local key passphrase is required.", nameof (newPassphrase));

			if (maxPayloadSize <= 0)
				throw new ArgumentOutOfRangeException (nameof (maxPayloadSize));

			// Each of these headers may appear only once; a second one throws rather than being
			// ignored.
			Header? from = null, to = null, version = null;

			foreach (var header in message.Headers) {
				switch (header.Id) {
				case HeaderId.From when from is null:
					from = header;
					break;
				case HeaderId.To when to is null:
					to = header;
					break;
				case HeaderId.AutocryptSetupMessage when version is null:
					version = header;
					break;
				case HeaderId.From:
				case HeaderId.To:
				case HeaderId.AutocryptSetupMessage:
					throw new FormatException ("Invalid Autocrypt setup message headers.");
				}
			}

			if (from is not null && MatchesMailbox (from, requestedAccount!) &&
				to is not null && MatchesMailbox (to, requestedAccount!) &&
				version is not null && Encoding.ASCII.GetString (version.RawValue).Trim () == "v1" &&
				message.Body is Multipart multipart && multipart.ContentType.IsMimeType ("multipart", "mixed") && multipart.Count >= 2 &&
				(multipart[0].ContentType.IsMimeType ("text", "plain") || multipart[0].ContentType.IsMimeType ("text", "html") || multipart[0].ContentType.IsMimeType ("multipart", "alternative")) &&
				multipart[1] is MimePart part && part.ContentType.IsMimeType ("application", "autocrypt-setup") &&
				part.Content is not null) {
				// This early rejection applies only to seekable content. Otherwise the limited
				// read in Recover enforces the same bound.
				if (part.Content.Stream is Stream stream && stream.CanSeek && stream.Length > maxPayloadSize)
					throw new FormatException ("Setup attachment exceeds the configured limit.");

				// The canonical form becomes the result's Address, not the caller's string.
				canonical = requestedAccount!;

				return part.Content;
			}

			throw new FormatException ("Expected a self-addressed v1 setup message with a setup attachment.");
		}

		/// <summary>
		/// Fails before any write that would take output past limit; exactly limit bytes is
		/// allowed. Output is rewound afterwards, and the chunk buffer is cleared because it may
		/// hold plaintext.
		/// </summary>
		static void ReadLimited (Stream input, MemoryStream output, int limit, CancellationToken cancellationToken)
		{
			var buffer = new byte[4096];

			try {
				var cancellable = input as ICancellableStream;

				while (true) {
					cancellationToken.ThrowIfCancellationRequested ();

					int nread = cancellable is null ? input.Read (buffer, 0, buffer.Length) : cancellable.Read (buffer, 0, buffer.Length, cancellationToken);

					if (nread == 0)
						break;

					if (output.Length + nread > limit)
						throw new FormatException ("Setup payload exceeds the configured limit.");

					output.Write (buffer, 0, nread);
				}

				output.Position = 0;
			} finally {
				Array.Clear (buffer, 0, buffer.Length);
			}
		}

		/// <summary>
		/// Returns a stream over the BEGIN line through the matching END line; text after END is
		/// ignored. Trailing CR and LF are stripped before comparing, so CRLF and LF both match.
		/// With allowPreamble false, the first line must be BEGIN. The scan uses Length, not
		/// Position.
		/// </summary>
		static ArmoredInputStream OpenArmor (MemoryStream input, string label, bool allowPreamble)
		{
			var bytes = input.GetBuffer ().AsSpan (0, (int) input.Length);
			var begin = Encoding.ASCII.GetBytes ("-----BEGIN PGP " + label + "-----");
			var end = Encoding.ASCII.GetBytes ("-----END PGP " + label + "-----");
			int offset = -1;

			for (int current = 0; current < bytes.Length;) {
				int length = bytes.Slice (current).IndexOf ((byte) '\n');

				// A last line with no newline runs to the end of the buffer.
				length = length < 0 ? bytes.Length - current : length + 1;

				int contentEnd = current + length;

				while (contentEnd > current && contentEnd - 1 is var index && (bytes[index] == '\r' || bytes[index] == '\n'))
					contentEnd--;

				var line = bytes.Slice (current, contentEnd - current);

				if (offset == -1) {
					if (line.SequenceEqual (begin))
						offset = current;
					else if (!allowPreamble)
						break;
				} else if (line.SequenceEqual (end)) {
					return new ArmoredInputStream (new MemoryStream (input.GetBuffer (), offset, current + length - offset, false));
				}

				current += length;
			}

			throw new FormatException ("Missing or incomplete OpenPGP armor.");
		}

		static SymmetricKeyEncSessionPacket ReadSessionPacket (MemoryStream binary)
		{
			var bytes = binary.GetBuffer ().AsSpan (0, (int) binary.Length);
			int offset = 0;

			// Byte-level check before BouncyCastle parses anything: version 4, AES-128 or AES-256,
			// iterated and salted S2K, and a new-format integrity-protected data packet right
			// after. The body is 13 bytes with no wrapped key (version, algorithm, S2K type, hash,
			// 8-byte salt, count). With a wrapped AES-128 or AES-256 key it is 13 + 17 = 30 or 13
			// + 33 = 46.
			if (!AutocryptKey.ReadPacket (bytes, ref offset, PacketTag.SymmetricKeyEncryptedSessionKey, out var session) ||
				!(session.Length == 13 || session.Length == 30 || session.Length == 46) ||
				session[0] != 4 || (session[1] != 7 && session[1] != 9) ||
				session[2] != 3 || offset >= bytes.Length || bytes[offset] != 210)
				throw new FormatException ("Expected salted, iterated AES encryption with integrity protection.");

			// Parses a separate read-only view, so the caller's stream stays at the start for the
			// full decryption.
			using (var reader = new MemoryStream (binary.GetBuffer (), 0, (int) binary.Length, false))
			using (var packets = new BcpgInputStream (reader)) {
				var skesk = (SymmetricKeyEncSessionPacket) packets.ReadPacket ();

				if (!(packets.ReadPacket () is SymmetricEncIntegrityPacket protection) || protection.Version != 1)
					throw new FormatException ("Expected a version 1 integrity-protected packet.");

				return skesk;
			}
		}

		/// <summary>
		/// The packet checks only show how the session key is wrapped. The algorithm that actually
		/// decrypted the payload is inside the wrapped key, so this unwraps it with the setup-code
		/// key and requires AES. With no wrapped key, the S2K output is itself the session key for
		/// the AES algorithm already checked, so there is nothing more to check.
		/// </summary>
		static void CheckPayloadAlgorithm (SymmetricKeyEncSessionPacket skesk, char[] chars)
		{
			var secretKeyData = skesk.GetSecKeyData ();

			if (secretKeyData is null || secretKeyData.Length == 0)
				return;

			var key = PgpUtilities.MakeKeyFromPassPhraseUtf8 (skesk.EncAlgorithm, skesk.S2k, chars);
			var cipher = Org.BouncyCastle.Security.CipherUtilities.GetCipher ("AES/CFB/NoPadding");
			// OpenPGP unwraps an encrypted session key in CFB mode with an all-zero IV.
			cipher.Init (false, new ParametersWithIV (key, new byte[16]));

			var payload = cipher.DoFinal (secretKeyData);

			try {
				// The unwrapped blob is one algorithm byte and then the key: 1 + 16 = 17 bytes for
				// AES-128, 1 + 32 = 33 for AES-256.
				if (!((payload[0] == (int) SymmetricKeyAlgorithmTag.Aes128 && payload.Length == 17) ||
					(payload[0] == (int) SymmetricKeyAlgorithmTag.Aes256 && payload.Length == 33)))
					throw new FormatException ("Expected an AES-128 or AES-256 setup payload.");
			} finally {
				Array.Clear (payload, 0, payload.Length);
			}
		}

		static void Decrypt (MemoryStream attachment, string setupCode, MemoryStream plaintext, int limit, CancellationToken cancellationToken)
		{
			using (var armored = OpenArmor (attachment, "MESSAGE", true))
			using (var encrypted = new MemoryStream ()) {
				ReadLimited (armored, encrypted, limit, cancellationToken);

				var skesk = ReadSessionPacket (encrypted);

				using (var input = new BcpgInputStream (encrypted)) {
					var dataList = new PgpEncryptedDataList (input);

					if (dataList.Count != 1 || !(dataList[0] is PgpPbeEncryptedData data) || !data.IsIntegrityProtected ())
						throw new FormatException ("Expected one passphrase-protected session.");

					var passphrase = setupCode.ToCharArray ();

					try {
						using (var stream = data.GetDataStreamUtf8 (passphrase)) {
							ReadLimited (stream, plaintext, limit, cancellationToken);

							// The integrity check can only run once the whole plaintext has been
							// read, so it must come after ReadLimited.
							if (!data.Verify ())
								throw new PgpException ("Setup message integrity check failed.");

							if (input.NextPacketTag () >= 0)
								throw new FormatException ("Unexpected packet after encrypted setup data.");

							// Runs after Verify, while the passphrase copy is still uncleared.
							CheckPayloadAlgorithm (skesk, passphrase);
						}
					} finally {
						Array.Clear (passphrase, 0, passphrase.Length);
					}
				}
			}
		}

		static void ReadLiteral (BcpgInputStream packets, MemoryStream output, int limit, CancellationToken cancellationToken)
		{
			if (packets.NextPacketTag () != PacketTag.LiteralData)
				throw new FormatException ("Expected an OpenPGP literal data packet.");

			var literal = new PgpLiteralData (packets);

			ReadLimited (literal.GetInputStream (), output, limit, cancellationToken);

			if (packets.NextPacketTag () >= 0)
				throw new FormatException ("Unexpected packet after setup literal data.");
		}

		static AutocryptSetupMessage Unpack (string address, string setupCode, char[] newPassphrase, MemoryStream attachment, int limit, CancellationToken cancellationToken)
		{
			// Each stage (decrypted data, literal contents, key ring) gets its own limit and its
			// own zeroed buffer.
			using (var decrypted = new PlaintextBuffer (Math.Min (limit, DefaultLimit))) {
				Decrypt (attachment, setupCode, decrypted, limit, cancellationToken);

				using (var input = new BcpgInputStream (decrypted))
				using (var keyBlock = new PlaintextBuffer (Math.Min (limit, DefaultLimit))) {
					// Create writes no compression, but one compressed packet around the literal
					// is accepted.
					if (input.NextPacketTag () == PacketTag.CompressedData) {
						var compressed = new PgpCompressedData (input);

						using (var compressedStream = compressed.GetDataStream (limit))
						using (var packets = new BcpgInputStream (compressedStream)) {
							ReadLiteral (packets, keyBlock, limit, cancellationToken);

							if (input.NextPacketTag () >= 0)
								throw new FormatException ("Unexpected packet after compressed setup data.");
						}
					} else {
						ReadLiteral (input, keyBlock, limit, cancellationToken);
					}

					using (var reader = OpenArmor (keyBlock, "PRIVATE KEY BLOCK", false)) {
						var preference = AutocryptPreference.NoPreference;
						bool sawPreference = false;

						// A missing header or any value other than "mutual" (case-insensitive)
						// gives NoPreference; a repeated header fails.
						if (reader.GetArmorHeaders () is string[] headers)
							foreach (string header in headers)
								if (header.StartsWith (PreferenceHeader + ":", StringComparison.OrdinalIgnoreCase)) {
									if (sawPreference)
										throw new FormatException ("Duplicate setup encryption preference.");

									sawPreference = true;

									if (header.Substring (PreferenceHeader.Length + 1).Trim ().Equals ("mutual", StringComparison.OrdinalIgnoreCase))
										preference = AutocryptPreference.Mutual;
								}

						using (var ring = new PlaintextBuffer (Math.Min (limit, DefaultLimit))) {
							ReadLimited (reader, ring, limit, cancellationToken);

							var bytes = ring.GetBuffer ().AsSpan (0, (int) ring.Length);
							int offset = 0;

							// Requires exactly one primary key, one user ID, its signature, one
							// subkey and its binding signature, in that order. Every packet except
							// the user ID must have version byte 4, and nothing may follow.
							foreach (var expected in SecretPackets) {
								if (!AutocryptKey.ReadPacket (bytes, ref offset, expected, out var body) ||
									(expected != PacketTag.UserId && (body.IsEmpty || body[0] != 4)))
									throw new FormatException ("Expected a minimal version 4 transferable secret key.");
							}

							if (offset != bytes.Length)
								throw new FormatException ("Unexpected data in the transferable secret key.");

							var keyRing = new PgpSecretKeyRing (ring);
							var signing = keyRing.GetSecretKey ();
							// Given that layout, the first key is the primary signing key and the
							// last is the single subkey.
							var encryption = keyRing.GetSecretKeys ().Last ();

							// Both keys must hold private material and be unprotected, as
							// WriteSecret writes them.
							if (signing.IsPrivateKeyEmpty || encryption.IsPrivateKeyEmpty ||
								signing.KeyEncryptionAlgorithm != SymmetricKeyAlgorithmTag.Null ||
								encryption.KeyEncryptionAlgorithm != SymmetricKeyAlgorithmTag.Null)
								throw new FormatException ("Expected two secret keys unlocked by the setup code.");

							var peer = AutocryptKey.FromSelection (signing.PublicKey, encryption.PublicKey, signing.UserIds.Single (), null);
							var random = new SecureRandom ();
							// UTF-8 bytes of the new passphrase, cleared once both keys are
							// re-encrypted.
							var passphrase = CharsetUtils.UTF8.GetBytes (newPassphrase);

							try {
								// Re-encrypt both secret keys with the new local passphrase.
								foreach (var secret in new [] { signing, encryption }) {
									// The old passphrase is empty because the keys arrive
									// unprotected. InsertSecretKey returns a new ring in which the
									// key with the same ID is replaced.
									var updated = PgpSecretKey.CopyWithNewPasswordRaw (secret, Array.Empty<byte> (), passphrase, SymmetricKeyAlgorithmTag.Aes256, random);
									keyRing = PgpSecretKeyRing.InsertSecretKey (keyRing, updated);
								}
							} finally {
								Array.Clear (passphrase, 0, passphrase.Length);
							}

							return new AutocryptSetupMessage (address, preference, keyRing, peer);
						}
					}
				}
			}
		}

		/// <summary>
		/// Recover an account from an Autocrypt setup message.
		/// </summary>
		/// <remarks>
		/// <para>Recovers an account from an Autocrypt setup message.</para>
		/// <para>The destroyable setup code must have been obtained out of band and is not the
		/// new local passphrase.</para>
		/// </remarks>
		/// <returns>The recovered setup message.</returns>
		/// <param name="message">The message containing the setup transfer.</param>
		/// <param name="address">The account address expected to own the recovered keys.</param>
		/// <param name="setupCode">The destroyable setup code.</param>
		/// <param name="newPassphrase">The new local account key passphrase.</param>
		/// <param name="maxPayloadSize">
		/// The maximum accepted setup attachment, armored key data, and each phase's decrypted or decompressed plaintext.
		/// </param>
		/// <param name="cancellationToken">The optional cancellation token.</param>
		/// <exception cref="System.ArgumentNullException">
		/// <para><paramref name="message"/> is <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para><paramref name="address"/> is <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para><paramref name="setupCode"/> is <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para><paramref name="newPassphrase"/> is <c>null</c>.</para>
		/// </exception>
		/// <exception cref="System.ArgumentException">
		/// <para><paramref name="address"/> is not an addr-spec.</para>
		/// <para>-or-</para>
		/// <para><paramref name="setupCode"/> is empty.</para>
		/// <para>-or-</para>
		/// <para><paramref name="newPassphrase"/> is empty.</para>
		/// </exception>
		/// <exception cref="System.ArgumentOutOfRangeException">
		/// <paramref name="maxPayloadSize"/> is not positive.
		/// </exception>
		/// <exception cref="System.FormatException">
		/// The message is not a valid Autocrypt setup transfer.
		/// </exception>
		/// <exception cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpException">
		/// The OpenPGP payload could not be decrypted or integrity-checked.
		/// </exception>
		/// <exception cref="System.OperationCanceledException">
		/// The operation was canceled.
		/// </exception>
		public static AutocryptSetupMessage Recover (MimeMessage message, string address, string setupCode, char[] newPassphrase, int maxPayloadSize = DefaultLimit, CancellationToken cancellationToken = default)
		{
			var content = GetContent (message, address, setupCode, newPassphrase, maxPayloadSize, out string canonical);

			// Argument and header checks come first, so bad input throws its own exception even
			// when cancellation was already requested.
			cancellationToken.ThrowIfCancellationRequested ();

			using (var input = content.Open ()) {
				using (var attachment = new MemoryStream ()) {
					ReadLimited (input, attachment, maxPayloadSize, cancellationToken);
					return Unpack (canonical, setupCode, newPassphrase, attachment, maxPayloadSize, cancellationToken);
				}
			}
		}

		/// <summary>
		/// Recover an account from an Autocrypt setup message asynchronously.
		/// </summary>
		/// <remarks>
		/// <para>Recovers an account from an Autocrypt setup message asynchronously.</para>
		/// <para>The destroyable setup code must have been obtained out of band and is not the
		/// new local passphrase.</para>
		/// </remarks>
		/// <returns>The recovered setup message.</returns>
		/// <param name="message">The message containing the setup transfer.</param>
		/// <param name="address">The account address expected to own the recovered keys.</param>
		/// <param name="setupCode">The destroyable setup code.</param>
		/// <param name="newPassphrase">The new local account key passphrase.</param>
		/// <param name="maxPayloadSize">
		/// The maximum accepted setup attachment, armored key data, and each phase's decrypted or decompressed plaintext.
		/// </param>
		/// <param name="cancellationToken">The optional cancellation token.</param>
		/// <exception cref="System.ArgumentNullException">
		/// <para><paramref name="message"/> is <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para><paramref name="address"/> is <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para><paramref name="setupCode"/> is <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para><paramref name="newPassphrase"/> is <c>null</c>.</para>
		/// </exception>
		/// <exception cref="System.ArgumentException">
		/// <para><paramref name="address"/> is not an addr-spec.</para>
		/// <para>-or-</para>
		/// <para><paramref name="setupCode"/> is empty.</para>
		/// <para>-or-</para>
		/// <para><paramref name="newPassphrase"/> is empty.</para>
		/// </exception>
		/// <exception cref="System.ArgumentOutOfRangeException">
		/// <paramref name="maxPayloadSize"/> is not positive.
		/// </exception>
		/// <exception cref="System.FormatException">
		/// The message is not a valid Autocrypt setup transfer.
		/// </exception>
		/// <exception cref="Org.BouncyCastle.Bcpg.OpenPgp.PgpException">
		/// The OpenPGP payload could not be decrypted or integrity-checked.
		/// </exception>
		/// <exception cref="System.OperationCanceledException">
		/// The operation was canceled.
		/// </exception>
		public static async Task<AutocryptSetupMessage> RecoverAsync (MimeMessage message, string address, string setupCode, char[] newPassphrase, int maxPayloadSize = DefaultLimit, CancellationToken cancellationToken = default)
		{
			var content = GetContent (message, address, setupCode, newPassphrase, maxPayloadSize, out string canonical);

			cancellationToken.ThrowIfCancellationRequested ();

			using (var input = content.Open ()) {
				using (var attachment = new MemoryStream ()) {
					var buffer = new byte[4096];
					int nread;

					// Applies the same bound as ReadLimited, but reads asynchronously; Unpack
					// still runs synchronously. No rewind is needed because Unpack reads the
					// attachment by buffer and length.
					while ((nread = await input.ReadAsync (buffer, 0, buffer.Length, cancellationToken).ConfigureAwait (false)) > 0) {
						if (attachment.Length + nread > maxPayloadSize)
							throw new FormatException ("Setup payload exceeds the configured limit.");

						attachment.Write (buffer, 0, nread);
					}

					return Unpack (canonical, setupCode, newPassphrase, attachment, maxPayloadSize, cancellationToken);
				}
			}
		}
	}
}
