using System;
using System.IO;
using System.Text;
using System.Buffers;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;

namespace MimeKit.Encodings {
	/// <summary>
	/// A buffered writer for <see href="https://en.wikipedia.org/wiki/YEnc">yEnc</see> streams.
	/// </summary>
	public sealed class YEncWriter : IDisposable {
		/// <summary>
		/// Initializes a new instance of the <see cref="YEncWriter"/> class.
		/// </summary>
		/// <remarks>
		/// <para>Creates a new <see cref="YEncWriter"/> that will write to the specified stream.
		/// The stream will be closed when the writer is disposed unless <paramref name="leaveOpen"/>
		/// is true.</para>
		/// </remarks>
		/// <param name="stream">The destination stream.</param>
		/// <param name="options">The yEnc options.</param>
		/// <param name="leaveOpen">A flag indicating whether to leave the output stream
		/// open when the writer is disposed; otherwise, the underlying stream will be closed.</param>
		/// <exception cref="System.ArgumentNullException">
		/// <para><paramref name="stream"/> is <c>null</c>.</para>
		/// </exception>
		/// <exception cref="System.ArgumentException">
		/// <para>The <paramref name="stream"/> does not support writing.</para>
		/// </exception>
		public YEncWriter (Stream stream, YEncOptions options = null, bool leaveOpen = false)
		{
			YEncFormat.ValidateStream (stream, true, nameof (stream));

			// A snapshot keeps later changes to the caller's options from affecting a write
			// already in progress.
			this.options = (options ?? new YEncOptions ()).Snapshot ();
			this.stream = stream;
			this.leaveOpen = leaveOpen;
			newLine = this.options.NewLineFormat == NewLineFormat.Dos
				? new [] { (byte) '\r', (byte) '\n' }
				: new [] { (byte) '\n' };
		}

		/// <summary>
		/// Builds one ASCII control line followed by the configured newline, refusing text longer
		/// than MaxLineLength. The newline bytes are not counted toward the limit.
		/// </summary>
		byte [] ControlLine (string text)
		{
			if (text.Length > options.MaxLineLength)
				throw new ArgumentException ("The yEnc control line exceeds the configured maximum length.");

			var line = new byte[text.Length + newLine.Length];

			Encoding.ASCII.GetBytes (text, 0, text.Length, line, 0);
			Buffer.BlockCopy (newLine, 0, line, text.Length, newLine.Length);

			return line;
		}

		byte [] CreateHeader (YEncHeader header, Stream source, uint? fileChecksum, CancellationToken cancellationToken)
		{
			if (header == null)
				throw new ArgumentNullException (nameof (header));

			// false asks that the source be readable, where the constructor's call with true asked
			// that the destination be writable.
			YEncFormat.ValidateStream (source, false, nameof (source));

			// Reading from and writing to the same stream would interleave the encoded output with
			// its own input.
			if (ReferenceEquals (source, stream))
				throw new ArgumentException ("The source must differ from the destination.", nameof (source));

			if (disposed)
				throw new ObjectDisposedException (nameof (YEncWriter));

			if (faulted)
				throw new InvalidOperationException ("The yEnc writer cannot be reused after a failed write.");

			// LineLength must stay within 60 to 998, and the encoded line plus one byte must fit
			// MaxLineLength, which leaves room for an escape character that carries past the
			// nominal line length.
			if (header.LineLength < 60 || header.LineLength > 998 || header.LineLength + 1 > options.MaxLineLength || header.DecodedSize > options.MaxDecodedSize)
				throw new ArgumentOutOfRangeException (nameof (header), "The block size or line length is outside the supported limits.");

			cancellationToken.ThrowIfCancellationRequested ();

			// The trailer is checked for length before anything is written, using 0 as the
			// checksum because every checksum prints as exactly eight hex digits, so the real
			// trailer has the same length. Failing here leaves the writer unfaulted and the output
			// untouched.
			if (GetTrailerText (header, 0, fileChecksum).Length > options.MaxLineLength)
				throw new ArgumentException ("The yEnc trailer exceeds the configured maximum line length.", nameof (header));

			var builder = new StringBuilder ("=ybegin ");

			if (header.PartNumber != 0) {
				builder.Append ("part=").Append (header.PartNumber.ToString (CultureInfo.InvariantCulture)).Append (' ');
				if (header.TotalParts != 0)
					builder.Append ("total=").Append (header.TotalParts.ToString (CultureInfo.InvariantCulture)).Append (' ');
			}

			builder.Append ("line=").Append (header.LineLength.ToString (CultureInfo.InvariantCulture));
			builder.Append (" size=").Append (header.Size.ToString (CultureInfo.InvariantCulture)).Append (" name=");

			var filenameLength = options.FileNameEncoding.GetByteCount (header.FileName);
			// The name is measured in encoded bytes against what is left of the line after the
			// text already built. Since the builder holds only ASCII, its character count equals
			// its byte count.
			if (filenameLength > options.MaxLineLength - builder.Length)
				throw new ArgumentException ("The yEnc header exceeds the configured maximum line length.", nameof (header));

			var filename = options.FileNameEncoding.GetBytes (header.FileName);
			// NUL, CR or LF in the name would break the header line or cut it short, so it is
			// checked after encoding, on the bytes that will actually be written.
			if (filename.AsSpan ().IndexOfAny (IllegalFilenameCharacters) != -1)
				throw new ArgumentException ("The encoded filename contains NUL, CR or LF.", nameof (header));

			// Only multipart posts carry a =ypart line; for a single part it contributes zero
			// bytes to the header buffer.
			var part = header.PartNumber == 0
				? Array.Empty<byte> ()
				: ControlLine (string.Concat ("=ypart begin=", header.Begin.ToString (CultureInfo.InvariantCulture), " end=", header.End.ToString (CultureInfo.InvariantCulture)));

			// Summed as long so that an oversized name or part line cannot overflow int before the
			// check.
			var length = (long) builder.Length + filename.Length + newLine.Length + part.Length;
			if (length > int.MaxValue)
				throw new ArgumentException ("The combined yEnc headers are too long.", nameof (header));

			var output = new byte [(int) length];
			var text = builder.ToString ();

			Encoding.ASCII.GetBytes (text, 0, text.Length, output, 0);
			Buffer.BlockCopy (filename, 0, output, text.Length, filename.Length);
			Buffer.BlockCopy (newLine, 0, output, text.Length + filename.Length, newLine.Length);
			Buffer.BlockCopy (part, 0, output, text.Length + filename.Length + newLine.Length, part.Length);

			return output;
		}

		/// <summary>
		/// For multipart posts the part checksum goes in pcrc32 and the optional whole-file
		/// checksum in crc32. A single-part post writes only crc32.
		/// </summary>
		static string GetTrailerText (YEncHeader header, uint checksum, uint? fileChecksum)
		{
			var text = "=yend size=" + header.DecodedSize.ToString (CultureInfo.InvariantCulture);

			// Size reports the decoded bytes of this block. For a part that is End − Begin + 1,
			// not the whole file size that appears in the =ybegin line.
			if (header.PartNumber != 0) {
				text = text + " part=" + header.PartNumber.ToString (CultureInfo.InvariantCulture);

				if (header.TotalParts != 0)
					text = text + " total=" + header.TotalParts.ToString (CultureInfo.InvariantCulture);

				text = text + " pcrc32=" + checksum.ToString ("x8", CultureInfo.InvariantCulture);
				if (fileChecksum.HasValue)
					text = text + " crc32=" + fileChecksum.Value.ToString ("x8", CultureInfo.InvariantCulture);
			} else {
				text = text + " crc32=" + checksum.ToString ("x8", CultureInfo.InvariantCulture);
			}

			return text;
		}

		byte [] CreateTrailer (YEncHeader header, uint checksum, uint? fileChecksum)
		{
			// The whole-file checksum can only be compared with the computed one when this write
			// covers the entire file: either a single-part post, or a part spanning Begin 1
			// through End equal to Size. For other parts it is written to the trailer unchecked.
			if (fileChecksum.HasValue && (header.PartNumber == 0 || (header.Begin == 1L && header.End == header.Size)) && fileChecksum.Value != checksum)
				throw new FormatException ("The supplied whole-file checksum does not match the source.");

			return ControlLine (GetTrailerText (header, checksum, fileChecksum));
		}

		/// <summary>
		/// Encodes all bytes from a stream.
		/// </summary>
		/// <remarks>
		/// <para>Encodes the bytes and writes them to the output stream.</para>
		/// </remarks>
		/// <returns>The checksum of decoded data.</returns>
		/// <param name="header">The yEnc header describing the encoded content.</param>
		/// <param name="source">The source stream.</param>
		/// <param name="fileChecksum">The CRC32 checksum for the whole file.</param>
		/// <param name="cancellationToken">A cancellation token.</param>
		/// <exception cref="System.ArgumentNullException">
		/// <para><paramref name="header"/> is <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para><paramref name="source"/> is <c>null</c>.</para>
		/// </exception>
		/// <exception cref="System.ArgumentException">
		/// <para>The <paramref name="source"/> does not support reading.</para>
		/// <para>-or-</para>
		/// <para><paramref name="source"/> is the same object as the destination stream.</para>
		/// </exception>
		/// <exception cref="System.ArgumentOutOfRangeException">
		/// <para><see cref="YEncHeader.LineLength"/> is outside the supported range.</para>
		/// </exception>
		/// <exception cref="System.ObjectDisposedException">
		/// <para>The writer has been disposed.</para>
		/// </exception>
		/// <exception cref="System.InvalidOperationException">
		/// <para>The writer has previously failed and cannot be reused.</para>
		/// </exception>
		/// <exception cref="System.OperationCanceledException">
		/// <para>The operation was canceled via the cancellation token.</para>
		/// </exception>
		/// <exception cref="System.IO.IOException">
		/// <para>An I/O error occurred.</para>
		/// </exception>
		public uint Write (YEncHeader header, Stream source, uint? fileChecksum = null, CancellationToken cancellationToken = default)
		{
			var output = CreateHeader (header, source, fileChecksum, cancellationToken);
			var success = false;

			try {
				var encoder = new YEncEncoder (options.NewLineFormat, header.LineLength);
				var input = new byte [4096];
				// Sized for the worst-case expansion of a full 4096-byte input chunk, so one
				// Encode call never outgrows the buffer.
				var buffer = new byte [encoder.EstimateOutputLength (input.Length)];
				long remaining = header.DecodedSize;

				YEncFormat.Write (stream, output, output.Length, cancellationToken);

				while (true) {
					cancellationToken.ThrowIfCancellationRequested ();

					// Asking for one byte more than remains lets an oversized source show itself:
					// a read that returns remaining + 1 bytes trips the "longer than declared"
					// check instead of being silently cut off. With remaining at 0 it asks for one
					// byte, and only a zero-byte read ends the loop.
					var length = remaining >= input.Length ? input.Length : (int) remaining + 1;
					var n = YEncFormat.Read (source, input, length, cancellationToken);

					if (n == 0) {
						if (remaining == 0)
							break;

						throw new FormatException ("The yEnc source is shorter than its declared size.");
					}

					if (n > remaining)
						throw new FormatException ("The yEnc source is longer than its declared size.");

					remaining -= n;
					n = encoder.Encode (input, 0, n, buffer);
					YEncFormat.Write (stream, buffer, n, cancellationToken);
				}

				// Flush emits any partial final line and its line break before the trailer is
				// written.
				var count = encoder.Flush (Array.Empty<byte> (), 0, 0, buffer);
				YEncFormat.Write (stream, buffer, count, cancellationToken);

				// The encoder keeps a running CRC32 value that still needs the final inversion;
				// XOR with 0xffffffff gives the standard CRC32 that the trailer prints as eight
				// lowercase hex digits.
				var checksum = encoder.Checksum ^ 0xffffffff;
				var trailer = CreateTrailer (header, checksum, fileChecksum);
				YEncFormat.Write (stream, trailer, trailer.Length, cancellationToken);
				success = true;

				return checksum;
			} finally {
				if (!success)
					faulted = true;
			}
		}

		/// <summary>
		/// Asynchronously encodes all bytes from a stream.
		/// </summary>
		/// <remarks>
		/// <para>Asynchronously encodes the bytes and writes them to the output stream.</para>
		/// </remarks>
		/// <returns>The checksum of decoded data.</returns>
		/// <param name="header">The yEnc header describing the encoded content.</param>
		/// <param name="source">The source stream.</param>
		/// <param name="fileChecksum">The CRC32 checksum for the whole file.</param>
		/// <param name="cancellationToken">A cancellation token.</param>
		/// <exception cref="System.ArgumentNullException">
		/// <para><paramref name="header"/> is <c>null</c>.</para>
		/// <para>-or-</para>
		/// <para><paramref name="source"/> is <c>null</c>.</para>
		/// </exception>
		/// <exception cref="System.ArgumentException">
		/// <para>The <paramref name="source"/> does not support reading.</para>
		/// <para>-or-</para>
		/// <para><paramref name="source"/> is the same object as the destination stream.</para>
		/// </exception>
		/// <exception cref="System.ArgumentOutOfRangeException">
		/// <para><see cref="YEncHeader.LineLength"/> is outside the supported range.</para>
		/// </exception>
		/// <exception cref="System.ObjectDisposedException">
		/// <para>The writer has been disposed.</para>
		/// </exception>
		/// <exception cref="System.InvalidOperationException">
		/// <para>The writer has previously failed and cannot be reused.</para>
		/// </exception>
		/// <exception cref="System.OperationCanceledException">
		/// <para>The operation was canceled via the cancellation token.</para>
		/// </exception>
		/// <exception cref="System.IO.IOException">
		/// <para>An I/O error occurred.</para>
		/// </exception>
		public async Task<uint> WriteAsync (YEncHeader header, Stream source, uint? fileChecksum = null, CancellationToken cancellationToken = default)
		{
			var output = CreateHeader (header, source, fileChecksum, cancellationToken);
			var success = false;

			try {
				var encoder = new YEncEncoder (options.NewLineFormat, header.LineLength);
				var input = new byte [4096];
				var buffer = new byte [encoder.EstimateOutputLength (input.Length)];
				long remaining = header.DecodedSize;

				await stream.WriteAsync (output, 0, output.Length, cancellationToken).ConfigureAwait (false);

				while (true) {
					cancellationToken.ThrowIfCancellationRequested ();

					// The extra byte past remaining exposes a source longer than DecodedSize; with
					// remaining at 0 only end of stream lets the loop finish.
					var length = remaining >= input.Length ? input.Length : (int) remaining + 1;
					var n = await source.ReadAsync (input, 0, length, cancellationToken).ConfigureAwait (false);

					if (n == 0) {
						if (remaining == 0)
							break;

						throw new FormatException ("The yEnc source is shorter than its declared size.");
					}

					if (n > remaining)
						throw new FormatException ("The yEnc source is longer than its declared size.");

					remaining -= n;
					n = encoder.Encode (input, 0, n, buffer);
					await stream.WriteAsync (buffer, 0, n, cancellationToken).ConfigureAwait (false);
				}

				var count = encoder.Flush (Array.Empty<byte> (), 0, 0, buffer);
				await stream.WriteAsync (buffer, 0, count, cancellationToken).ConfigureAwait (false);

				// Final CRC32 inversion, matching the synchronous path.
				var checksum = encoder.Checksum ^ 0xffffffff;
				var trailer = CreateTrailer (header, checksum, fileChecksum);
				await stream.WriteAsync (trailer, 0, trailer.Length, cancellationToken).ConfigureAwait (false);
				success = true;

				return checksum;
			} finally {
				if (!success)
					faulted = true;
			}
		}

		/// <summary>
		/// Releases the resources used by the <see cref="YEncWriter"/>.
		/// </summary>
		/// <remarks>
		/// <para>Releases the resources used by the <see cref="YEncWriter"/> and closes the
		/// underlying stream unless it was to be left open.</para>
		/// </remarks>
		public void Dispose ()
		{
			// Repeated calls are ignored, so the stream is disposed at most once.
			if (disposed)
				return;

			disposed = true;

			if (!leaveOpen)
				stream.Dispose ();
		}

		readonly YEncOptions options;
		readonly Stream stream;
		readonly bool leaveOpen;
		readonly byte[] newLine;
		bool disposed;
		bool faulted;

		static readonly byte[] IllegalFilenameCharacters = { 0, (byte) '\r', (byte) '\n' };
	}
}
