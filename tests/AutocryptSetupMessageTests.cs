/*
 * Checks the Autocrypt setup message round trip: one account is exported into a message under a
 * generated setup code, and that message is recovered under a new passphrase. xUnit builds a new
 * instance for each test, so every test gets its own message and code from the constructor. Build
 * puts together altered copies from the original's two body parts, which lets each header or part
 * rule be broken one at a time. Argument checks and wrong codes are tested against both Recover
 * and RecoverAsync.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using MimeKit;
using MimeKit.Cryptography;

using Org.BouncyCastle.Bcpg.OpenPgp;

using Xunit;

namespace Tests {
	public class AutocryptSetupMessageTests
	{
		const string Alice = "alice@example.com";
		static readonly AutocryptTestKeys Keys = new AutocryptTestKeys (Alice);
		/// <summary>
		/// The account takes the primary secret key and the last secret key, which is the
		/// encryption subkey, both still locked with the old passphrase.
		/// </summary>
		static readonly AutocryptAccount Account = new AutocryptAccount (Alice, Keys.Key, Keys.Secret.GetSecretKey (), Keys.Secret.GetSecretKeys ().Last (), AutocryptPreference.Mutual);
		static readonly char[] NewPassphrase = "new secret".ToCharArray ();

		readonly MimeMessage message;
		readonly string code;

		public AutocryptSetupMessageTests ()
		{
			message = AutocryptSetupMessage.Create (Account, AutocryptTestKeys.Passphrase.ToCharArray (), out code);
		}

		[Fact]
		public void CreateMakesASelfAddressedSetupMessage ()
		{
			var headers = message.Headers.ToDictionary (header => header.Field, header => header.Value);
			var body = Assert.IsType<Multipart> (message.Body);
			var attachment = Assert.IsType<MimePart> (body[1]);

			// The code is nine groups of four digits joined by hyphens, so it is 44 characters
			// long.
			Assert.Matches (new Regex (@"^\d{4}(-\d{4}){8}$"), code);
			Assert.Equal (Alice, headers["From"]);
			Assert.Equal (Alice, headers["To"]);
			Assert.Equal ("v1", headers["Autocrypt-Setup-Message"]);
			Assert.Equal ("Autocrypt Setup Message", headers["Subject"]);
			Assert.True (body.ContentType.IsMimeType ("Multipart", "Mixed"));
			Assert.Equal (2, body.Count);
			Assert.True (body[0].ContentType.IsMimeType ("text", "plain"));
			Assert.True (attachment.ContentType.IsMimeType ("application", "autocrypt-setup"));
			Assert.Equal (ContentDisposition.Attachment, attachment.ContentDisposition.Disposition);
			Assert.Equal ("autocrypt-setup.asc", attachment.FileName);
			using (var reader = new StreamReader (attachment.Content.Open ()))
				Assert.Contains ("Passphrase-Begin: " + code.Substring (0, 2), reader.ReadToEnd ());
		}

		/// <summary>
		/// Recovery must re-lock every secret key with NewPassphrase, so the old passphrase then
		/// fails with PgpException. The keys must also come back in the same order as the
		/// originals.
		/// </summary>
		static void AssertRecovered (AutocryptSetupMessage result)
		{
			Assert.Equal (Alice, result.Address);
			Assert.Equal (AutocryptPreference.Mutual, result.Preference);
			Assert.Equal (Keys.KeyData, result.Key.KeyData.ToArray ());

			var secrets = result.KeyRing.GetSecretKeys ().ToArray ();
			Assert.Equal (Keys.Secret.GetSecretKeys ().Select (key => key.KeyId), secrets.Select (key => key.KeyId));
			foreach (var secret in secrets) {
				Assert.NotNull (secret.ExtractPrivateKeyUtf8 (NewPassphrase));
				Assert.Throws<PgpException> (() => secret.ExtractPrivateKeyUtf8 (AutocryptTestKeys.Passphrase.ToCharArray ()));
			}
		}

		[Fact]
		public void RecoverGivesBackTheAccount ()
		{
			// The address passed in is matched against the account without regard to letter case.
			AssertRecovered (AutocryptSetupMessage.Recover (message, "Alice@Example.COM", code, NewPassphrase));
		}

		[Fact]
		public async Task RecoverAsyncGivesBackTheAccountEachTime ()
		{
			AssertRecovered (await AutocryptSetupMessage.RecoverAsync (message, Alice, code, NewPassphrase));
			// Recovering twice from the same message must work, so reading the attachment must
			// leave the message usable again.
			AssertRecovered (await AutocryptSetupMessage.RecoverAsync (message, Alice, code, NewPassphrase));
		}

		[Fact]
		public async Task RecoverRefusesAWrongSetupCode ()
		{
			// Index 43 is the last digit of the 44-character code. Flipping it between 0 and 1
			// always gives a different code with valid syntax.
			var wrong = code.Substring (0, 43) + (code[43] == '0' ? '1' : '0');

			Assert.ThrowsAny<PgpException> (() => AutocryptSetupMessage.Recover (message, Alice, wrong, NewPassphrase));
			await Assert.ThrowsAnyAsync<PgpException> (() => AutocryptSetupMessage.RecoverAsync (message, Alice, wrong, NewPassphrase));
		}

		/// <summary>
		/// A null argument leaves that header out. The parts are added in the order given into a
		/// new multipart/mixed body.
		/// </summary>
		MimeMessage Build (string from, string to, string version, params MimeEntity[] parts)
		{
			var copy = new MimeMessage ();
			var body = new Multipart ("mixed");

			if (from != null)
				copy.From.Add (MailboxAddress.Parse (from));
			if (to != null)
				copy.To.Add (MailboxAddress.Parse (to));
			if (version != null)
				copy.Headers.Add (HeaderId.AutocryptSetupMessage, version);
			foreach (var part in parts)
				body.Add (part);
			copy.Body = body;

			return copy;
		}

		[Fact]
		public void RecoverRefusesAMalformedMessage ()
		{
			var parts = Enumerable.Range (0, 2).Select (i => ((Multipart) message.Body)[i]).ToArray ();
			// These cases break one rule each: the attachment is missing, the second part is plain
			// text, the version header is missing, the version is unknown, From is missing, From
			// is another address, and To is another address.
			var cases = new [] {
				Build (Alice, Alice, "v1", parts[0]),
				Build (Alice, Alice, "v1", parts[0], new TextPart ("plain") { Text = "no key" }),
				Build (Alice, Alice, null, parts),
				Build (Alice, Alice, "v2", parts),
				Build (null, Alice, "v1", parts),
				Build ("Mallory <mallory@example.com>", Alice, "v1", parts),
				Build (Alice, "bob@example.com", "v1", parts),
			};

			// A display name, another letter case and spaces around the version are accepted.
			Assert.Equal (Alice, AutocryptSetupMessage.Recover (Build ("Alice <Alice@example.com>", Alice, " v1 ", parts), Alice, code, NewPassphrase).Address);
			foreach (var bad in cases)
				Assert.Throws<FormatException> (() => AutocryptSetupMessage.Recover (bad, Alice, code, NewPassphrase));

			// Each of From, To and the version header is added a second time; a repeated header
			// makes the message malformed.
			foreach (var id in new [] { HeaderId.From, HeaderId.To, HeaderId.AutocryptSetupMessage }) {
				var twice = Build (Alice, Alice, "v1", parts);
				twice.Headers.Add (id, id == HeaderId.AutocryptSetupMessage ? "v1" : Alice);
				Assert.Throws<FormatException> (() => AutocryptSetupMessage.Recover (twice, Alice, code, NewPassphrase));
			}

			// With 100 as the last argument this message is refused as malformed, while 0 is
			// refused as out of range below.
			Assert.Throws<FormatException> (() => AutocryptSetupMessage.Recover (message, Alice, code, NewPassphrase, 100));
		}

		[Fact]
		public async Task NullOrEmptyArgumentsThrow ()
		{
			var passphrase = AutocryptTestKeys.Passphrase.ToCharArray ();

			Assert.Throws<ArgumentNullException> (() => AutocryptSetupMessage.Create (null, passphrase, out _));
			Assert.Throws<ArgumentNullException> (() => AutocryptSetupMessage.Create (Account, null, out _));
			Assert.Throws<ArgumentNullException> (() => AutocryptSetupMessage.Recover (null, Alice, code, NewPassphrase));
			Assert.Throws<ArgumentNullException> (() => AutocryptSetupMessage.Recover (message, null, code, NewPassphrase));
			// A bare local part with no domain is not accepted as the address.
			Assert.Throws<ArgumentException> (() => AutocryptSetupMessage.Recover (message, "alice", code, NewPassphrase));
			Assert.Throws<ArgumentNullException> (() => AutocryptSetupMessage.Recover (message, Alice, null, NewPassphrase));
			Assert.Throws<ArgumentException> (() => AutocryptSetupMessage.Recover (message, Alice, "", NewPassphrase));
			Assert.Throws<ArgumentNullException> (() => AutocryptSetupMessage.Recover (message, Alice, code, null));
			Assert.Throws<ArgumentException> (() => AutocryptSetupMessage.Recover (message, Alice, code, new char[0]));
			Assert.Throws<ArgumentOutOfRangeException> (() => AutocryptSetupMessage.Recover (message, Alice, code, NewPassphrase, 0));
			await Assert.ThrowsAsync<ArgumentNullException> (() => AutocryptSetupMessage.RecoverAsync (message, Alice, null, NewPassphrase));
		}
	}
}
