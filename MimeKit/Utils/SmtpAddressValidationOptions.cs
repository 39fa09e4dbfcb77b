using System;

namespace MimeKit.Utils {
	/// <summary>
	/// Options for <see cref="SmtpAddressValidator"/>.
	/// </summary>
	[Flags]
	public enum SmtpAddressValidationOptions
	{
		/// <summary>
		/// No options.
		/// </summary>
		None = 0,

		/// <summary>
		/// Accept ISO-2022-JP escape sequences in a quoted-string local-part.
		/// </summary>
		AllowIso2022JpLocalPart = 1 << 0,

		/// <summary>
		/// Check the address against the length limits of RFC 5321.
		/// </summary>
		EnforceLengthLimits = 1 << 1
	}
}
