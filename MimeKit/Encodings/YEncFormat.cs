using System;
using System.IO;
using System.Threading;

namespace MimeKit.Encodings {
	/// <summary>
	/// Stream checks and I/O helpers for the yEnc writer.
	/// </summary>
	static class YEncFormat
	{
		/// <summary>
		/// Checks that the stream is not null and can write (for <paramref name="write"/>) or read.
		/// </summary>
		internal static void ValidateStream (Stream stream, bool write, string paramName)
		{
			if (stream == null)
				throw new ArgumentNullException (paramName);

			if (write && !stream.CanWrite)
				throw new ArgumentException ("The stream does not support writing.", paramName);

			if (!write && !stream.CanRead)
				throw new ArgumentException ("The stream does not support reading.", paramName);
		}

		/// <summary>
		/// Writes the first <paramref name="count"/> bytes of the buffer.
		/// </summary>
		internal static void Write (Stream stream, byte[] buffer, int count, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested ();
			stream.Write (buffer, 0, count);
		}

		/// <summary>
		/// Reads up to <paramref name="count"/> bytes into the start of the buffer.
		/// </summary>
		/// <returns>The number of bytes read, or 0 at the end of the stream.</returns>
		internal static int Read (Stream stream, byte[] buffer, int count, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested ();
			return stream.Read (buffer, 0, count);
		}
	}
}
