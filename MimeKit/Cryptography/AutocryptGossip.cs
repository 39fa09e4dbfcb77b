using System;

namespace MimeKit.Cryptography {
	/// <summary>
	/// A key for a peer, gossiped by another participant.
	/// </summary>
	public sealed class AutocryptGossip
	{
		/// <summary>
		/// Initialize a new instance of the <see cref="AutocryptGossip"/> class.
		/// </summary>
		/// <param name="address">The peer address.</param>
		/// <param name="keyData">The binary key data.</param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="address"/> is <c>null</c>.
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <paramref name="address"/> is not an addr-spec.
		/// </exception>
		public AutocryptGossip (string address, ReadOnlyMemory<byte> keyData)
		{
			Address = AutocryptValue.Canonicalize (address);
			KeyData = keyData;
		}

		/// <summary>
		/// Get the canonical peer address.
		/// </summary>
		/// <value>The address.</value>
		public string Address { get; }

		/// <summary>
		/// Get the binary key data.
		/// </summary>
		/// <value>The key data.</value>
		public ReadOnlyMemory<byte> KeyData { get; }
	}
}
