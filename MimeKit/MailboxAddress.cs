using System;
using System.Text;

using MimeKit.Utils;

namespace MimeKit {
	/// <summary>
	/// A mailbox address: an optional display name and an addr-spec.
	/// </summary>
	public class MailboxAddress
	{
		/// <summary>
		/// Initialize a new instance of the <see cref="MailboxAddress"/> class.
		/// </summary>
		/// <param name="name">The display name, or <c>null</c>.</param>
		/// <param name="address">The addr-spec.</param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="address"/> is <c>null</c>.
		/// </exception>
		public MailboxAddress (string? name, string address)
		{
			if (address == null)
				throw new ArgumentNullException (nameof (address));

			Name = name;
			Address = address;
		}

		/// <summary>
		/// Get the display name.
		/// </summary>
		/// <value>The display name, or <c>null</c>.</value>
		public string? Name { get; }

		/// <summary>
		/// Get the addr-spec.
		/// </summary>
		/// <value>The addr-spec.</value>
		public string Address { get; }

		/// <summary>
		/// Returns the address, preceded by the display name where there is one.
		/// </summary>
		/// <returns><c>addr</c> or <c>name &lt;addr&gt;</c>, the name quoted where it is not a phrase.</returns>
		public override string ToString ()
		{
			if (string.IsNullOrEmpty (Name))
				return Address;

			if (IsPhrase (Name))
				return Name + " <" + Address + ">";

			return "\"" + Name.Replace ("\\", "\\\\").Replace ("\"", "\\\"") + "\" <" + Address + ">";
		}

		static bool IsPhrase (string name)
		{
			for (int i = 0; i < name.Length; i++) {
				if (name[i] == ' ') {
					if (i == 0 || i == name.Length - 1 || name[i - 1] == ' ')
						return false;
				} else if (!SmtpAddressSyntax.IsAtext (name[i])) {
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Parse a single mailbox.
		/// </summary>
		/// <returns>The mailbox.</returns>
		/// <param name="text">An addr-spec, or a display name followed by <c>&lt;addr-spec&gt;</c>.</param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="text"/> is <c>null</c>.
		/// </exception>
		/// <exception cref="FormatException">
		/// <paramref name="text"/> is not a single mailbox.
		/// </exception>
		public static MailboxAddress Parse (string text)
		{
			if (text == null)
				throw new ArgumentNullException (nameof (text));

			if (!TryParse (text, out var mailbox))
				throw new FormatException ("The text is not a valid mailbox.");

			return mailbox;
		}

		/// <summary>
		/// Try to parse a single mailbox from UTF-8 bytes.
		/// </summary>
		/// <returns><c>true</c> if the bytes held a single mailbox; otherwise, <c>false</c>.</returns>
		/// <param name="buffer">The UTF-8 bytes.</param>
		/// <param name="mailbox">The mailbox, if parsed.</param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="buffer"/> is <c>null</c>.
		/// </exception>
		public static bool TryParse (byte[] buffer, out MailboxAddress mailbox)
		{
			if (buffer == null)
				throw new ArgumentNullException (nameof (buffer));

			string text;

			try {
				text = CharsetUtils.UTF8.GetString (buffer);
			} catch (DecoderFallbackException) {
				mailbox = null;
				return false;
			}

			return TryParse (text, out mailbox);
		}

		static bool TryParse (string text, out MailboxAddress mailbox)
		{
			string? name = null;
			string addr;

			mailbox = null;
			text = text.Trim ();

			if (text.EndsWith (">", StringComparison.Ordinal)) {
				int index = 0;

				if (!TryParsePhrase (text, ref index, out name) || text[index] != '<')
					return false;

				addr = text.Substring (index + 1, text.Length - index - 2).Trim ();
			} else {
				addr = text;
			}

			if (!SmtpAddressSyntax.ValidateSyntax (addr, false, out _, out _, out _))
				return false;

			mailbox = new MailboxAddress (name, addr);

			return true;
		}

		// phrase = 1*word, word = atom / quoted-string; the words are joined by single spaces.
		static bool TryParsePhrase (string text, ref int index, out string? phrase)
		{
			var builder = new StringBuilder ();

			phrase = null;

			while (true) {
				while (index < text.Length && char.IsWhiteSpace (text[index]))
					index++;

				if (index >= text.Length)
					return false;

				int start = index;

				if (text[index] == '"') {
					if (!SmtpAddressSyntax.SkipQuotedString (text, ref index))
						return false;

					if (builder.Length > 0)
						builder.Append (' ');

					for (int i = start + 1; i < index - 1; i++) {
						if (text[i] == '\\')
							i++;

						builder.Append (text[i]);
					}
				} else if (SmtpAddressSyntax.IsAtext (text[index])) {
					while (index < text.Length && SmtpAddressSyntax.IsAtext (text[index]))
						index++;

					if (builder.Length > 0)
						builder.Append (' ');

					builder.Append (text, start, index - start);
				} else {
					break;
				}
			}

			if (builder.Length > 0)
				phrase = builder.ToString ();

			return true;
		}
	}
}
