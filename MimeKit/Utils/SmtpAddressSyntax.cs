using System;

namespace MimeKit.Utils {
	/// <summary>
	/// US-ASCII and raw UTF-8 address syntax checks per
	/// <a href="https://datatracker.ietf.org/doc/html/rfc5321">RFC 5321</a> and
	/// <a href="https://datatracker.ietf.org/doc/html/rfc5322">RFC 5322</a>, plus
	/// the ISO-2022-JP quoted-string extension from
	/// <a href="https://datatracker.ietf.org/doc/html/rfc1468">RFC 1468</a>. These
	/// helpers cannot fail on non-ASCII bytes, so they are safe to run before
	/// IDNA and UTS #46 processing.
	/// </summary>
	static class SmtpAddressSyntax
	{
		enum Iso2022JpMode {
			Ascii,
			JisRoman,
			JisX0208,
		}

		const char Escape = (char) 0x1B;

		/// <summary>
		/// Ensures the local-part and domain are syntactically valid.
		/// </summary>
		/// <remarks>
		/// Simply checks the local-part and domain to ensure that they are syntactically valid.
		/// </remarks>
		/// <returns><c>true</c> if the addr-spec is syntactically valid; otherwise, <c>false</c>.</returns>
		/// <param name="address">The address.</param>
		/// <param name="allowIso2022Jp">True to permit ISO-2022-JP escape sequences inside a quoted-string.</param>
		/// <param name="localPartALabel">Set to <c>true</c> when the local-part contains an exact A-label.</param>
		/// <param name="domainALabel">Set to <c>true</c> when the domain contains an exact A-label.</param>
		/// <param name="domainIndex">Start index of the domain in <paramref name="address"/>; -1 if missing.</param>
		internal static bool ValidateSyntax (string address, bool allowIso2022Jp, out bool localPartALabel, out bool domainALabel, out int domainIndex)
		{
			int index = 0;

			localPartALabel = false;
			domainALabel = false;
			domainIndex = -1;

			// A leading '"' selects the quoted-string form of the local-part; anything else must
			// be a dot-atom.
			if (address.Length > 0 && address[0] == '"') {
				if (allowIso2022Jp ? !SkipIso2022JpQuotedString (address, ref index) : !SkipQuotedString (address, ref index))
					return false;
			} else {
				if (!SkipDotString (address, ref index, ref localPartALabel))
					return false;
			}

			if (index >= address.Length || address[index] != '@')
				return false;

			// domainIndex points just past '@', so it is set even when the domain then fails to
			// parse.
			domainIndex = ++index;

			// '[' selects an address literal rather than a domain name.
			if (index < address.Length && address[index] == '[') {
				if (!SkipAddressLiteral (address, ref index))
					return false;
			} else if (!SkipDomain (address, ref index, ref domainALabel)) {
				return false;
			}

			// Any trailing text after a valid domain or literal makes the whole address invalid.
			return index == address.Length;
		}

		internal static bool IsAsciiLetter (char c)
			=> c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z';

		internal static bool IsAsciiLetterOrDigit (char c)
			=> c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c >= '0' && c <= '9';

		internal static bool IsHexDigit (char c)
			=> c >= '0' && c <= '9' || c >= 'A' && c <= 'F' || c >= 'a' && c <= 'f';

		/// <summary>
		/// Checks whether <paramref name="c"/> is an <a href="https://datatracker.ietf.org/doc/html/rfc2822">RFC 2822</a>
		/// atext character.
		/// </summary>
		/// <remarks>
		/// Treats every character with a value of 0x80 or above as atext, in the manner of the
		/// <c>UTF8-non-ascii</c> extension in
		/// <a href="https://datatracker.ietf.org/doc/html/rfc6531#section-3.3">RFC 6531 section 3.3</a>.
		/// </remarks>
		internal static bool IsAtext (char c)
		{
			if (c >= 0x80 || IsAsciiLetterOrDigit (c))
				return true;

			// .. otherwise, it's atext if it's a special that's allowed in atext..
			// atext   =    ALPHA / DIGIT /    ; Any character except controls
			//              "!" / "#" /        ;  SP, and specials.
			//              "$" / "%" /        ;  Used for atoms
			//              "&" / "'" /
			//              "*" / "+" /
			//              "-" / "/" /
			//              "=" / "?" /
			//              "^" / "_" /
			//              "`" / "{" /
			//              "|" / "}" /
			//              "~"
			switch (c) {
			case '!': case '#':
			case '$': case '%':
			case '&': case '\'':
			case '*': case '+':
			case '-': case '/':
			case '=': case '?':
			case '^': case '_':
			case '`': case '{':
			case '|': case '}':
			case '~':
				return true;
			default:
				return false;
			}
		}

		internal static bool HasAcePrefix (string text, int startIndex, int endIndex)
		{
			// Only the first four chars are compared case-insensitively, so a bare "xn--" label
			// counts as an A-label prefix.
			if (endIndex - startIndex >= 4)
				return (text[startIndex] == 'x' || text[startIndex] == 'X') && (text[startIndex + 1] == 'n' || text[startIndex + 1] == 'N') && text[startIndex + 2] == '-' && text[startIndex + 3] == '-';

			return false;
		}

		internal static bool SkipDotString (string text, ref int index, ref bool alabel)
		{
			int start;

			do {
				start = index;

				while (index < text.Length && IsAtext (text[index]))
					index++;

				// Empty atoms fail, so a leading dot, trailing dot or ".." makes the dot-string
				// invalid.
				if (index == start)
					return false;

				if (HasAcePrefix (text, start, index))
					alabel = true;

				if (index >= text.Length || text[index] != '.')
					break;

				index++;
			} while (true);

			return true;
		}

		internal static bool SkipQuotedString (string text, ref int index)
		{
			index++;

			while (index < text.Length) {
				char c = text[index++];

				if (c == '"')
					return true;

				// A backslash escapes exactly one printable ASCII char; a backslash at the end of
				// the text fails.
				if (c == '\\') {
					// quoted-char: 0x20-0x7E
					if (index >= text.Length || text[index] < 0x20 || text[index] > 0x7E)
						return false;

					index++;
				} else if (c < 0x20 || c == 0x7F) {
					return false;
				}
			}

			return false;
		}

		static bool SkipIso2022JpQuotedString (string text, ref int index)
		{
			var mode = Iso2022JpMode.Ascii;
			int cellIndex = 0;
			char c;

			index++;

			while (index < text.Length) {
				c = text[index++];

				if (c == '"')
					return mode == Iso2022JpMode.Ascii;

				if (c == Escape) {
					// escape sequences cannot split a multi-byte character
					if (cellIndex != 0 || !SkipIso2022JpEscapeSequence (text, ref index, ref mode))
						return false;
				} else {
					if (c == '\\') {
						if (index >= text.Length || text[index] < 0x20 || text[index] > 0x7E)
							return false;

						c = text[index++];
					} else if (c < 0x20 || c == 0x7F) {
						return false;
					}

					// JIS X 0208 cells must be 0x21-0x7E byte pairs.
					if (mode == Iso2022JpMode.JisX0208) {
						if (c < 0x21 || c > 0x7E)
							return false;

						// Toggles between first and second byte of a cell, so an odd count of
						// bytes leaves it at 1.
						cellIndex ^= 1;
					} else if (mode == Iso2022JpMode.JisRoman && c >= 0x80) {
						// JIS X 0201 Roman is a 7-bit character set.
						return false;
					}
				}
			}

			return false;
		}

		static bool SkipIso2022JpEscapeSequence (string text, ref int index, ref Iso2022JpMode mode)
		{
			// Every accepted escape sequence is two chars after ESC; fewer remaining chars fail.
			if (index + 1 >= text.Length)
				return false;

			if (text[index] == '(' && text[index + 1] == 'B')
				mode = Iso2022JpMode.Ascii;
			else if (text[index] == '(' && text[index + 1] == 'J')
				mode = Iso2022JpMode.JisRoman;
			else if (text[index] == '$' && (text[index + 1] == '@' || text[index + 1] == 'B'))
				mode = Iso2022JpMode.JisX0208;
			else
				return false;

			index += 2;
			return true;
		}

		// RFC 1034 preferred-name / RFC 5321 sub-domain, plus RFC 6531 UTF8-non-ascii.
		// RFC 5321 SMTP sub-domain additionally requires the last character to be a let-dig;
		// RFC 1034 preferred-name and RFC 6531 U-label allow a label to end in any letter,
		// digit, or UTF8-non-ascii octet.
		internal static bool SkipDomain (string text, ref int index, ref bool alabel)
		{
			int start;

			do {
				start = index;

				// Labels consist of letters, digits, '-' and any char of 0x80 or above; '_' or
				// other ASCII ends the label.
				while (index < text.Length && (text[index] >= 0x80 || text[index] == '-' || IsAsciiLetterOrDigit (text[index])))
					index++;

				// Rejects empty labels and labels starting or ending with '-'.
				if (index == start || text[start] == '-' || text[index - 1] == '-')
					return false;

				if (HasAcePrefix (text, start, index))
					alabel = true;

				if (index >= text.Length || text[index] != '.')
					break;

				index++;
			} while (true);

			return true;
		}

		internal static bool SkipAddressLiteral (string text, ref int index)
		{
			int startIndex = index + 1, endIndex;
			bool success;

			// The literal ends at the first ']' found; any text after it is left for the caller's
			// end-of-address check.
			if ((endIndex = text.IndexOf (']', startIndex)) == -1)
				return false;

			// index now points past ']', so index - 1 is the ']' position used as the end of
			// content below.
			index = endIndex + 1;

			// IPv6 address literal
			if (endIndex - startIndex >= 5 && string.Compare (text, startIndex, "IPv6:", 0, 5, StringComparison.OrdinalIgnoreCase) == 0) {
				success = IsIPv6Address (text, startIndex + 5, endIndex);
			} else if ((endIndex = text.IndexOf (':', startIndex, endIndex - startIndex)) != -1) {
				success = IsGeneralAddressLiteral (text, startIndex, endIndex, index - 1);
			} else {
				// assume it is an IPv4 address literal
				success = IsIPv4Address (text, startIndex, index - 1);
			}

			return success;
		}

		internal static bool IsIPv4Address (string text, int startIndex, int endIndex)
		{
			int index = startIndex;
			int octet, start;

			for (int i = 0; i < 4; i++) {
				if (i > 0) {
					if (index >= endIndex || text[index] != '.')
						return false;

					index++;
				}

				start = index;

				// At most three digits per octet, so "0255" fails on the leftover digit rather
				// than on value.
				for (octet = 0; index < endIndex && index - start < 3 && text[index] >= '0' && text[index] <= '9'; index++)
					octet = (octet * 10) + (text[index] - '0');

				// A missing octet or one above 255 fails; e.g. "256" reads as 256 and is rejected.
				if (index == start || octet > 255)
					return false;
			}

			return index == endIndex;
		}

		internal static bool IsIPv6Address (string text, int startIndex, int endIndex)
		{
			int colons = text.IndexOf ("::", startIndex, endIndex - startIndex, StringComparison.Ordinal);
			bool ipv4 = false;
			int n = 0;

			if (colons == -1) {
				if (!TryParseIPv6Groups (text, startIndex, endIndex, true, ref n, ref ipv4))
					return false;

				// Without "::" all groups must be spelled out: 8 hex groups, or 6 plus a trailing
				// IPv4 address.
				return n == (ipv4 ? 6 : 8);
			}

			// colons shouldn't appear twice
			if (colons + 2 < endIndex && text.IndexOf (':', colons + 2, endIndex - (colons + 2)) == colons + 2)
				return false;

			// Groups before "::" may not end in IPv4 form, since the IPv4 part must be last.
			if (colons > startIndex && !TryParseIPv6Groups (text, startIndex, colons, false, ref n, ref ipv4))
				return false;

			if (colons + 2 < endIndex && !TryParseIPv6Groups (text, colons + 2, endIndex, true, ref n, ref ipv4))
				return false;

			// "::" stands for at least one group, so at most 6 explicit groups remain, or 4 with
			// an IPv4 tail.
			return n <= (ipv4 ? 4 : 6);
		}

		internal static bool TryParseIPv6Groups (string text, int startIndex, int endIndex, bool allowIPv4, ref int groups, ref bool ipv4)
		{
			int index = startIndex;

			do {
				int start = index;

				// Groups hold one to four hex digits; a fifth digit leaves a non-':' char and
				// fails.
				while (index < endIndex && index - start < 4 && IsHexDigit (text[index]))
					index++;

				// A '.' means this group starts an IPv4 address, which must then run to the end of
				// the range.
				if (allowIPv4 && index < endIndex && text[index] == '.') {
					ipv4 = true;
					return IsIPv4Address (text, start, endIndex);
				}

				if (index == start)
					return false;

				groups++;

				if (index == endIndex)
					return true;

				if (text[index] != ':')
					return false;

				index++;
			} while (index < endIndex);

			// Reached when the range ends just after a ':', so a trailing single colon is invalid.
			return false;
		}

		internal static bool IsGeneralAddressLiteral (string text, int startIndex, int colon, int endIndex)
		{
			// the Standardized-tag can't be empty or end with a dash ("General-address-literal = Standardized-tag ":" 1*dcontent")
			if (colon == startIndex || text[colon - 1] == '-')
				return false;

			for (int i = startIndex; i < colon; i++) {
				if (text[i] != '-' && !IsAsciiLetterOrDigit (text[i]))
					return false;
			}

			// content can't be empty
			if (colon + 1 == endIndex)
				return false;

			for (int i = colon + 1; i < endIndex; i++) {
				char c = text[i];

				// only VCHAR allowed, except for '[', '\\' and ']'
				if (c < 0x21 || c > 0x7E || c == '[' || c == '\\')
					return false;
			}

			return true;
		}
	}

	/// <summary>
	/// A validator for US-ASCII SMTP addresses.
	/// </summary>
	/// <remarks>
	/// <para>
	/// <see cref="SmtpAddressValidator"/> validates US-ASCII SMTP addresses per
	/// <a href="https://datatracker.ietf.org/doc/html/rfc5321">RFC 5321</a>.
	/// Addresses that contain non-ASCII characters are rejected. The IDNA domain rules from
	/// <a href="https://datatracker.ietf.org/doc/html/rfc5890">RFC 5890</a> and
	/// <a href="https://datatracker.ietf.org/doc/html/rfc5891">RFC 5891</a> are
	/// intentionally not applied; use <see cref="SmtpUtf8AddressValidator"/> when
	/// A-label and U-label checks are required.
	/// </para>
	/// <para>
	/// The ISO-2022-JP quoted-strings form defined by
	/// <a href="https://datatracker.ietf.org/doc/html/rfc1468">RFC 1468</a> is
	/// not part of basic ASCII SMTP addressing. It is accepted only when
	/// <see cref="SmtpAddressValidationOptions.AllowIso2022JpLocalPart"/> is
	/// specified.
	/// </para>
	/// </remarks>
	public static class SmtpAddressValidator
	{
		/// <summary>
		/// Determines whether the specified SMTP address is valid.
		/// </summary>
		/// <remarks>
		/// Determines whether the specified SMTP address is valid.
		/// </remarks>
		/// <returns><c>true</c> if the SMTP address is valid; otherwise, <c>false</c>.</returns>
		/// <param name="address">The address.</param>
		public static bool IsValid (string address)
		{
			return TryValidate (address, SmtpAddressValidationOptions.None, out _);
		}

		/// <summary>
		/// Determines whether the specified SMTP address is valid.
		/// </summary>
		/// <remarks>
		/// Determines whether the specified SMTP address is valid.
		/// </remarks>
		/// <returns><c>true</c> if the SMTP address is valid; otherwise, <c>false</c>.</returns>
		/// <param name="address">The address.</param>
		/// <param name="options">The validation options.</param>
		public static bool IsValid (string address, SmtpAddressValidationOptions options)
		{
			return TryValidate (address, options, out _);
		}

		/// <summary>
		/// Determines whether the specified SMTP address is valid.
		/// </summary>
		/// <remarks>
		/// Determines whether the specified SMTP address is valid.
		/// </remarks>
		/// <returns><c>true</c> if the SMTP address is valid; otherwise, <c>false</c>.</returns>
		/// <param name="mailbox">The mailbox.</param>
		public static bool IsValid (MailboxAddress mailbox)
		{
			return TryValidate (mailbox, SmtpAddressValidationOptions.None, out _);
		}

		/// <summary>
		/// Determines whether the specified SMTP address is valid.
		/// </summary>
		/// <remarks>
		/// Determines whether the specified SMTP address is valid.
		/// </remarks>
		/// <returns><c>true</c> if the SMTP address is valid; otherwise, <c>false</c>.</returns>
		/// <param name="mailbox">The mailbox.</param>
		/// <param name="options">The validation options.</param>
		public static bool IsValid (MailboxAddress mailbox, SmtpAddressValidationOptions options)
		{
			return TryValidate (mailbox, options, out _);
		}

		/// <summary>
		/// Validates an SMTP address.
		/// </summary>
		/// <remarks>
		/// Validates the specified address and sets <paramref name="error"/> to
		/// <see cref="SmtpAddressError.None"/>, if the address is valid, or to the
		/// specific issue if the address is invalid.
		/// </remarks>
		/// <returns><c>true</c> if the SMTP address is valid; otherwise, <c>false</c>.</returns>
		/// <param name="address">The address.</param>
		/// <param name="error">The error if the SMTP address was not valid.</param>
		public static bool TryValidate (string address, out SmtpAddressError error)
		{
			return TryValidate (address, SmtpAddressValidationOptions.None, out error);
		}

		/// <summary>
		/// Validates an SMTP address.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Validates the specified address and sets <paramref name="error"/> to
		/// <see cref="SmtpAddressError.None"/>, if the address is valid, or to the
		/// specific issue if the address is invalid.
		/// </para>
		/// <para>
		/// When <see cref="SmtpAddressValidationOptions.EnforceLengthLimits"/> is
		/// enabled, the local-part is also checked against the 64-byte limit in
		/// <a href="https://datatracker.ietf.org/doc/html/rfc5321#section-4.5.3.1.1">
		/// RFC 5321 section 4.5.3.1.1</a>, each domain label is checked against
		/// the 63-byte limit in
		/// <a href="https://datatracker.ietf.org/doc/html/rfc5321#section-4.5.3.1.2">
		/// RFC 5321 section 4.5.3.1.2</a>, and the entire address is checked
		/// against the 254-byte (ASCII) limit in
		/// <a href="https://datatracker.ietf.org/doc/html/rfc5321#section-4.5.3.1.3">
		/// RFC 5321 section 4.5.3.1.3</a>.
		/// </para>
		/// <para>
		/// Unlike <see cref="SmtpUtf8AddressValidator"/>, this method does <b>not</b>
		/// apply the IDNA mapping algorithms from
		/// <a href="https://datatracker.ietf.org/doc/html/rfc5891">RFC 5891</a>, so
		/// software that requires U-label or A-label domain checking should use
		/// <see cref="SmtpUtf8AddressValidator"/>.
		/// </para>
		/// </remarks>
		/// <returns><c>true</c> if the SMTP address is valid; otherwise, <c>false</c>.</returns>
		/// <param name="address">The address.</param>
		/// <param name="options">The validation options.</param>
		/// <param name="error">The reason why the SMTP address was not valid.</param>
		public static bool TryValidate (string address, SmtpAddressValidationOptions options, out SmtpAddressError error)
		{
			if (address == null)
				throw new ArgumentNullException (nameof (address));

			// Validation fails by returning a code; only a null address throws.
			error = Validate (address, options);

			return error == SmtpAddressError.None;
		}

		/// <summary>
		/// Validates an SMTP address.
		/// </summary>
		/// <remarks>
		/// Validates the specified mailbox address and sets <paramref name="error"/>
		/// to <see cref="SmtpAddressError.None"/>, if the address is valid, or to the
		/// specific issue if the address is invalid.
		/// </remarks>
		/// <returns><c>true</c> if the SMTP address is valid; otherwise, <c>false</c>.</returns>
		/// <param name="mailbox">The mailbox.</param>
		/// <param name="error">The reason why the SMTP address was not valid.</param>
		public static bool TryValidate (MailboxAddress mailbox, out SmtpAddressError error)
		{
			return TryValidate (mailbox, SmtpAddressValidationOptions.None, out error);
		}

		/// <summary>
		/// Validates an SMTP address.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Validates the specified mailbox address and sets <paramref name="error"/>
		/// to <see cref="SmtpAddressError.None"/>, if the address is valid, or to the
		/// specific issue if the address is invalid.
		/// </para>
		/// <para>
		/// When <see cref="SmtpAddressValidationOptions.EnforceLengthLimits"/> is
		/// enabled, the address is checked against the RFC 5321 length limits
		/// described in <see cref="TryValidate(string,SmtpAddressValidationOptions,out SmtpAddressError)"/>.
		/// </para>
		/// <para>
		/// Unlike <see cref="SmtpUtf8AddressValidator"/>, this method does <b>not</b>
		/// apply the IDNA mapping algorithms from
		/// <a href="https://datatracker.ietf.org/doc/html/rfc5891">RFC 5891</a>, so
		/// software that requires U-label or A-label domain checking should use
		/// <see cref="SmtpUtf8AddressValidator"/>.
		/// </para>
		/// </remarks>
		/// <returns><c>true</c> if the SMTP address is valid; otherwise, <c>false</c>.</returns>
		/// <param name="mailbox">The mailbox.</param>
		/// <param name="options">The validation options.</param>
		/// <param name="error">The reason why the SMTP address was not valid.</param>
		public static bool TryValidate (MailboxAddress mailbox, SmtpAddressValidationOptions options, out SmtpAddressError error)
		{
			if (mailbox == null)
				throw new ArgumentNullException (nameof (mailbox));

			// Only the address of the mailbox is checked; its name plays no part.
			error = Validate (mailbox.Address, options);

			return error == SmtpAddressError.None;
		}

		// ASCII entry point: the syntax is checked first, then any character >= 128 is rejected,
		// and finally the RFC 5321 length limits are enforced if requested.
		static SmtpAddressError Validate (string address, SmtpAddressValidationOptions options)
		{
			bool allowIso2022Jp = (options & SmtpAddressValidationOptions.AllowIso2022JpLocalPart) != 0;

			// First pass: syntax only (accepts ISO-2022-JP quoted-strings when allowed).
			if (!SmtpAddressSyntax.ValidateSyntax (address, allowIso2022Jp, out bool localPartALabel, out bool domainALabel, out int domainIndex))
				return SmtpAddressError.Syntax;

			// Any non-ASCII character is rejected.
			for (int i = 0; i < address.Length; i++) {
				// Non-ASCII characters pass the syntax pass as atext or in domain labels, so they
				// are rejected separately here.
				if (address[i] >= 128)
					return SmtpAddressError.NonAscii;
			}

			if ((options & SmtpAddressValidationOptions.EnforceLengthLimits) != 0) {
				// RFC 5321 length limits (64 octets local-part, 63 octets per domain label,
				// 254 octets whole address).
				var lengthError = SmtpUtf8AddressValidator.ValidateLengths (address, domainIndex);

				// The ASCII error enum mirrors these four cases; any other result means the limits
				// were met.
				switch (lengthError) {
				case SmtpUtf8AddressError.LocalPartTooLong:
					return SmtpAddressError.LocalPartTooLong;
				case SmtpUtf8AddressError.LabelTooLong:
					return SmtpAddressError.LabelTooLong;
				case SmtpUtf8AddressError.DomainTooLong:
					return SmtpAddressError.DomainTooLong;
				case SmtpUtf8AddressError.AddressTooLong:
					return SmtpAddressError.AddressTooLong;
				}
			}

			return SmtpAddressError.None;
		}
	}
}
