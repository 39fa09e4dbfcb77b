using System;
using System.IO;
using System.Threading;

using MimeKit.IO;

namespace MimeKit {
	/// <summary>
	/// Content held in a stream.
	/// </summary>
	public class MimeContent : IMimeContent
	{
		/// <summary>
		/// Initialize a new instance of the <see cref="MimeContent"/> class.
		/// </summary>
		/// <param name="stream">The stream holding the content from its start.</param>
		/// <param name="encoding">The encoding of the content.</param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="stream"/> is <c>null</c>.
		/// </exception>
		public MimeContent (Stream stream, ContentEncoding encoding)
		{
			Stream = stream ?? throw new ArgumentNullException (nameof (stream));
			Encoding = encoding;
		}

		/// <summary>
		/// Get the stream holding the content.
		/// </summary>
		/// <value>The content stream.</value>
		public Stream Stream { get; }

		/// <summary>
		/// Get the encoding of the content.
		/// </summary>
		/// <value>The encoding.</value>
		public ContentEncoding Encoding { get; }

		/// <summary>
		/// Open a new read-only stream over the whole content, from its start when the content's
		/// stream can seek. Disposing it leaves the content's stream open.
		/// </summary>
		/// <returns>The stream.</returns>
		public Stream Open ()
		{
			return new ContentStream (Stream);
		}

		/// <summary>
		/// Reads the source at its own position, so several readers may share one source.
		/// </summary>
		sealed class ContentStream : Stream, ICancellableStream
		{
			readonly Stream source;
			long position;

			public ContentStream (Stream source)
			{
				this.source = source;
			}

			public override bool CanRead => true;

			public override bool CanSeek => false;

			public override bool CanWrite => false;

			public override long Length => throw new NotSupportedException ();

			public override long Position {
				get { return position; }
				set { throw new NotSupportedException (); }
			}

			public override int Read (byte[] buffer, int offset, int count)
			{
				if (source.CanSeek)
					source.Position = position;

				int nread = source.Read (buffer, offset, count);
				position += nread;

				return nread;
			}

			public int Read (byte[] buffer, int offset, int count, CancellationToken cancellationToken)
			{
				cancellationToken.ThrowIfCancellationRequested ();

				return Read (buffer, offset, count);
			}

			public override void Flush ()
			{
			}

			public override long Seek (long offset, SeekOrigin origin) => throw new NotSupportedException ();

			public override void SetLength (long value) => throw new NotSupportedException ();

			public override void Write (byte[] buffer, int offset, int count) => throw new NotSupportedException ();
		}
	}
}
