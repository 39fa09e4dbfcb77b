using System;

namespace MimeKit.Cryptography {
	/// <summary>
	/// A message seen from a peer, with or without an advertisement.
	/// </summary>
	public sealed class AutocryptObservation
	{
		/// <summary>
		/// Initialize a new instance of the <see cref="AutocryptObservation"/> class.
		/// </summary>
		/// <param name="address">The peer address.</param>
		/// <param name="effectiveDate">The effective date of the message.</param>
		/// <param name="advertisement">The advertisement, or <c>null</c>.</param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="address"/> is <c>null</c>.
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <paramref name="address"/> is not an addr-spec.
		/// </exception>
		public AutocryptObservation (string address, DateTimeOffset effectiveDate, AutocryptAdvertisement? advertisement)
		{
			Address = AutocryptValue.Canonicalize (address);
			EffectiveDate = effectiveDate;
			Advertisement = advertisement;
		}

		/// <summary>
		/// Get the canonical peer address.
		/// </summary>
		/// <value>The address.</value>
		public string Address { get; }

		/// <summary>
		/// Get the effective date of the message.
		/// </summary>
		/// <value>The effective date.</value>
		public DateTimeOffset EffectiveDate { get; }

		/// <summary>
		/// Get the advertisement.
		/// </summary>
		/// <value>The advertisement, or <c>null</c>.</value>
		public AutocryptAdvertisement? Advertisement { get; }
	}
}
