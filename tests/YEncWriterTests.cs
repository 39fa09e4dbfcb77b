/*
 * Tests YEncWriter, which writes a stream as a yEnc block: an =ybegin line, an =ypart line for a
 * part of a multipart file, encoded data lines, and an =yend line with sizes and CRC-32 values.
 * Write and WriteAsync return the checksum of the data written. The tests check escaping and line
 * breaks by decoding the output with a small helper. They also cover checking a given whole-file
 * checksum, rejecting bad headers and streams before anything is written, faulting the writer when
 * the source has the wrong size, and disposing the output.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;

using MimeKit;
using MimeKit.Encodings;

using Xunit;

namespace Tests {
	public class YEncWriterTests
	{
		static readonly byte[] Digits = Encoding.ASCII.GetBytes ("123456789");

		/// <summary>
		/// The writer is created with leaveOpen true so the MemoryStream can still be read after
		/// the writer is disposed, and Latin-1 turns each output byte into one char.
		/// </summary>
		static string Write (YEncHeader header, byte[] data, YEncOptions options, out uint checksum, uint? fileChecksum = null)
		{
			using var output = new MemoryStream ();
			using (var writer = new YEncWriter (output, options, true))
				checksum = writer.Write (header, new MemoryStream (data), fileChecksum);

			return Encoding.Latin1.GetString (output.ToArray ());
		}

		static byte[] Decode (IEnumerable<string> lines)
		{
			var decoded = new List<byte> ();

			foreach (var line in lines) {
				for (int i = 0; i < line.Length; i++) {
					// Undoes the yEnc mapping: an escaped char loses 64 and then 42. For example,
					// '@' (64) gives 0 and then -42, which the byte cast wraps to 214.
					int c = line[i] == '=' ? line[++i] - 64 : line[i];
					decoded.Add ((byte) (c - 42));
				}
			}

			return decoded.ToArray ();
		}

		[Fact]
		public void WritesASinglePartBlock ()
		{
			var text = Write (new YEncHeader ("digits.txt", 9), Digits, null, out var checksum);

			// Each digit byte gains 42, so '1' (49) becomes '[' (91) and '9' (57) becomes 'c'
			// (99). The block uses the default 128-character line length and CRLF line ends.
			Assert.Equal ("=ybegin line=128 size=9 name=digits.txt\r\n[\\]^_`abc\r\n=yend size=9 crc32=cbf43926\r\n", text);
			Assert.Equal (0xCBF43926u, checksum);
			Assert.Equal (Digits, Decode (new [] { "[\\]^_`abc" }));
		}

		[Fact]
		public async Task WriteAsyncWritesTheSameBytesAsWrite ()
		{
			var options = new YEncOptions { NewLineFormat = NewLineFormat.Unix };
			var header = new YEncHeader ("f.bin", 30) { PartNumber = 2, TotalParts = 3, Begin = 10, End = 18 };
			using var output = new MemoryStream ();
			uint checksum;

			// A whole-file checksum for a part that does not span the file is written unchecked.
			using (var writer = new YEncWriter (output, options, true))
				checksum = await writer.WriteAsync (header, new MemoryStream (Digits), 0xdeadbeef);

			Assert.Equal (0xCBF43926u, checksum);
			// The part covers bytes 10 to 18 of a 30-byte file, so pcrc32 is the checksum that was
			// computed, and the =ypart line comes right after =ybegin.
			Assert.Equal ("=ybegin part=2 total=3 line=128 size=30 name=f.bin\n=ypart begin=10 end=18\n[\\]^_`abc\n=yend size=9 part=2 total=3 pcrc32=cbf43926 crc32=deadbeef\n", Encoding.Latin1.GetString (output.ToArray ()));
			Assert.Equal (Encoding.Latin1.GetString (output.ToArray ()), Write (header, Digits, options, out _, 0xdeadbeef));
		}

		[Fact]
		public void EscapesBytesAndBreaksLines ()
		{
			// 'a' - 42 encodes back to 'a', which gives filler that never needs an escape.
			var a = Enumerable.Repeat ((byte) ('a' - 42), 60).ToArray ();
			var cases = new (byte[] Input, string[] Lines)[] {
				// NUL, LF, CR and '=' anywhere.
				(new byte[] { 214, 224, 227, 19 }, new [] { "=@=J=M=}" }),
				// '.' only as the first character.
				(new byte[] { 4, 4 }, new [] { "=n." }),
				// TAB and SPACE first and last (end of data), not in between.
				(new byte[] { 223, 246, 223, 246 }, new [] { "=I \t=`" }),
				// SPACE as the last of a full line; the escape takes the line to 61.
				(a.Take (59).Concat (new byte[] { 246, 55 }).ToArray (), new [] { new string ('a', 59) + "=`", "a" }),
				// A line ends at 60; TAB then starts the next one.
				(a.Concat (new byte[] { 223, 4 }).ToArray (), new [] { new string ('a', 60), "=I." }),
			};

			foreach (var (input, lines) in cases) {
				var text = Write (new YEncHeader ("f", input.Length) { LineLength = 60 }, input, null, out _);
				// Drops the =ybegin line, and at the end drops both the =yend line and the empty
				// string left after its trailing CRLF.
				var data = text.Split ("\r\n")[1..^2];

				Assert.Equal (lines, data);
				Assert.Equal (input, Decode (data));
			}
		}

		[Fact]
		public void RoundTripsEveryByteAcrossReadChunks ()
		{
			// Multiplying by 7, which shares no factor with 256, cycles through every byte value
			// many times over 5000 bytes.
			var input = Enumerable.Range (0, 5000).Select (i => (byte) (i * 7)).ToArray ();
			// 246 encodes to a space, so the data ends on a char that must be escaped at the end
			// of a line.
			input[^1] = 246;

			var text = Write (new YEncHeader ("f", input.Length) { LineLength = 60 }, input, new YEncOptions { NewLineFormat = NewLineFormat.Unix }, out _);
			var data = text.Split ('\n')[1..^2];

			Assert.Equal (input, Decode (data));
			for (int i = 0; i < data.Length; i++) {
				var line = data[i];
				// A line may reach 61 only when its last char is escaped, and only the final line
				// may be shorter than 60.
				Assert.InRange (line.Length, i == data.Length - 1 ? 1 : 60, 61);
				Assert.DoesNotContain (line[0], ".\t ");
				Assert.DoesNotContain (line[^1], "\t ");
				Assert.False (line.Contains ('\0') || line.Contains ('\r'));
			}
		}

		[Fact]
		public void ChecksTheWholeFileChecksumWhenTheBlockSpansTheFile ()
		{
			Write (new YEncHeader ("f", 9), Digits, null, out _, 0xCBF43926);

			// With the checksum 1 given for a block that covers the whole file, the mismatch
			// throws.
			Assert.Throws<FormatException> (() => Write (new YEncHeader ("f", 9), Digits, null, out _, 1));
			// Part 1 with Begin 1 and End 9 spans the whole 9-byte file, so the given checksum is
			// checked here too.
			Assert.Throws<FormatException> (() => Write (new YEncHeader ("f", 9) { PartNumber = 1, Begin = 1, End = 9 }, Digits, null, out _, 1));
		}

		[Fact]
		public void RejectsBadHeadersWithoutWritingOrFaulting ()
		{
			var cases = new (Type Expected, int LineLength, int MaxLineLength, long MaxDecodedSize, string Name, int Part)[] {
				(typeof (ArgumentOutOfRangeException), 59, 998, long.MaxValue, "f", 0),
				(typeof (ArgumentOutOfRangeException), 999, 2000, long.MaxValue, "f", 0),
				(typeof (ArgumentOutOfRangeException), 128, 128, long.MaxValue, "f", 0),
				(typeof (ArgumentOutOfRangeException), 128, 998, 8, "f", 0),
				(typeof (ArgumentException), 128, 998, long.MaxValue, "a\0b", 0),
				(typeof (ArgumentException), 128, 998, long.MaxValue, "a\rb", 0),
				(typeof (ArgumentException), 128, 998, long.MaxValue, "a\nb", 0),
				// The =ybegin line would be 82 bytes (55 characters); the name is counted in UTF-8 bytes.
				(typeof (ArgumentException), 60, 80, long.MaxValue, new string ('\u00e9', 27), 0),
				// The =yend line would be 68 characters.
				(typeof (ArgumentException), 60, 61, long.MaxValue, "f", 100000),
			};

			foreach (var c in cases) {
				var options = new YEncOptions { MaxLineLength = c.MaxLineLength, MaxDecodedSize = c.MaxDecodedSize };
				var header = new YEncHeader (c.Name, 9) { LineLength = c.LineLength, PartNumber = c.Part, TotalParts = c.Part };
				using var output = new MemoryStream ();
				using var writer = new YEncWriter (output, options);

				Assert.Throws (c.Expected, () => writer.Write (header, new MemoryStream (Digits), 0));
				// Validation happens before any output, so the stream stays empty.
				Assert.Equal (0, output.Length);
				// An argument error does not fault the writer, so a valid block still writes
				// afterward.
				writer.Write (new YEncHeader ("f", 1) { LineLength = 60 }, new MemoryStream (new byte[1]));
			}
		}

		[Fact]
		public void RejectsBadStreams ()
		{
			Assert.Throws<ArgumentNullException> (() => new YEncWriter (null));
			// A read-only output stream is rejected when the writer is built.
			Assert.Throws<ArgumentException> (() => new YEncWriter (new MemoryStream (new byte[1], false)));

			var output = new MemoryStream ();
			var closed = new MemoryStream ();
			closed.Dispose ();

			using var writer = new YEncWriter (output);
			Assert.Throws<ArgumentNullException> (() => writer.Write (null, new MemoryStream (Digits)));
			Assert.Throws<ArgumentNullException> (() => writer.Write (new YEncHeader ("f", 9), null));
			Assert.Throws<ArgumentException> (() => writer.Write (new YEncHeader ("f", 9), closed));
			// The writer's own output stream is refused as the source.
			Assert.Throws<ArgumentException> (() => writer.Write (new YEncHeader ("f", 9), output));
		}

		[Theory]
		[InlineData (8)]
		[InlineData (10)]
		public void ASourceOfTheWrongSizeFaultsTheWriter (int length)
		{
			using var writer = new YEncWriter (new MemoryStream ());

			Assert.Throws<FormatException> (() => writer.Write (new YEncHeader ("f", 9), new MemoryStream (new byte[length])));
			// A size mismatch faults the writer, so even a correct call then throws
			// InvalidOperationException.
			Assert.Throws<InvalidOperationException> (() => writer.Write (new YEncHeader ("f", 9), new MemoryStream (Digits)));
		}

		[Theory]
		[InlineData (true)]
		[InlineData (false)]
		public void DisposeClosesTheStreamUnlessLeftOpen (bool leaveOpen)
		{
			var output = new MemoryStream ();
			var writer = new YEncWriter (output, null, leaveOpen);

			writer.Dispose ();
			// A second Dispose must not throw.
			writer.Dispose ();

			Assert.Equal (leaveOpen, output.CanWrite);
			Assert.Throws<ObjectDisposedException> (() => writer.Write (new YEncHeader ("f", 9), new MemoryStream (Digits)));
		}
	}
}
