/*
 * Checks AutocryptKey against key data that AutocryptTestKeys builds fresh for each test. The data
 * is parsed back and compared field by field, fed to TryParse in broken forms, and checked for the
 * window in which the key is usable. A small packet splitter lets the broken cases move, drop or
 * repeat whole packets instead of cutting bytes at random.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MimeKit.Cryptography;

using Xunit;

namespace Tests {
	public class AutocryptKeyTests
	{
		[Fact]
		public void ExportThenTryParseGivesBackTheUserIdAndBothKeys ()
		{
			var keys = new AutocryptTestKeys ("Alice <alice@example.com>");
			// KeyData exports again on each access, so reading it once keeps the later comparison
			// on one array.
			var data = keys.KeyData;

			Assert.True (AutocryptKey.TryParse (data, out var key));
			Assert.Equal ("Alice <alice@example.com>", key.UserId);
			Assert.Equal (keys.Public.GetPublicKey ().KeyId, key.PrimaryKey.KeyId);
			Assert.Equal (keys.Fingerprint, key.EncryptionKey.GetFingerprint ());
			// The parsed key keeps the exact bytes it was given, not a re-encoding.
			Assert.Equal (data, key.KeyData.ToArray ());
		}

		// Splits key data into its packets (old-format one-, two- or four-octet lengths, as written).
		static List<byte[]> Packets (byte[] data)
		{
			var packets = new List<byte[]> ();

			for (int index = 0; index < data.Length;) {
				// The low two bits of the tag choose the width of the length field (0, 1 or 2 give
				// 1, 2 or 4 octets). For example, low bits 01 followed by 0x01 0x2C give width 2
				// and length 300, so that packet takes 1 + 2 + 300 = 303 bytes.
				int width = 1 << (data[index] & 3), length = 0;
				for (int i = 1; i <= width; i++)
					length = length * 256 + data[index + i];
				packets.Add (data.Skip (index).Take (1 + width + length).ToArray ());
				index += 1 + width + length;
			}

			return packets;
		}

		[Fact]
		public void TryParseRefusesMalformedData ()
		{
			var data = new AutocryptTestKeys ("alice@example.com").KeyData;
			var packets = Packets (data);
			Assert.Equal (5, packets.Count);
			// A long user ID that still fits is accepted, so the case below fails on size alone.
			Assert.True (AutocryptKey.TryParse (new AutocryptTestKeys (new string ('a', 7000)).Public.GetEncoded (), out _));

			// The cases, in order, are: empty input, a user ID too long to fit, packets 3 and 4
			// moved ahead of 1 and 2, the last byte cut off, the last packet dropped, the last
			// packet repeated, and one trailing zero byte.
			var cases = new [] {
				Array.Empty<byte> (),
				new AutocryptTestKeys (new string ('a', 7680)).Public.GetEncoded (),
				packets[0].Concat (packets[3]).Concat (packets[4]).Concat (packets[1]).Concat (packets[2]).ToArray (),
				data.Take (data.Length - 1).ToArray (),
				packets.Take (4).SelectMany (p => p).ToArray (),
				data.Concat (packets[4]).ToArray (),
				data.Concat (new byte[] { 0 }).ToArray (),
			};

			foreach (var bad in cases)
				Assert.False (AutocryptKey.TryParse (bad, out _));
		}

		[Fact]
		public void IsUsableFromTheLatestCreationUntilTheEarliestExpiry ()
		{
			// With 86400 the primary key expires one day after Created and the subkey two days
			// after it. The usable window therefore runs from Signed, which is an hour after
			// Created, up to Created plus one day, and the end of the window is excluded.
			var key = new AutocryptTestKeys ("alice@example.com", 86400).Key;
			var signed = new DateTimeOffset (AutocryptTestKeys.Signed);
			var expires = new DateTimeOffset (AutocryptTestKeys.Created.AddDays (1));

			Assert.False (key.IsUsableAt (signed.AddSeconds (-1)));
			Assert.True (key.IsUsableAt (signed));
			Assert.True (key.IsUsableAt (expires.AddSeconds (-1)));
			Assert.False (key.IsUsableAt (expires));
		}
	}
}
