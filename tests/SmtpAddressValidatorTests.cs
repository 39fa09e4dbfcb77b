/*
 * Exercises the SMTP address checks on raw strings and on parsed MailboxAddress values, the error
 * code reported for each kind of failure, and the two opt-in options, one for a quoted ISO-2022-JP
 * local part and one for length limits. Also covers how MailboxAddress.Parse normalizes display
 * names and which inputs it rejects with FormatException.
 */
using System;
using System.Text;

using MimeKit;
using MimeKit.Utils;

using Xunit;

namespace Tests {
	public class SmtpAddressValidatorTests
	{
		[Fact]
		public void ValidatesAString ()
		{
			Assert.True (SmtpAddressValidator.IsValid ("user.name+tag@example.com"));
			Assert.False (SmtpAddressValidator.IsValid ("user@@example.com"));
		}

		[Fact]
		public void ValidatesAParsedMailbox ()
		{
			// The display name is quoted because it holds a comma, and a CRLF plus a space sit
			// between it and the angle address.
			var mailbox = MailboxAddress.Parse ("\"Doe, Jane\"\r\n <jane@example.com> ");

			Assert.Equal ("Doe, Jane", mailbox.Name);
			Assert.True (SmtpAddressValidator.TryValidate (mailbox, out var error));
			Assert.Equal (SmtpAddressError.None, error);
			// ToString quotes the name again for its comma and drops the folded whitespace from
			// the parsed input.
			Assert.Equal ("\"Doe, Jane\" <jane@example.com>", mailbox.ToString ());
			// The constructor accepts a non-ASCII local part, but the validator still rejects it.
			Assert.False (SmtpAddressValidator.IsValid (new MailboxAddress ("Jane", "jané@example.com")));
		}

		[Theory]
		[InlineData ("a@b.example", SmtpAddressError.None)]
		[InlineData ("\"quoted local\"@example.com", SmtpAddressError.None)]
		[InlineData ("user@[192.168.0.1]", SmtpAddressError.None)]
		[InlineData ("user@[IPv6:2001:db8::1]", SmtpAddressError.None)]
		[InlineData ("user@[256.0.0.1]", SmtpAddressError.Syntax)]
		[InlineData (".user@example.com", SmtpAddressError.Syntax)]
		[InlineData ("user@-example.com", SmtpAddressError.Syntax)]
		[InlineData ("user", SmtpAddressError.Syntax)]
		[InlineData ("üser@example.com", SmtpAddressError.NonAscii)]
		[InlineData ("user@exämple.com", SmtpAddressError.NonAscii)]
		public void ReportsEachError (string address, SmtpAddressError expected)
		{
			// TryValidate returns true exactly when the reported error is None, so each row checks
			// both outputs.
			Assert.Equal (expected == SmtpAddressError.None, SmtpAddressValidator.TryValidate (address, out var error));
			Assert.Equal (expected, error);
		}

		[Fact]
		public void AcceptsIso2022JpOnlyWhenAllowed ()
		{
			const string address = "\"\u001b$B$3$s\u001b(B\"@example.jp";

			// Without the option, the escape characters in the quoted local part make the address
			// invalid.
			Assert.False (SmtpAddressValidator.IsValid (address));
			Assert.True (SmtpAddressValidator.IsValid (address, SmtpAddressValidationOptions.AllowIso2022JpLocalPart));
			// a JIS X 0208 run left open at the closing quote
			Assert.False (SmtpAddressValidator.IsValid ("\"\u001b$B$3\"@example.jp", SmtpAddressValidationOptions.AllowIso2022JpLocalPart));
		}

		[Fact]
		public void EnforcesLengthLimitsOnlyWhenAsked ()
		{
			// 63 is the longest label the cases build on; adding one more d makes a 64-character
			// label.
			var label = new string ('d', 63);
			// The domain case joins four 63-character labels and com with four dots, 259
			// characters, and the last case is 64 + 1 + 195 = 260 characters even though its local
			// part and domain each pass on their own.
			var cases = new (string Address, SmtpAddressError Error) [] {
				(new string ('a', 64) + "@example.com", SmtpAddressError.None),
				(new string ('a', 65) + "@example.com", SmtpAddressError.LocalPartTooLong),
				("a@" + label + "d.com", SmtpAddressError.LabelTooLong),
				("a@" + string.Join (".", label, label, label, label, "com"), SmtpAddressError.DomainTooLong),
				(new string ('a', 64) + "@" + string.Join (".", label, label, label, "com"), SmtpAddressError.AddressTooLong),
			};

			foreach (var (address, expected) in cases) {
				// Every case is valid by default, so each error below comes only from
				// EnforceLengthLimits.
				Assert.True (SmtpAddressValidator.IsValid (address));
				SmtpAddressValidator.TryValidate (address, SmtpAddressValidationOptions.EnforceLengthLimits, out var error);
				Assert.Equal (expected, error);
			}
		}

		[Fact]
		public void ParsesAndRejectsMailboxes ()
		{
			// A double space and a CRLF followed by a tab inside the name each fold to one space.
			var mailbox = MailboxAddress.Parse ("Jane  Q\r\n\tDoe <jane@example.com>");

			Assert.Equal ("Jane Q Doe", mailbox.Name);
			Assert.Equal ("Jane Q Doe <jane@example.com>", mailbox.ToString ());
			// The whitespace around a bare address is dropped, and with no name ToString gives
			// just the address.
			Assert.Equal ("bob@example.com", MailboxAddress.Parse (" bob@example.com ").ToString ());
			Assert.True (MailboxAddress.TryParse (Encoding.UTF8.GetBytes ("Bob <bob@example.com>"), out mailbox));
			Assert.Equal ("bob@example.com", mailbox.Address);

			Assert.Throws<FormatException> (() => MailboxAddress.Parse ("a@example.com, b@example.com"));
			Assert.Throws<FormatException> (() => MailboxAddress.Parse ("Jane <not an address>"));
			// An unquoted comma in the display name makes the input read as more than one mailbox,
			// so it is rejected like the two-address case above.
			Assert.Throws<FormatException> (() => MailboxAddress.Parse ("Jane, Doe <jane@example.com>"));
			Assert.False (MailboxAddress.TryParse (new byte[] { 0x62, 0xFF, 0x40, 0x63 }, out _));
			Assert.Throws<ArgumentNullException> (() => SmtpAddressValidator.IsValid ((string) null));
		}

	}
}
