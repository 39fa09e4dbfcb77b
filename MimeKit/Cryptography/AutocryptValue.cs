using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

using MimeKit.Utils;

namespace MimeKit.Cryptography {
	/// <summary>
	/// Helpers for Autocrypt values.
	/// </summary>
	public static class AutocryptValue
	{
		/// <summary>
		/// Try to put an address into the canonical form in which Autocrypt compares addresses.
		/// </summary>
		/// <returns><c>true</c> if the trimmed address is a single addr-spec; otherwise, <c>false</c>.</returns>
		/// <param name="address">The address.</param>
		/// <param name="canonical">The trimmed address, lower-cased in the invariant culture.</param>
		public static bool TryCanonicalize (string address, [NotNullWhen (true)] out string? canonical)
		{
			canonical = null;

			if (address == null)
				return false;

			address = address.Trim ();

			if (!SmtpAddressSyntax.ValidateSyntax (address, false, out _, out _, out _))
				return false;

			canonical = address.ToLower (CultureInfo.InvariantCulture);

			return true;
		}

		/// <summary>
		/// Canonicalizes a constructor's address argument, throwing as <see cref="AutocryptPeerState"/> does.
		/// </summary>
		internal static string Canonicalize (string address)
		{
			if (address == null)
				throw new ArgumentNullException (nameof (address));

			if (!TryCanonicalize (address, out var canonical))
				throw new ArgumentException ("Expected a single addr-spec.", nameof (address));

			return canonical;
		}
	}
}
