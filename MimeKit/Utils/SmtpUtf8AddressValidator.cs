using System.Text;

namespace MimeKit.Utils {
	/// <summary>
	/// A validator for SMTPUTF8 addresses.
	/// </summary>
	/// <remarks>
	/// Checks addresses against the length limits of
	/// <a href="https://datatracker.ietf.org/doc/html/rfc5321#section-4.5.3.1">RFC 5321 section 4.5.3.1</a>,
	/// counted in UTF-8 octets.
	/// </remarks>
	public static class SmtpUtf8AddressValidator
	{
		/// <summary>
		/// Checks the local-part, each domain label, the domain and the whole address, in that
		/// order, against the RFC 5321 limits in UTF-8 octets.
		/// </summary>
		/// <returns>The first limit exceeded, or <see cref="SmtpUtf8AddressError.None"/>.</returns>
		/// <param name="address">The address.</param>
		/// <param name="domainIndex">The start index of the domain, just past the '@'.</param>
		internal static SmtpUtf8AddressError ValidateLengths (string address, int domainIndex)
		{
			if (Encoding.UTF8.GetByteCount (address, 0, domainIndex - 1) > 64)
				return SmtpUtf8AddressError.LocalPartTooLong;

			var domain = address.Substring (domainIndex);

			foreach (var label in domain.Split ('.')) {
				if (Encoding.UTF8.GetByteCount (label) > 63)
					return SmtpUtf8AddressError.LabelTooLong;
			}

			if (Encoding.UTF8.GetByteCount (domain) > 255)
				return SmtpUtf8AddressError.DomainTooLong;

			if (Encoding.UTF8.GetByteCount (address) > 254)
				return SmtpUtf8AddressError.AddressTooLong;

			return SmtpUtf8AddressError.None;
		}
	}
}
