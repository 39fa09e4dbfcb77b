using System.Threading;

namespace MimeKit.IO {
	/// <summary>
	/// A stream whose reads can be canceled.
	/// </summary>
	public interface ICancellableStream
	{
		/// <summary>
		/// Read a sequence of bytes, stopping early if the operation is canceled.
		/// </summary>
		/// <returns>The number of bytes read, or <c>0</c> at the end of the stream.</returns>
		/// <param name="buffer">The buffer to read into.</param>
		/// <param name="offset">The offset into the buffer.</param>
		/// <param name="count">The maximum number of bytes to read.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		int Read (byte[] buffer, int offset, int count, CancellationToken cancellationToken);
	}
}
