using System;

using MimeKit.IO;

namespace MimeKit {
	/// <summary>
	/// A MIME part containing an <see cref="MimeKit.MimeMessage"/>.
	/// </summary>
	/// <remarks>
	/// Represents a MIME part containing an <see cref="MimeKit.MimeMessage"/>
	/// encoded using the message/rfc822 media type.
	/// </remarks>
	public class MessagePart : MimeEntity
	{
		/// <summary>
		/// Get the message contained within the message/rfc822 body part.
		/// </summary>
		/// <remarks>
		/// Gets the message contained within the message/rfc822 body part.
		/// </remarks>
		/// <value>The message.</value>
		public MimeMessage Message => Content.Open ().ParseMessage ();

		/// <summary>
		/// Prepare the <see cref="MessagePart"/> to be encoded with the specified encoding constraints.
		/// </summary>
		/// <remarks>
		/// Prepares the <see cref="MessagePart"/> to be encoded with the specified encoding constraints.
		/// </remarks>
		/// <param name="constraint">The encoding constraint.</param>
		/// <param name="maxLineLength">The maximum width of a line when encoding.</param>
		public override void Prepare (EncodingConstraint constraint, int maxLineLength = 78)
		{
			// With no content or no constraint, the early return also leaves the content headers
			// unprepared.
			if (ContentObject is null || constraint == EncodingConstraint.None)
				return;

			using (var memory = new MemoryBlockStream ()) {
				ContentObject.DecodeTo (memory);

				using (var measure = new MeasuringStream ()) {
					using (var filtered = new FilteredStream (measure)) {
						filtered.Add (EncoderFilter.Create (ContentEncoding));
						// DecodeTo leaves the position at the end; without rewinding, CopyTo would
						// copy nothing and the measurement would be empty.
						memory.Position = 0;

						memory.CopyTo (filtered);
						// Flush pushes any output the encoder filter still holds into the
						// measuring stream before its counts are used.
						filtered.Flush ();
					}

					ConstrainEncoding (constraint, measure);
				}
			}

			foreach (var part in ContentHeaders)
				part.Prepare (ContentEncoding);
		}
	}
}
