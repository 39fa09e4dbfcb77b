using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;

using MimeKit.IO;
using MimeKit.IO.Filters;
using MimeKit.Text;
using MimeKit.Utils;

namespace MimeKit.Tnef {
	/// <summary>
	/// Converts a parsed <see cref="TnefMessage"/> into an equivalent <see cref="MimeMessage"/>.
	/// </summary>
	/// <remarks>
	/// <para>
	/// When a message carries a MIME skeleton, the skeleton is used as the basis of the result
	/// when it can be filled in completely. Otherwise, the content model (the body alternatives,
	/// the attachments and the address, date and threading properties) is mapped onto
	/// equivalent MIME constructs instead.
	/// </para>
	/// <para>
	/// Anything which cannot be represented, or whose content could not be recovered, is
	/// reported as a <see cref="TnefConversionLoss"/> rather than by throwing an exception.
	/// </para>
	/// </remarks>
	internal sealed class TnefMessageConverter
	{
		const string SkeletonContentIdField = "X-Exchange-MIME-Skeleton-Content-Id";
		const string MessageFlagField = "X-Message-Flag";
		const int BufferSize = 4096;

		static readonly string[] ExchangeInternalHeaderPrefixes = {
			"X-Microsoft-Exchange-Organization", "X-Microsoft-Exchange-Forest",
			"X-MS-Exchange-Organization-", "X-MS-Exchange-Forest-"
		};

		readonly List<TnefConversionLoss> losses;
		readonly CancellationToken cancellationToken;
		readonly TnefConversionOptions options;
		readonly Encoding fallbackEncoding;
		readonly TnefMessage tnef;
		readonly bool embedded;

		HtmlReferences htmlReferences;
		HashSet<MimeEntity> displayedImages;
		// The decoded (uncompressed) RTF body, if the message has one. It is decoded once and
		// then reused so that decoding (and its CRC validation) happens only once.
		MemoryBlockStream decodedRtf;
		MemoryBlockStream rtfHtml;
		bool? rtfExtractsHtml;
		TnefMessageBody rtfBody;
		BestBodyFormat? bestBody;
		byte[] buffer;

		TnefMessageConverter (TnefMessage tnef, TnefConversionOptions options, List<TnefConversionLoss> losses, bool embedded, CancellationToken cancellationToken)
		{
			fallbackEncoding = CharsetUtils.GetEncodingOrDefault (tnef.Codepage, TnefReader.DefaultEncoding);
			this.cancellationToken = cancellationToken;
			this.embedded = embedded;
			this.options = options;
			this.losses = losses;
			this.tnef = tnef;
		}

		public static TnefConversionResult Convert (TnefMessage tnef, TnefConversionOptions options, CancellationToken cancellationToken)
		{
			var losses = new List<TnefConversionLoss> ();

			var converter = new TnefMessageConverter (tnef, options, losses, false, cancellationToken);

			var message = converter.Convert ();

			return new TnefConversionResult (message, losses.AsReadOnly ());
		}

		MimeMessage Convert ()
		{
			cancellationToken.ThrowIfCancellationRequested ();

			// The finally block releases the cached RTF streams on every path, including skeleton
			// success and exceptions; streams handed to parts have already had their fields
			// cleared.
			try {
				// The RTF body is decoded up front: it is needed to convert the message in every path
				// and the decoding is where a (possibly corrupt) compressed CRC gets checked.
				PrepareRtfBody ();

				// When present, the MIME skeleton is the sender's original encoding and takes
				// precedence; it is only used when it could be filled in completely.
				var skeleton = tnef.Properties.GetBytes (TnefPropertyTag.MimeSkeleton);
				MimeMessage message;

				// A skeleton that cannot be filled in returns null, and conversion falls back to
				// the property model.
				if (skeleton != null && skeleton.Length > 0) {
					message = ConvertSkeleton (skeleton);
					if (message != null)
						return message;
				}

				return ConvertProperties ();
			} finally {
				decodedRtf?.Dispose ();
				decodedRtf = null;

				rtfHtml?.Dispose ();
				rtfHtml = null;
			}
		}

		void AddLoss (TnefConversionLossKind kind, string description)
		{
			losses.Add (new TnefConversionLoss (kind, description));
		}

		void CopyTo (Stream source, Stream destination)
		{
			buffer ??= new byte[BufferSize];

			int nread;

			while ((nread = source.Read (buffer, 0, buffer.Length)) > 0) {
				cancellationToken.ThrowIfCancellationRequested ();
				destination.Write (buffer, 0, nread);
			}
		}

		MemoryBlockStream Copy (Stream source)
		{
			// The source is always disposed, so callers pass ownership of the stream they opened.
			using (source) {
				var content = new MemoryBlockStream ();

				try {
					CopyTo (source, content);
					content.Position = 0;
				} catch {
					content.Dispose ();
					throw;
				}

				return content;
			}
		}

		MemoryBlockStream Transcode (Stream source, Encoding sourceEncoding, Encoding targetEncoding)
		{
			var filtered = new FilteredStream (source);

			filtered.Add (new CharsetFilter (sourceEncoding, targetEncoding));

			return Copy (filtered);
		}

		ContentEncoding GetBestEncoding (Stream content)
		{
			var filter = new BestEncodingFilter ();

			buffer ??= new byte[BufferSize];

			int nread;

			// Only scans the content to choose a transfer encoding; the position is reset
			// afterwards so the content can still be written in full.
			while ((nread = content.Read (buffer, 0, buffer.Length)) > 0)
				filter.Filter (buffer, 0, nread, out _, out _);

			filter.Flush (buffer, 0, 0, out _, out _);
			content.Position = 0;

			// The constraint asks for a 7-bit-safe encoding with lines of at most 78 characters.
			return filter.GetBestEncoding (EncodingConstraint.SevenBit, 78);
		}

		static string GetHtmlMetaCharset (TnefMessageBody body)
		{
			using (var stream = body.OpenRead ()) {
				// Latin-1 decodes any byte sequence without failing, which is enough to find ASCII
				// meta tags before the real charset is known.
				using (var reader = new StreamReader (stream, CharsetUtils.Latin1, false)) {
					var tokenizer = new HtmlTokenizer (reader);

					while (tokenizer.ReadNextToken (out var token)) {
						if (token.Kind != HtmlTokenKind.Tag)
							continue;

						var tag = (HtmlTagToken) token;

						// Only the head can declare the charset, so scanning stops at the body or
						// the end of the head.
						if (tag.Id == HtmlTagId.Body || (tag.Id == HtmlTagId.Head && tag.IsEndTag))
							break;

						if (tag.Id != HtmlTagId.Meta || tag.IsEndTag)
							continue;

						string httpEquiv = null, content = null, charset = null;

						for (int i = 0; i < tag.Attributes.Count; i++) {
							switch (tag.Attributes[i].Id) {
							case HtmlAttributeId.HttpEquiv:
								httpEquiv ??= tag.Attributes[i].Value;
								break;
							case HtmlAttributeId.Content:
								content ??= tag.Attributes[i].Value;
								break;
							case HtmlAttributeId.Charset:
								charset ??= tag.Attributes[i].Value;
								break;
							}
						}

						if (!string.IsNullOrWhiteSpace (charset))
							return charset.Trim ();

						// Falls back to the http-equiv form, as in content="text/html;
						// charset=..."; the charset attribute wins when both are present.
						if (httpEquiv is not null && content is not null &&
							httpEquiv.Equals ("Content-Type", StringComparison.OrdinalIgnoreCase) &&
							ContentType.TryParse (content, out var type) && !string.IsNullOrEmpty (type.Charset))
							return type.Charset;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Determines whether the given body can be decoded with the specified code page.
		/// </summary>
		/// <remarks>
		/// <para>
		/// This is used to decide whether a declared charset can be trusted: some senders declare
		/// a charset but store the body in a different encoding, in which case the declared
		/// charset would render as mojibake.
		/// </para>
		/// </remarks>
		bool CanDecode (TnefMessageBody body, int codepage)
		{
			Decoder decoder;

			try {
				// Exception fallbacks make any byte sequence invalid in this code page throw
				// DecoderFallbackException, which is the signal for "cannot decode".
				decoder = Encoding.GetEncoding (codepage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetDecoder ();
			} catch (ArgumentException) {
				return false;
			} catch (NotSupportedException) {
				return false;
			}

			buffer ??= new byte[BufferSize];

			try {
				using (var content = body.OpenRead ()) {
					int nread;

					while ((nread = content.Read (buffer, 0, buffer.Length)) > 0) {
						cancellationToken.ThrowIfCancellationRequested ();
						decoder.GetCharCount (buffer, 0, nread, false);
					}

					// The final flush call reports a truncated multi-byte sequence at the end of
					// the body.
					decoder.GetCharCount (buffer, 0, 0, true);
				}
			} catch (DecoderFallbackException) {
				return false;
			}

			return true;
		}

		Encoding GetHtmlEncoding (TnefMessageBody body)
		{
			var charset = GetHtmlMetaCharset (body);

			if (charset is not null) {
				var codepage = CharsetUtils.GetCodePage (charset);

				// A declared charset is used only when the body actually decodes with it;
				// otherwise the body's own encoding or the TNEF code page is used.
				if (codepage != -1 && CanDecode (body, codepage))
					return Encoding.GetEncoding (codepage);
			}

			return body.Encoding ?? fallbackEncoding;
		}

		MemoryBlockStream DecodeRtf (TnefMessageBody body, out RtfCompressedToRtf filter)
		{
			var filtered = new FilteredStream (body.OpenRead ());

			filter = new RtfCompressedToRtf ();
			filtered.Add (filter);

			return Copy (filtered);
		}

		void PrepareRtfBody ()
		{
			var body = tnef.RtfBody;

			if (body is null)
				return;

			var decoded = DecodeRtf (body, out var filter);

			// Any mode other than compressed or uncompressed means the RTF could not be decoded,
			// so the body is dropped and rtfBody stays null, and every RTF path treats the message
			// as having no RTF.
			switch (filter.CompressionMode) {
			case RtfCompressionMode.Compressed:
			case RtfCompressionMode.Uncompressed:
				break;
			default:
				decoded.Dispose ();
				AddLoss (TnefConversionLossKind.InvalidRtfBody, $"The compressed RTF body has an unknown compression type (0x{(uint) filter.CompressionMode:X8}) and was dropped.");
				return;
			}

			// A bad CRC is reported as a loss; the decoded body is still used.
			if (filter.CompressionMode == RtfCompressionMode.Compressed && !filter.IsValidCrc32)
				AddLoss (TnefConversionLossKind.RtfChecksumMismatch, "The CRC of the compressed RTF body does not match its content, so the RTF body may be corrupt.");

			decodedRtf = decoded;
			rtfBody = body;
		}

		void SetBodyContent (MimePart part, TnefMessageBody body)
		{
			MemoryBlockStream content;
			string charset;

			// NOTE: The decoded RTF body is handed to the generated part instead of being recopied.
			if (body.Format == TnefMessageBodyFormat.CompressedRtf) {
				// The cached decoded RTF is taken over by the part and the field is cleared, so
				// the finally block in Convert does not dispose a stream the part now owns. A
				// second CompressedRtf body decodes afresh.
				content = decodedRtf ?? DecodeRtf (body, out _);
				// Clearing this also means later ReadRtf or ConvertRtf calls decode the body
				// again.
				decodedRtf = null;
				charset = null;
			} else if (body.Tag.ValueTnefType == TnefPropertyType.Unicode) {
				// The body text is always UTF-16. Re-encode it as UTF-8.
				content = Transcode (body.OpenRead (), Encoding.Unicode, CharsetUtils.UTF8);
				charset = "utf-8";
			} else {
				// HTML bodies may declare their own charset in a meta tag.
				var encoding = body.Format == TnefMessageBodyFormat.Html
					? GetHtmlEncoding (body)
					: body.Encoding ?? fallbackEncoding;

				content = Copy (body.OpenRead ());
				charset = CharsetUtils.GetMimeCharset (encoding);
			}

			part.Content = new MimeContent (content, ContentEncoding.Unspecified);

			if (charset is not null)
				part.ContentType.Charset = charset;
		}

		TextPart CreateBodyPart (string subtype, TnefMessageBody body)
		{
			var part = new TextPart (subtype);

			try {
				SetBodyContent (part, body);
			} catch {
				part.Dispose ();
				throw;
			}

			return part;
		}

		/// <summary>
		/// Determines whether the compressed RTF body should be used as the message body.
		/// </summary>
		bool UseRtfBody ()
		{
			if (rtfBody is null)
				return false;

			// Use the RTF body when it is the advertised best representation...
			if (GetBestBody () == BestBodyFormat.Rtf)
				return true;

			// ...or, failing that, when there is no plain or HTML body to prefer.
			return tnef.TextBody is null && tnef.HtmlBody is null;
		}

		// The decoded RTF is converted into a new MemoryBlockStream, which is disposed if the
		// conversion fails.
		MemoryBlockStream ConvertRtf (TextConverter converter)
		{
			// Decodes lazily if the cached copy was taken or never made; the cached stream stays
			// owned by the converter and is only rewound here.
			var rtf = decodedRtf ?? (decodedRtf = DecodeRtf (rtfBody, out _));
			var content = new MemoryBlockStream ();

			try {
				cancellationToken.ThrowIfCancellationRequested ();

				converter.OutputEncoding = new UTF8Encoding (false);
				// The cached RTF may have been read before, so it is rewound before each
				// conversion.
				rtf.Position = 0;

				converter.Convert (rtf, content);
				content.Position = 0;
			} catch {
				content.Dispose ();
				throw;
			}

			return content;
		}

		static TextPart CreateRtfBodyPart (string subtype, MemoryBlockStream content)
		{
			var part = new TextPart (subtype) {
				Content = new MimeContent (content, ContentEncoding.Unspecified)
			};

			part.ContentType.Charset = "utf-8";

			return part;
		}

		/// <summary>
		/// Determines whether the compressed RTF body is a conversion of HTML (i.e. an
		/// "Exchange-encapsulated" RTF body) which contains encapsulated HTML.
		/// </summary>
		bool RtfExtractsHtml ()
		{
			return rtfExtractsHtml ??= ReadRtf (new RtfToHtml ().ExtractsEncapsulatedHtml);
		}

		TextPart CreateCalendarPart (TnefCalendarBuilder calendar)
		{
			var part = new TextPart ("calendar");

			try {
				// Render straight into a block stream which, once it is handed to the part,
				// is released with the part if the computation is aborted part-way.
				var content = new MemoryBlockStream ();

				part.Content = new MimeContent (content, ContentEncoding.Unspecified);

				calendar.WriteTo (content);
				content.Position = 0;

				part.ContentType.Charset = "utf-8";
				part.ContentType.Parameters["method"] = calendar.Method;
				part.ContentTransferEncoding = GetBestEncoding (content);
			} catch {
				part.Dispose ();
				throw;
			}

			return part;
		}

		/// <summary>
		/// Creates the calendar builder for the message's calendar data, or
		/// <c>null</c> when calendar synthesis is not requested, there is no calendar item,
		/// or the calendar data is invalid.
		/// </summary>
		TnefCalendarBuilder CreateCalendar ()
		{
			if (!options.GenerateCalendar)
				return null;

			try {
				return TnefCalendarBuilder.Create (tnef, fallbackEncoding, options.MaxCalendarExceptions, options.MaxCalendarExceptionsSize, AddLoss, cancellationToken);
			} catch (ArgumentOutOfRangeException) {
				AddLoss (TnefConversionLossKind.InvalidCalendarData, "The calendar data has a date that is out of range, so no text/calendar part was generated.");
			}

			return null;
		}

		// Marks the positions of the attachments within the RTF document with images and/or
		// captions, in the order in which the attachments are rendered.
		void PrepareRtfPlaceholders (RtfToHtml html, RtfToText text, MimeEntity[] attachments)
		{
			var callback = options.AttachmentPlaceholderCallback;

			// Replay the attachments in RenderingPosition order (with the attachments that do
			// not declare a position at the end).
			var order = new List<ulong> ();
			for (int i = 0; i < tnef.Attachments.Count; i++) {
				var properties = tnef.Attachments[i].Properties;

				if (properties.GetBoolean (TnefPropertyTag.AttachmentHidden) == true)
					continue;

				var position = properties.GetInt32 (TnefPropertyTag.RenderingPosition);

				// The sort key packs the rendering position into the high 32 bits and the
				// attachment index into the low 32 bits, so sorting orders by position and breaks
				// ties by index. A missing position becomes 0xFFFFFFFF, which sorts last; for
				// example position 5 at index 2 becomes 0x0000000500000002.
				if (position != -1)
					order.Add (((ulong) (uint) (position ?? -1) << 32) | (uint) i);
			}

			order.Sort ();

			var images = new MimePart[order.Count];
			string[] texts = null;
			int nimages = 0;

			for (int i = 0; i < order.Count; i++) {
				// The low 32 bits hold the attachment index, so this recovers which attachment
				// occupies ordinal slot i.
				int index = (int) (order[i] & 0xffffffff);
				var entity = attachments[index];

				if (entity is MimePart image && IsDisplayableImage (image)) {
					images[i] = image;
					nimages++;
				}

				// The caller's placeholder callback is asked about the TNEF attachment itself.
				if (callback is not null) {
					string caption = callback (tnef.Attachments[index], entity);

					// An empty string leaves the position unmarked.
					if (!string.IsNullOrEmpty (caption)) {
						texts ??= new string[order.Count];
						texts[i] = caption;
					}
				}
			}

			if (nimages == 0 && texts is null)
				return;

			// A count of -1 means the placeholders could not be counted, and the text count is
			// then done separately.
			int count = ReadRtf (html.CountObjectPlaceholders);

			if (texts is not null) {
				int textCount = count != -1 ? count : ReadRtf (text.CountObjectPlaceholders);

				// Captions are written in place only when the RTF has exactly one placeholder per
				// ordered attachment; otherwise the slots cannot be matched, so the captions are
				// appended as a footer instead.
				if (textCount == texts.Length) {
					text.AttachmentPlaceholderCallback = (index, writer) => {
						var caption = texts[index];

						if (caption is not null)
							writer.Write (caption);
					};
				} else {
					var footer = new StringBuilder ();

					foreach (var caption in texts) {
						if (caption is not null)
							footer.Append (Environment.NewLine).Append (caption);
					}

					text.Footer = footer.Append (Environment.NewLine).ToString ();
				}
			}

			// When the HTML placeholders could not be counted, the HTML rendering is left unchanged.
			if (count == -1)
				return;

			if (nimages > 0)
				PrepareDisplayedImages (images, attachments);

			// Images go in place only when the HTML placeholder count matches the ordered
			// attachments one to one; any mismatch falls back to a footer listing every image or
			// caption.
			if (count == images.Length) {
				html.AttachmentPlaceholderCallback = (index, writer) => WritePlaceholder (writer, images[index], texts?[index]);
			} else {
				using (var stringWriter = new StringWriter ()) {
					using (var writer = new HtmlWriter (stringWriter, false)) {
						// Ordinal indices, for the image and caption lookups.
						for (int i = 0; i < images.Length; i++) {
							if (images[i] is null && texts?[i] is null)
								continue;

							writer.WriteStartTag (HtmlTagId.Div);
							WritePlaceholder (writer, images[i], texts?[i]);
							writer.WriteEndTag (HtmlTagId.Div);
						}
					}

					html.FooterFormat = HeaderFooterFormat.Html;
					html.Footer = stringWriter.ToString ();
				}
			}
		}

		// The decoded, in-memory RTF document, decoded once and rewound before each scan.
		T ReadRtf<T> (Func<TextReader, CancellationToken, T> read)
		{
			var rtf = decodedRtf ?? (decodedRtf = DecodeRtf (rtfBody, out _));

			rtf.Position = 0;

			// leaveOpen is true so the cached RTF stream survives the reader; Latin-1 maps every
			// byte to one char, so RTF bytes pass through unchanged.
			using (var reader = new StreamReader (rtf, CharsetUtils.Latin1, false, BufferSize, true))
				return read (reader, cancellationToken);
		}

		static void WritePlaceholder (HtmlWriter writer, MimePart image, string text)
		{
			if (image is not null) {
				WriteImage (writer, image);
			} else if (text is not null) {
				writer.WriteText (text);
			}
		}

		static bool IsDisplayableImage (MimePart part)
		{
			// TextPart and TnefPart are never treated as images, and neither is a part without a
			// content stream.
			if (part is TextPart || part is TnefPart || part.Content?.Stream is not Stream stream)
				return false;

			// Only image (or indeterminate) content is a candidate image, and only image
			// content which a client can actually render is kept: both the labelled
			// content-type (which may be stale after a conversion) and the content itself
			// must be recognized as images.
			if (!part.ContentType.IsMimeType ("image", "*") && !part.ContentType.IsMimeType ("application", "octet-stream"))
				return false;

			// The sniff rewinds the stream, so the part's content is left readable from the start.
			return SniffImageSubtype (stream, out _) is not null;
		}

		/// <summary>
		/// Normalizes the displayed images and gives them content-ids which the converted
		/// bodies can refer to.
		/// </summary>
		/// <remarks>
		/// <para>
		/// An image without a content-id, or whose content-id is shared with another
		/// attachment, is given a new unique content-id.
		/// </para>
		/// </remarks>
		void PrepareDisplayedImages (MimePart[] images, MimeEntity[] attachments)
		{
			// The number of attachments which declare each content-id.
			var declared = new Dictionary<string, int> (StringComparer.OrdinalIgnoreCase);

			foreach (var entity in attachments) {
				// Null entries are attachments that were dropped or replaced by calendar
				// exceptions.
				string contentId = entity?.ContentId;

				if (contentId is not null)
					declared[contentId] = declared.TryGetValue (contentId, out int count) ? count + 1 : 1;
			}

			displayedImages = new HashSet<MimeEntity> ();

			foreach (var image in images) {
				if (image is null || !displayedImages.Add (image))
					continue;

				image.ContentType.MediaType = "image";
				// The sniff succeeded in IsDisplayableImage, so this never yields null.
				image.ContentType.MediaSubtype = SniffImageSubtype (image.Content.Stream, out _);

				// Give the image a unique content-id which its references always bind to.
				if (image.ContentId is null || declared[image.ContentId] > 1) {
					string contentId;

					// Generated ids are retried until they collide with no declared id.
					do {
						contentId = MimeUtils.GenerateMessageId ();
					} while (declared.ContainsKey (contentId));

					// The old id's count drops so a later image that shares it may become unique.
					if (image.ContentId is not null)
						declared[image.ContentId]--;

					image.ContentId = contentId;
					declared[contentId] = 1;
				}

				// Display the image inline, instead of as an attachment.
				if (image.ContentDisposition is null)
					image.ContentDisposition = new ContentDisposition ("inline");
				else
					image.ContentDisposition.Disposition = "inline";
			}
		}

		static void WriteImage (HtmlWriter writer, MimePart image)
		{
			writer.WriteEmptyElementTag (HtmlTagId.Image);
			writer.WriteAttribute (HtmlAttributeId.Src, "cid:" + EncodeContentIdUrl (image.ContentId));

			// The display name, for clients which do not display the image itself.
			var name = image.FileName ?? image.ContentType.Name;

			if (!string.IsNullOrEmpty (name))
				writer.WriteAttribute (HtmlAttributeId.Alt, name);
		}

		// Percent-encodes the UTF-8 bytes of a content-id for use in a URL, leaving the
		// unreserved characters and sub-delimiters unencoded.
		static string EncodeContentIdUrl (string contentId)
		{
			var utf8 = Encoding.UTF8.GetBytes (contentId);
			var encoded = new StringBuilder (utf8.Length);

			foreach (byte c in utf8) {
				// Unreserved characters and sub-delimiters, plus ':' and '@', stay literal; every
				// other byte becomes %XX. For example a space becomes "%20" and "é" (UTF-8 C3 A9)
				// becomes "%C3%A9".
				if ((c >= (byte) 'A' && c <= (byte) 'Z') || (c >= (byte) 'a' && c <= (byte) 'z') || (c >= (byte) '0' && c <= (byte) '9') || "-._~!$&'()*+,;=:@".IndexOf ((char) c) != -1) {
					encoded.Append ((char) c);
				} else {
					encoded.Append ('%');
					encoded.Append ("0123456789ABCDEF"[c >> 4]);
					encoded.Append ("0123456789ABCDEF"[c & 0xf]);
				}
			}

			return encoded.ToString ();
		}

		MimeEntity CreateBody (TnefCalendarBuilder calendar, MimeEntity[] attachments)
		{
			var alternatives = new List<MimeEntity> (4);

			try {
				if (UseRtfBody ()) {
					var html = new RtfToHtml ();
					var text = new RtfToText ();

					PrepareRtfPlaceholders (html, text, attachments);

					alternatives.Add (CreateRtfBodyPart ("plain", ConvertRtf (text)));

					// Reuse the HTML rendering generated while checking for an encapsulated
					// HTML body, rather than converting the RTF document a second time, unless
					// placeholders or a footer were prepared, which that rendering lacks.
					var content = (html.AttachmentPlaceholderCallback is null && html.Footer is null ? rtfHtml : null) ?? ConvertRtf (html);
					// Clearing the field hands a reused stream over to the part, so the finally
					// block in Convert does not dispose it.
					if (content == rtfHtml)
						rtfHtml = null;

					// The HTML cached while scanning references has been read to its end, so it is
					// rewound before the part uses it.
					content.Position = 0;

					alternatives.Add (CreateRtfBodyPart ("html", content));
				} else {
					if (tnef.TextBody is not null)
						alternatives.Add (CreateBodyPart ("plain", tnef.TextBody));

					if (tnef.HtmlBody is not null)
						alternatives.Add (CreateBodyPart ("html", tnef.HtmlBody));
				}

				if (calendar is not null)
					alternatives.Add (CreateCalendarPart (calendar));
			} catch {
				foreach (var alternative in alternatives)
					alternative.Dispose ();

				throw;
			}

			if (alternatives.Count == 0)
				return null;

			if (alternatives.Count == 1)
				return alternatives[0];

			var body = new MultipartAlternative ();

			foreach (var part in alternatives)
				body.Add (part);

			return body;
		}

		BestBodyFormat GetBestBody ()
		{
			return bestBody ??= ComputeBestBody ();
		}

		BestBodyFormat ComputeBestBody ()
		{
			// The declared native body wins, except that RTF is chosen only when the RTF body
			// survived decoding; unknown values fall through to the heuristic below.
			if (tnef.Properties.GetInt32 (TnefPropertyTag.NativeBody) is int native) {
				switch (native) {
				case TnefNativeBody.PlainText:
					return BestBodyFormat.PlainText;
				case TnefNativeBody.Rtf when rtfBody is not null:
					return BestBodyFormat.Rtf;
				case TnefNativeBody.Html:
					return BestBodyFormat.Html;
				}
			}

			bool hasText = tnef.TextBody is not null;
			bool hasRtf = rtfBody is not null;
			bool hasHtml = tnef.HtmlBody is not null;

			if (!hasText && !hasRtf && !hasHtml)
				return BestBodyFormat.Undefined;

			// RtfInSync means the RTF is current, so it outranks the other representations;
			// otherwise the HTML or the plain text is preferred.
			bool inSync = tnef.Properties.GetBoolean (TnefPropertyTag.RtfInSync) == true;

			if (hasRtf && hasHtml)
				return inSync ? BestBodyFormat.Rtf : BestBodyFormat.Html;

			if (hasText && hasRtf)
				return inSync ? BestBodyFormat.Rtf : BestBodyFormat.PlainText;

			if (hasRtf)
				return BestBodyFormat.Rtf;

			if (hasHtml && !hasText)
				return BestBodyFormat.Html;

			return BestBodyFormat.PlainText;
		}

		// A label which identifies the attachment in loss descriptions.
		static string GetAttachmentLabel (TnefAttachment attachment, int index)
		{
			var filename = attachment.FileName ?? attachment.Properties.GetString (TnefPropertyTag.DisplayNameW);

			if (!string.IsNullOrEmpty (filename))
				return "\"" + filename + "\"";

			return "#" + (index + 1).ToString (CultureInfo.InvariantCulture);
		}

		// Types which are not used for an ordinary attachment part.
		static bool IsForbiddenAttachmentType (ContentType contentType)
		{
			return contentType.IsMimeType ("multipart", "*") ||
				contentType.IsMimeType ("message", "*") ||
				contentType.IsMimeType ("application", "applefile") ||
				contentType.IsMimeType ("application", "mac-binhex40");
		}

		static bool TryParseMsgId (string value, out string msgid)
		{
			msgid = string.Empty;

			if (string.IsNullOrWhiteSpace (value))
				return false;

			var bytes = Encoding.UTF8.GetBytes (value);
			int index = 0;

			if (!ParseUtils.TryParseMsgId (bytes, ref index, bytes.Length, false, false, out var id))
				return false;

			if (!ParseUtils.TryParseMsgIdValue (id, out _))
				return false;

			msgid = id;

			return true;
		}

		HtmlReferences GetHtmlReferences ()
		{
			if (htmlReferences is not null)
				return htmlReferences;

			var html = tnef.HtmlBody;

			htmlReferences = new HtmlReferences ();

			if (UseRtfBody ()) {
				// References are scanned only when the RTF encapsulates HTML and at least one
				// rendered attachment has a key to look for.
				if (RtfExtractsHtml () && htmlReferences.AddCandidates (tnef.Attachments)) {
					// The Exchange-encapsulated RTF body decodes to the original HTML,
					// which an attachment refers to as it would appear in that HTML.
					rtfHtml = ConvertRtf (new RtfToHtml ());

					// leaveOpen keeps rtfHtml usable after the scan, because CreateBody reuses it
					// as the HTML body.
					using (var reader = new StreamReader (rtfHtml, Encoding.UTF8, false, BufferSize, true))
						htmlReferences.Scan (reader, cancellationToken);
				}
			} else if (html is not null && htmlReferences.AddCandidates (tnef.Attachments)) {
				// A Unicode body is stored as UTF-16; otherwise the meta charset or the fallback
				// applies.
				var encoding = html.Tag.ValueTnefType == TnefPropertyType.Unicode ? Encoding.Unicode : GetHtmlEncoding (html);

				using (var stream = html.OpenRead ())
				using (var reader = new StreamReader (stream, encoding, false))
					htmlReferences.Scan (reader, cancellationToken);
			}

			return htmlReferences;
		}

		bool IsInline (TnefAttachment attachment)
		{
			// Embedded messages are never rendered in the message body.
			if (attachment.IsEmbeddedMessage || attachment.Method == TnefAttachMethod.EmbeddedMessage)
				return false;

			// The Exchange-encapsulated RTF body is converted from the original HTML body,
			// which an attachment refers to as it appears in that HTML body.
			if (UseRtfBody ())
				return RtfExtractsHtml () && IsReferencedByHtml (attachment);

			switch (GetBestBody ()) {
			// A plain-text best body with no HTML body leaves nothing that could reference the
			// attachment.
			case BestBodyFormat.PlainText when tnef.HtmlBody is null:
				return false;
			case BestBodyFormat.PlainText:
			case BestBodyFormat.Html:
				return IsReferencedByHtml (attachment);
			}

			// Otherwise, there is no HTML body which could reference the attachment.
			return false;
		}

		bool IsReferencedByHtml (TnefAttachment attachment)
		{
			// Only attachments flagged as rendered were registered as candidates, so the others
			// can never be referenced.
			if ((attachment.Flags & TnefAttachFlags.RenderedInBody) == 0)
				return false;

			return GetHtmlReferences ().IsReferenced (attachment);
		}

		void ApplyAttachmentProperties (MimeEntity entity, TnefAttachment attachment, string label)
		{
			var properties = attachment.Properties;
			string displayName;

			// Apply the content-disposition which the sender specified, if any.
			if (properties.GetString (TnefPropertyTag.AttachDispositionW) is string value && ContentDisposition.TryParse (value, out var cd))
				entity.ContentDisposition = cd;

			// Render the attachment inline, at the position where it was rendered in the body.
			if (IsInline (attachment)) {
				if (entity.ContentDisposition is null)
					entity.ContentDisposition = new ContentDisposition ("inline");
				else
					entity.ContentDisposition.Disposition = "inline";
			}

			// Record the file name.
			if (!string.IsNullOrEmpty (attachment.FileName)) {
				if (entity is MimePart part) {
					part.FileName = attachment.FileName;
				} else {
					entity.ContentDisposition ??= new ContentDisposition ();
					entity.ContentDisposition.FileName = attachment.FileName;
					entity.ContentType.Name = attachment.FileName;
				}
			}

			// Always record the display name, when there is one.
			if ((displayName = properties.GetString (TnefPropertyTag.DisplayNameW)) is not null && displayName.Length > 0)
				entity.ContentType.Name = displayName;

			// Record the size and the creation and modification dates.
			if (properties.GetInt32 (TnefPropertyTag.AttachSize) is int size and >= 0) {
				entity.ContentDisposition ??= new ContentDisposition ();
				entity.ContentDisposition.Size = size;
			}

			if (properties.GetDateTime (TnefPropertyTag.CreationTime) is DateTime creationTime && TryGetDateTimeOffset (creationTime, out var date)) {
				entity.ContentDisposition ??= new ContentDisposition ();
				entity.ContentDisposition.CreationDate = date;
			}

			if (properties.GetDateTime (TnefPropertyTag.LastModificationTime) is DateTime modificationTime && TryGetDateTimeOffset (modificationTime, out date)) {
				entity.ContentDisposition ??= new ContentDisposition ();
				entity.ContentDisposition.ModificationDate = date;
			}

			// Preserve the Content-Id.
			if (attachment.ContentId is not null) {
				// Only an msg-id is a valid MIME Content-Id - a bare address is not.
				if (TryParseMsgId (attachment.ContentId, out var contentId))
					entity.ContentId = contentId;
				else
					AddLoss (TnefConversionLossKind.InvalidMessageId, $"The Content-Id of attachment {label} is not a valid msg-id: {attachment.ContentId}");
			}

			// The location and base URI which the body may refer to the attachment by.
			if (properties.GetString (TnefPropertyTag.AttachContentLocationW) is string location && !string.IsNullOrWhiteSpace (location) && Uri.TryCreate (location.Trim (), UriKind.RelativeOrAbsolute, out var contentLocation))
				entity.ContentLocation = contentLocation;

			if (properties.GetString (TnefPropertyTag.AttachContentBaseW) is string baseUri && !string.IsNullOrWhiteSpace (baseUri) && Uri.TryCreate (baseUri.Trim (), UriKind.Absolute, out var contentBase))
				entity.ContentBase = contentBase;
		}

		MimeMessage ConvertEmbeddedMessage (TnefAttachment attachment, string label)
		{
			TnefMessage attached;

			try {
				attached = attachment.LoadEmbeddedMessage (cancellationToken);
			} catch (TnefException ex) {
				AddLoss (TnefConversionLossKind.InvalidEmbeddedMessage, $"The embedded message in attachment {label} could not be loaded: {ex.Message}");
				return null;
			}

			// The embedded converter shares this converter's options, loss list and cancellation
			// token, and it is marked as embedded so that its internal headers are kept.
			using (attached)
				return new TnefMessageConverter (attached, options, losses, true, cancellationToken).Convert ();
		}

		MimeEntity CreateEmbeddedMessageAttachment (TnefAttachment attachment, string label)
		{
			if (options.ConvertEmbeddedMessages) {
				var message = ConvertEmbeddedMessage (attachment, label);

				if (message is not null) {
					var part = new MessagePart { Message = message };

					try {
						ApplyAttachmentProperties (part, attachment, label);
					} catch {
						part.Dispose ();
						throw;
					}

					return part;
				}
			}

			// Keep the message in its TNEF encoding (application/ms-tnef).
			var tnefPart = new TnefPart ();

			try {
				// A new TnefPart is created with default name and disposition values; clearing
				// them lets the attachment's own properties decide.
				tnefPart.FileName = null;
				tnefPart.ContentDisposition = null;
				tnefPart.Content = new MimeContent (Copy (attachment.OpenRead ()), ContentEncoding.Unspecified);
				tnefPart.ContentTransferEncoding = ContentEncoding.Base64;
				ApplyAttachmentProperties (tnefPart, attachment, label);
			} catch {
				tnefPart.Dispose ();
				throw;
			}

			return tnefPart;
		}

		void AddMissingContentLoss (TnefAttachment attachment, string label)
		{
			var method = attachment.Method;

			if (method is TnefAttachMethod.ByReference or TnefAttachMethod.ByReferenceResolve or TnefAttachMethod.ByReferenceOnly) {
				AddLoss (TnefConversionLossKind.UnsupportedAttachMethod, $"Attachment {label} refers to content outside of the TNEF stream ({method}) and was dropped.");
			} else {
				AddLoss (TnefConversionLossKind.AttachmentWithoutContent, $"Attachment {label} has no content and was dropped.");
			}
		}

		/// <summary>
		/// Identifies the image type of the given (decoded) content, by sniffing its
		/// file-format signature (the "magic" bytes).
		/// </summary>
		/// <remarks>
		/// <para>
		/// An OLE object is usually wrapped in the generic "application/octet-stream"
		/// MIME type - which is not displayable - so the actual image type must be
		/// determined from the content itself.
		/// </para>
		/// </remarks>
		/// <returns>The image type, or <c>null</c> if the content is not a known image.</returns>
		static string SniffImageSubtype (Stream content, out string extension)
		{
			// The longest recognized signature (BMP) requires 18 bytes.
			var header = new byte[18];
			int nread = 0;

			// The stream is rewound before and after reading, so callers may pass it at any
			// position and get it back at the start.
			content.Position = 0;

			int n;

			while (nread < header.Length && (n = content.Read (header, nread, header.Length - nread)) > 0)
				nread += n;

			content.Position = 0;

			if (nread >= 8 && header[0] == 0x89 && header[1] == (byte) 'P' && header[2] == (byte) 'N' && header[3] == (byte) 'G' && header[4] == 0x0d && header[5] == 0x0a && header[6] == 0x1a && header[7] == 0x0a) {
				extension = ".png";
				return "png";
			}

			if (nread >= 3 && header[0] == 0xff && header[1] == 0xd8 && header[2] == 0xff) {
				extension = ".jpg";
				return "jpeg";
			}

			if (nread >= 6 && header[0] == (byte) 'G' && header[1] == (byte) 'I' && header[2] == (byte) 'F' && header[3] == (byte) '8' && (header[4] == (byte) '7' || header[4] == (byte) '9') && header[5] == (byte) 'a') {
				extension = ".gif";
				return "gif";
			}

			if (nread >= 12 && header[0] == (byte) 'R' && header[1] == (byte) 'I' && header[2] == (byte) 'F' && header[3] == (byte) 'F' && header[8] == (byte) 'W' && header[9] == (byte) 'E' && header[10] == (byte) 'B' && header[11] == (byte) 'P') {
				extension = ".webp";
				return "webp";
			}

			// NOTE: The "BM" signature alone is too weak, so also check for a known DIB header size.
			if (nread >= 18 && header[0] == (byte) 'B' && header[1] == (byte) 'M') {
				// Reads the little-endian DIB header size at offset 14. The listed sizes are the
				// known BMP header variants, so an unknown size rejects the content.
				uint headerSize = (uint) (header[14] | (header[15] << 8) | (header[16] << 16) | (header[17] << 24));

				switch (headerSize) {
				case 12:
				case 40:
				case 52:
				case 56:
				case 64:
				case 108:
				case 124:
					extension = ".bmp";
					return "bmp";
				}
			}

			extension = string.Empty;

			return null;
		}

		MimePart CreateOleImageAttachment (TnefAttachment attachment, string label)
		{
			var embedded = options.OleObjectConverter.Convert (attachment, cancellationToken);

			if (embedded is null)
				return null;

			var content = Copy (embedded);
			MimePart image = null;

			try {
				// OLE objects are usually wrapped in the generic (non-displayable)
				// "application/octet-stream" MIME type, so trust the image content itself.
				var subtype = SniffImageSubtype (content, out var extension);

				if (subtype is null) {
					content.Dispose ();

					return null;
				}

				image = new MimePart ("image", subtype) {
					Content = new MimeContent (content, ContentEncoding.Unspecified),
					ContentTransferEncoding = ContentEncoding.Base64
				};

				ApplyAttachmentProperties (image, attachment, label);

				// Give the image a file name with the sniffed extension, and use that name as
				// its display name and description.
				var name = attachment.Properties.GetString (TnefPropertyTag.DisplayNameW);

				if (string.IsNullOrWhiteSpace (name))
					name = attachment.FileName;

				if (string.IsNullOrWhiteSpace (name))
					name = "image";

				// The name always ends with the sniffed extension, for example "chart" becomes
				// "chart.png".
				if (!name.EndsWith (extension, StringComparison.OrdinalIgnoreCase))
					name += extension;

				image.FileName = name;
				image.ContentType.Name = name;
				image.ContentDescription = name;
				// The declared size describes the OLE object, not the rendered image.
				// ApplyAttachmentProperties may not create a disposition, so this line depends on
				// one being present.
				image.ContentDisposition.Size = null;
			} catch {
				// Once the image part exists it owns the content, so only one of the two is
				// disposed.
				if (image is not null)
					image.Dispose ();
				else
					content.Dispose ();

				throw;
			}

			return image;
		}

		MimeEntity CreateAttachment (TnefAttachment attachment, int index)
		{
			var label = GetAttachmentLabel (attachment, index);
			var method = attachment.Method;

			if (!attachment.HasContent) {
				AddMissingContentLoss (attachment, label);

				return null;
			}

			// Embedded messages go their own way, and the ordinary attachment path below is
			// skipped.
			if (attachment.IsEmbeddedMessage)
				return CreateEmbeddedMessageAttachment (attachment, label);

			if (method == TnefAttachMethod.EmbeddedMessage)
				AddLoss (TnefConversionLossKind.InvalidEmbeddedMessage, $"Attachment {label} is not a valid embedded message and was converted to an ordinary attachment.");

			if (method == TnefAttachMethod.Ole) {
				// OLE objects usually cannot be rendered, so where possible attempt to
				// render a native image from them. This is only a best-effort attempt:
				// when the object cannot be rendered the original content is preserved.
				if (options.OleObjectConverter is not null) {
					var image = CreateOleImageAttachment (attachment, label);

					if (image is not null)
						return image;
				}

				AddLoss (TnefConversionLossKind.OleObjectNotRendered, $"OLE object attachment {label} was not rendered as an image and was attached unchanged.");
			}

			var value = attachment.MimeType;

			// Multipart, message and Mac-encoded types would make a leaf part look like a
			// container, so they, and unparsable types, become application/octet-stream.
			if (value is null || !ContentType.TryParse (value, out var contentType) || IsForbiddenAttachmentType (contentType))
				contentType = new ContentType ("application", "octet-stream");

			var part = new MimePart (contentType);

			try {
				var content = Copy (attachment.OpenRead ());

				part.Content = new MimeContent (content, ContentEncoding.Unspecified);

				// Text needs a line-safe transfer encoding; anything else is safest as Base64.
				if (contentType.IsMimeType ("text", "*"))
					part.ContentTransferEncoding = GetBestEncoding (content);
				else
					part.ContentTransferEncoding = ContentEncoding.Base64;

				ApplyAttachmentProperties (part, attachment, label);
			} catch {
				part.Dispose ();
				throw;
			}

			return part;
		}

		static bool TryGetDateTimeOffset (DateTime value, out DateTimeOffset date)
		{
			try {
				// Local times keep their offset; unspecified times are taken as UTC.
				date = value.Kind == DateTimeKind.Local ? new DateTimeOffset (value) : new DateTimeOffset (DateTime.SpecifyKind (value, DateTimeKind.Utc));

				return true;
			} catch (ArgumentOutOfRangeException) {
				// Some senders may supply dates which are out of range.
				date = default;
			}

			return false;
		}

		static string TrimNull (string value)
		{
			return value?.TrimEnd ('\0');
		}

		MailboxAddress GetMailbox (string role, string name, string smtpAddress, string emailAddress, string addrType, string searchKey)
		{
			// An empty address type counts as SMTP.
			bool smtp = string.IsNullOrEmpty (addrType) || addrType.Equals ("SMTP", StringComparison.OrdinalIgnoreCase);
			string value = null;

			// Prefer the email address (if it is SMTP), then an explicit SMTP address, then
			// an "SMTP:" search key.
			if (smtp && !string.IsNullOrEmpty (emailAddress)) {
				value = emailAddress;
			} else if (!string.IsNullOrEmpty (smtpAddress)) {
				value = smtpAddress;
			} else if (smtp && searchKey is not null && searchKey.StartsWith ("SMTP:", StringComparison.OrdinalIgnoreCase)) {
				// Strips the "SMTP:" prefix, which is 5 characters long.
				value = searchKey.Substring (5);
			}

			if (string.IsNullOrEmpty (value)) {
				// A non-SMTP address is reported by its address type, and a bare name or search
				// key as having no address. If nothing identifies the party, it is dropped
				// silently.
				if (!smtp && !string.IsNullOrEmpty (emailAddress)) {
					AddLoss (TnefConversionLossKind.UnparsableRecipient, $"The {role} address \"{emailAddress}\" has a non-SMTP address type ({addrType}) and was dropped.");
				} else if (!string.IsNullOrEmpty (name) || !string.IsNullOrEmpty (searchKey)) {
					AddLoss (TnefConversionLossKind.UnparsableRecipient, $"The {role} \"{name ?? searchKey}\" does not have an Internet address and was dropped.");
				}

				return null;
			}

			if (!MailboxAddress.TryParse (value, out var mailbox)) {
				AddLoss (TnefConversionLossKind.UnparsableRecipient, $"The {role} address \"{value}\" could not be parsed and was dropped.");

				return null;
			}

			if (!string.IsNullOrEmpty (name))
				mailbox.Name = name;

			return mailbox;
		}

		void AddReceivedHeaders (MimeMessage message)
		{
			var value = tnef.Properties.GetString (TnefPropertyTag.TransportMessageHeadersW);

			if (value is null)
				return;

			// Leading line breaks would make an empty first header and end the block early.
			value = value.TrimStart ('\r', '\n');

			if (value.Length == 0)
				return;

			HeaderList headers;

			try {
				// The blank line ends the header block, so the loader does not read past the last
				// header.
				var bytes = Encoding.UTF8.GetBytes (value + "\r\n\r\n");

				using (var stream = new MemoryStream (bytes, false))
					headers = HeaderList.Load (ParserOptions.Default, stream, cancellationToken);
			} catch (FormatException ex) {
				AddLoss (TnefConversionLossKind.InvalidHeader, $"The transport message headers could not be parsed: {ex.Message}");

				return;
			}

			// Only the message's "Received" headers carry over to the converted message.
			foreach (var header in headers) {
				if (header.Id == HeaderId.Received)
					message.Headers.Add (header.Clone ());
			}
		}

		void AddOriginator (MimeMessage message)
		{
			var properties = tnef.Properties;
			var from = GetMailbox ("sent-representing", properties.GetString (TnefPropertyTag.SentRepresentingNameW), null, properties.GetString (TnefPropertyTag.SentRepresentingEmailAddressW), properties.GetString (TnefPropertyTag.SentRepresentingAddrtypeW), TrimNull (properties.GetString (TnefPropertyTag.SentRepresentingSearchKey)));
			var sender = GetMailbox ("sender", properties.GetString (TnefPropertyTag.SenderNameW), properties.GetString (TnefPropertyTag.SenderSmtpAddressW), properties.GetString (TnefPropertyTag.SenderEmailAddressW), properties.GetString (TnefPropertyTag.SenderAddrtypeW), TrimNull (properties.GetString (TnefPropertyTag.SenderSearchKey)));

			if (from is not null) {
				message.From.Add (from);

				// Only record the sender when it is not just the originator.
				if (sender is not null && !sender.Address.Equals (from.Address, StringComparison.OrdinalIgnoreCase))
					message.Sender = sender;
			} else if (sender is not null) {
				message.From.Add (sender);
			}
		}

		void AddMessageId (MimeMessage message)
		{
			var properties = tnef.Properties;
			var value = tnef.InternetMessageId;

			if (value is not null) {
				if (TryParseMsgId (value, out var id)) {
					message.MessageId = id;
					return;
				}

				AddLoss (TnefConversionLossKind.InvalidMessageId, $"The Internet message identifier is not a valid msg-id: {value}");
			}

			// Otherwise, fall back to the correlation key when it is delimited by "<...>"
			// and contains an "@".
			value = TrimNull (properties.GetString (TnefPropertyTag.TnefCorrelationKey));

			// A correlation key is used only if it looks like "<local@domain>" and is longer than
			// "<x@y>", and only then if it parses as a msg-id.
			if (value is not null && value.Length > "<x@y>".Length && value[0] == '<' && value[^1] == '>' && value.IndexOf ('@') != -1 && TryParseMsgId (value, out var msgId))
				message.MessageId = msgId;
		}

		void AddRecipients (MimeMessage message)
		{
			foreach (var recipient in tnef.Recipients) {
				InternetAddressList list;
				string role;

				switch (recipient.RecipientType) {
				case TnefRecipientType.To:
					list = message.To;
					role = "To recipient";
					break;
				case TnefRecipientType.Cc:
					list = message.Cc;
					role = "Cc recipient";
					break;
				case TnefRecipientType.Bcc:
					list = message.Bcc;
					role = "Bcc recipient";
					break;
				default:
					continue;
				}

				var properties = recipient.Properties;
				var mailbox = GetMailbox (role, recipient.DisplayName, properties.GetString (TnefPropertyTag.SmtpAddressW), properties.GetString (TnefPropertyTag.EmailAddressW), recipient.AddressType, TrimNull (properties.GetString (TnefPropertyTag.SearchKey)));

				if (mailbox is not null)
					list.Add (mailbox);
			}

			// When no recipients are tracked, the "received by" properties identify the recipient.
			if (tnef.Recipients.Count == 0) {
				var properties = tnef.Properties;
				var mailbox = GetMailbox ("received-by", properties.GetString (TnefPropertyTag.ReceivedByNameW), null, properties.GetString (TnefPropertyTag.ReceivedByEmailAddressW), properties.GetString (TnefPropertyTag.ReceivedByAddrtypeW), TrimNull (properties.GetString (TnefPropertyTag.ReceivedBySearchKey)));

				if (mailbox is not null)
					message.To.Add (mailbox);
			}
		}

		void AddThreadingHeaders (MimeMessage message)
		{
			var properties = tnef.Properties;

			if (properties.GetString (TnefPropertyTag.InReplyToIdW) is string value) {
				if (TryParseMsgId (value, out var msgid)) {
					message.InReplyTo = msgid;
				} else {
					AddLoss (TnefConversionLossKind.InvalidMessageId, $"The In-Reply-To identifier is not a valid msg-id: {value}");
				}
			}

			if (properties.GetString (TnefPropertyTag.InternetReferencesW) is string references) {
				foreach (var reference in MimeUtils.EnumerateReferences (references)) {
					if (ParseUtils.TryParseMsgIdValue (reference, out var msgid)) {
						message.References.Add (msgid);
					} else {
						AddLoss (TnefConversionLossKind.InvalidMessageId, $"The References identifier is not a valid msg-id: {reference}");
					}
				}
			}
		}

		void ApplyImportance (MimeMessage message)
		{
			if (tnef.Properties.GetInt32 (TnefPropertyTag.Importance) is int value) {
				switch (value) {
				case TnefImportance.High:
					message.Importance = MessageImportance.High;
					break;
				case TnefImportance.Normal:
					message.Importance = MessageImportance.Normal;
					break;
				case TnefImportance.Low:
					message.Importance = MessageImportance.Low;
					break;
				}
			}
		}

		void ApplyMessageFlag (MimeMessage message)
		{
			if (tnef.Properties.TryGetValue (TnefNameId.FlagRequest, out var property) && property.TryGetString (out var value) && !string.IsNullOrEmpty (value))
				message.Headers[MessageFlagField] = value;
		}

		void AddPriorityHeaders (MimeMessage message)
		{
			var properties = tnef.Properties;

			ApplyImportance (message);

			// The priority which the sender assigns (as compared to the importance).
			if (properties.GetInt32 (TnefPropertyTag.Priority) is int priority) {
				switch (priority) {
				case TnefPriority.NonUrgent:
					message.Priority = MessagePriority.NonUrgent;
					break;
				case TnefPriority.Normal:
					message.Priority = MessagePriority.Normal;
					break;
				case TnefPriority.Urgent:
					message.Priority = MessagePriority.Urgent;
					break;
				}
			}

			// The sensitivity.
			if (properties.GetInt32 (TnefPropertyTag.Sensitivity) is int sensitivity) {
				switch (sensitivity) {
				case TnefSensitivity.Personal:
					message.Headers[HeaderId.Sensitivity] = "Personal";
					break;
				case TnefSensitivity.Private:
					message.Headers[HeaderId.Sensitivity] = "Private";
					break;
				case TnefSensitivity.CompanyConfidential:
					message.Headers[HeaderId.Sensitivity] = "Company-Confidential";
					break;
				}
			}

			ApplyMessageFlag (message);
		}

		bool IsExcludedInternetHeader (string field)
		{
			// Content- headers conflict with the generated message's content representation.
			if (field.StartsWith ("Content-", StringComparison.OrdinalIgnoreCase) || field.Equals ("MIME-Version", StringComparison.OrdinalIgnoreCase))
				return true;

			// The Exchange internal headers of an embedded message are kept.
			if (embedded)
				return false;

			// The Exchange organization and forest internal headers are meaningless out of context.
			foreach (var prefix in ExchangeInternalHeaderPrefixes) {
				if (field.StartsWith (prefix, StringComparison.OrdinalIgnoreCase))
					return true;
			}

			return false;
		}

		void AddInternetHeaders (MimeMessage message)
		{
			foreach (var property in tnef.Properties) {
				// Only named properties in the internet-headers property set are copied as
				// headers.
				if (property.Name is not TnefNameId name || name.Kind != TnefNameIdKind.Name || name.PropertySetGuid != TnefPropertySetGuid.InternetHeaders)
					continue;

				// The header keeps the sender's exact field-name (even if it is odd), but
				// names which cannot be carried in a MIME header are dropped.
				if (name.Name is not string field || field.Length == 0 || IsExcludedInternetHeader (field))
					continue;

				// A custom header never duplicates one of the generated message's own headers.
				if (message.Headers.Contains (field))
					continue;

				string[] values;

				if (property.IsMultiValued) {
					if (!property.TryGetValues (out values)) {
						AddLoss (TnefConversionLossKind.InvalidHeader, $"The {field} header does not have a string value and was dropped.");

						continue;
					}
				} else if (property.TryGetString (out var value)) {
					values = new string[] { value };
				} else {
					AddLoss (TnefConversionLossKind.InvalidHeader, $"The {field} header does not have a string value and was dropped.");

					continue;
				}

				foreach (var value in values) {
					Header header;

					try {
						header = new Header (field, value ?? string.Empty);
					} catch (ArgumentException) {
						AddLoss (TnefConversionLossKind.InvalidHeader, $"The \"{field}\" header has an invalid field name and was dropped.");

						// An invalid field name fails for every value, so the remaining values are
						// skipped after one loss.
						break;
					}

					message.Headers.Add (header);
				}
			}
		}

		MimeMessage ConvertProperties ()
		{
			var message = new MimeMessage (ParserOptions.Default.Clone ());

			// The attachments which should be rendered inline (i.e. at their position within
			// the converted body) are kept in their original order, for aligning their
			// content-ids with the references within the converted body.
			var attachments = new MimeEntity[tnef.Attachments.Count];
			var extra = new List<MimeEntity> ();
			MimeEntity body = null;

			try {
				// "Received" headers record the path the message took.
				AddReceivedHeaders (message);

				AddOriginator (message);

				if (tnef.Properties.GetDateTime (TnefPropertyTag.ClientSubmitTime) is DateTime date && TryGetDateTimeOffset (date, out var offset))
					message.Date = offset;

				// Fall back to the subject prefix and the normalized subject.
				var subject = tnef.Subject;

				if (subject is null && tnef.Properties.GetString (TnefPropertyTag.NormalizedSubjectW) is string normalized)
					subject = tnef.Properties.GetString (TnefPropertyTag.SubjectPrefixW) + normalized;

				if (subject is not null)
					message.Subject = subject;

				AddMessageId (message);
				AddRecipients (message);
				AddThreadingHeaders (message);
				AddPriorityHeaders (message);

				// Carry the message's own internet headers too.
				AddInternetHeaders (message);

				// Attachments which the calendar represents as exceptions are not attached separately.
				var calendar = CreateCalendar ();

				for (int i = 0; i < attachments.Length; i++) {
					// Exception attachments are folded into the calendar and left null here.
					if (calendar is null || !calendar.ExceptionAttachments.Contains (tnef.Attachments[i]))
						attachments[i] = CreateAttachment (tnef.Attachments[i], i);
				}

				// The body is built after the attachments because placeholders and displayed
				// images need the attachment parts.
				body = CreateBody (calendar, attachments);

				MultipartRelated related = null;

				for (int i = 0; i < attachments.Length; i++) {
					var entity = attachments[i];

					if (entity is null)
						continue;

					// Clearing the slot moves ownership out of the array, so the catch block does
					// not dispose an entity that is now in body or extra.
					attachments[i] = null;

					// Displayed images and attachments referenced by the HTML go under
					// multipart/related with the body as root; without a body they become ordinary
					// attachments.
					if ((displayedImages is not null && displayedImages.Contains (entity)) || IsInline (tnef.Attachments[i])) {
						// The body exists when the rendered attachments are displayed.
						if (body is not null) {
							related ??= new MultipartRelated { Root = body };
							body = related;
							related.Add (entity);
						} else {
							extra.Add (entity);
						}
					} else {
						extra.Add (entity);
					}
				}

				if (extra.Count == 0) {
					message.Body = body;
				} else {
					var mixed = new Multipart ("mixed");

					if (body is not null)
						mixed.Add (body);

					foreach (var entity in extra)
						mixed.Add (entity);

					// Clearing the list hands its entities to the mixed part, so a later failure
					// does not dispose them twice.
					extra.Clear ();
					message.Body = mixed;
				}
			} catch {
				foreach (var entity in attachments)
					entity?.Dispose ();

				foreach (var entity in extra)
					entity.Dispose ();

				body?.Dispose ();
				message.Dispose ();

				throw;
			}

			return message;
		}

		// Normalizes a content identifier by removing the surrounding whitespace and angle brackets.
		static string NormalizeContentId (string value)
		{
			if (value is null)
				return null;

			value = ParseUtils.TrimWhiteSpace (value);

			if (value.Length >= 2 && value[0] == '<' && value[^1] == '>')
				value = ParseUtils.TrimWhiteSpace (value.Substring (1, value.Length - 2));

			return value.Length > 0 ? value : null;
		}

		// Takes (and removes) the content identifier which the skeleton part declared, falling
		// back to the part's own Content-Id.
		static string TakeSkeletonContentId (MimeEntity entity)
		{
			// The skeleton id header is removed so that it never reaches the output, and the
			// part's own Content-Id is the fallback.
			string contentId = entity.Headers[SkeletonContentIdField];

			if (contentId is not null)
				entity.Headers.RemoveAll (SkeletonContentIdField);

			return NormalizeContentId (contentId) ?? NormalizeContentId (entity.ContentId);
		}

		static bool IsEmpty (MimePart part)
		{
			return part.Content?.Stream is null || part.Content.Stream.Length == 0;
		}

		int IndexOf (TnefAttachment attachment)
		{
			for (int i = 0; i < tnef.Attachments.Count; i++) {
				if (ReferenceEquals (tnef.Attachments[i], attachment))
					return i;
			}

			return -1;
		}

		string FillSkeleton (MimeEntity entity, SkeletonContext context)
		{
			cancellationToken.ThrowIfCancellationRequested ();

			if (entity is Multipart multipart) {
				foreach (var subpart in multipart) {
					string error = FillSkeleton (subpart, context);
					if (error is not null)
						return error;
				}

				return null;
			}

			// Take the content (if any) which the part declares itself to correspond to.
			string contentId = TakeSkeletonContentId (entity);
			TnefAttachment attachment = null;

			if (contentId is not null && context.TryTakeAttachment (contentId, out var named))
				attachment = named;

			if (entity is MessagePart messagePart) {
				// message/rfc822

				if (attachment is null)
					return null;

				string label = GetAttachmentLabel (attachment, IndexOf (attachment));

				if (!attachment.IsEmbeddedMessage)
					return $"the message/rfc822 part <{contentId}> corresponds to attachment {label}, which is not an embedded message";

				var message = ConvertEmbeddedMessage (attachment, label);

				if (message is null)
					return $"the embedded message in attachment {label} could not be loaded";

				// Replace the part's message with the converted embedded message.
				messagePart.Message?.Dispose ();
				messagePart.Message = message;

				return null;
			}

			// The rest should be a MimePart
			if (entity is not MimePart part)
				return null;

			if (attachment is not null) {
				// A part named by the skeleton stands for an attachment, whose content goes
				// into it unchanged.
				if (!IsEmpty (part))
					return null; // the part already has content

				if (!attachment.HasContent)
					return $"attachment {GetAttachmentLabel (attachment, IndexOf (attachment))} has no content";

				part.Content = new MimeContent (Copy (attachment.OpenRead ()), ContentEncoding.Unspecified);

				return null;
			}

			if (!IsEmpty (part))
				return null; // the part already has content

			// A part without content corresponds to a body representation of the same
			// MIME type, when it is unidentified or identified as the body.
			if (contentId is null || context.BodyContentId is null || contentId == context.BodyContentId) {
				var body = context.TakeBody (part.ContentType);

				if (body is null)
					return $"the empty {part.ContentType.MimeType} part does not correspond to a body";

				SetBodyContent (part, body);

				return null;
			}

			// The part is identified, but does not identify a known attachment.
			return $"no attachment has the content identifier <{contentId}>";
		}

		MimeMessage ConvertSkeleton (byte[] skeleton)
		{
			// Stage the losses, so that a skeleton which fails to fill in can be discarded cleanly.
			int begin = losses.Count;
			MimeMessage message = null;
			string error;

			try {
				using (var stream = new MemoryStream (skeleton, false))
					message = MimeMessage.Load (ParserOptions.Default, stream, cancellationToken);

				if (message.Body is null) {
					error = "it does not have a body";
				} else {
					var context = new SkeletonContext (tnef, rtfBody);

					error = FillSkeleton (message.Body, context);

					// The skeleton must also describe all of the attachments which carry content.
					if (error is null) {
						for (int i = 0; i < tnef.Attachments.Count; i++) {
							// Every attachment with content must be placed in the skeleton, or the
							// skeleton is rejected so that nothing is lost silently.
							if (tnef.Attachments[i].HasContent && !context.IsConsumed (tnef.Attachments[i])) {
								error = $"it does not contain attachment {GetAttachmentLabel (tnef.Attachments[i], i)}";

								break;
							}
						}
					}
				}
			} catch (FormatException ex) {
				error = $"it could not be parsed: {ex.Message}";
			} catch {
				message?.Dispose ();

				throw;
			}

			if (error is not null) {
				message?.Dispose ();
				losses.RemoveRange (begin, losses.Count - begin);
				AddLoss (TnefConversionLossKind.InvalidMimeSkeleton, $"The MIME skeleton was ignored because {error}.");

				return null;
			}

			// Attachments without content are reported as lost.
			for (int i = 0; i < tnef.Attachments.Count; i++) {
				if (!tnef.Attachments[i].HasContent)
					AddMissingContentLoss (tnef.Attachments[i], GetAttachmentLabel (tnef.Attachments[i], i));
			}

			ApplyImportance (message);
			ApplyMessageFlag (message);

			return message;
		}

		/// <summary>
		/// Maps content identifiers to the TNEF attachments and tracks which attachments
		/// and bodies the MIME skeleton has consumed.
		/// </summary>
		sealed class SkeletonContext
		{
			readonly Dictionary<string, TnefAttachment> attachments;
			readonly HashSet<TnefAttachment> consumed;
			readonly TnefMessageBody rtfBody;
			readonly TnefMessage tnef;

			bool text, html, rtf;

			public SkeletonContext (TnefMessage tnef, TnefMessageBody rtfBody)
			{
				attachments = new Dictionary<string, TnefAttachment> (StringComparer.Ordinal);
				consumed = new HashSet<TnefAttachment> ();
				this.rtfBody = rtfBody;
				this.tnef = tnef;

				BodyContentId = NormalizeContentId (tnef.Properties.GetString (TnefPropertyTag.BodyContentIdW));

				foreach (var attachment in tnef.Attachments) {
					string contentId = NormalizeContentId (attachment.ContentId);

					// For duplicate content-ids the first attachment wins; later ones cannot be
					// matched and will reject the skeleton.
					if (contentId is not null && !attachments.ContainsKey (contentId))
						attachments.Add (contentId, attachment);
				}
			}

			public string BodyContentId { get; }

			public bool TryTakeAttachment (string id, out TnefAttachment attachment)
			{
				// Each attachment can be taken only once, so a second part naming the same id does
				// not get it.
				if (attachments.TryGetValue (id, out attachment) && consumed.Add (attachment))
					return true;

				attachment = null;

				return false;
			}

			public bool IsConsumed (TnefAttachment attachment)
			{
				return consumed.Contains (attachment);
			}

			/// <summary>
			/// Takes the body representation which corresponds to the given (empty)
			/// content type, or <c>null</c> if no required representation is available,
			/// or one of that content type was already taken.
			/// </summary>
			public TnefMessageBody TakeBody (ContentType contentType)
			{
				if (contentType.IsMimeType ("text", "plain")) {
					if (text || tnef.TextBody is null)
						return null;

					text = true;

					return tnef.TextBody;
				} else if (contentType.IsMimeType ("text", "html")) {
					if (html || tnef.HtmlBody is null)
						return null;

					html = true;

					return tnef.HtmlBody;
				} else if (contentType.IsMimeType ("text", "rtf") || contentType.IsMimeType ("application", "rtf")) {
					if (rtf || rtfBody is null)
						return null;

					rtf = true;

					return rtfBody;
				}

				return null;
			}
		}

		/// <summary>
		/// Tracks which of the attachments rendered in the body are referenced by the
		/// HTML body, by content-id or by content location.
		/// </summary>
		sealed class HtmlReferences
		{
			readonly Dictionary<string, bool> contentIds = new Dictionary<string, bool> (StringComparer.OrdinalIgnoreCase);
			readonly Dictionary<string, bool> locations = new Dictionary<string, bool> (StringComparer.Ordinal);
			int unresolved;

			static string GetContentIdKey (string value)
			{
				if (value is null)
					return null;

				value = ParseUtils.TrimWhiteSpace (value);

				if (value.Length >= 2 && value[0] == '<' && value[^1] == '>')
					value = ParseUtils.TrimWhiteSpace (value.Substring (1, value.Length - 2));

				return value.Length > 0 ? value : null;
			}

			static void GetLocationKeys (TnefAttachment attachment, out string location, out string absolute)
			{
				absolute = null;
				location = attachment.Properties.GetString (TnefPropertyTag.AttachContentLocationW)?.Trim ();

				// An empty location is treated as no location.
				if (string.IsNullOrEmpty (location)) {
					location = null;

					return;
				}

				// An absolute URI is normalized.
				if (Uri.TryCreate (location, UriKind.Absolute, out var uri)) {
					absolute = uri.AbsoluteUri;

					return;
				}

				// A relative location is resolved against the Attach-Content-Base, if any.
				var baseUri = attachment.Properties.GetString (TnefPropertyTag.AttachContentBaseW)?.Trim ();

				if (!string.IsNullOrEmpty (baseUri) && Uri.TryCreate (baseUri, UriKind.Absolute, out var baseUrl) && Uri.TryCreate (baseUrl, location, out uri))
					absolute = uri.AbsoluteUri;
			}

			void AddCandidate (Dictionary<string, bool> candidates, string key)
			{
				if (key is not null && !candidates.ContainsKey (key)) {
					candidates.Add (key, false);
					unresolved++;
				}
			}

			public bool AddCandidates (IReadOnlyList<TnefAttachment> attachments)
			{
				for (int i = 0; i < attachments.Count; i++) {
					var attachment = attachments[i];

					// Only the attachments which the sender marked as rendered are
					// candidate references.
					if ((attachment.Flags & TnefAttachFlags.RenderedInBody) == 0)
						continue;

					GetLocationKeys (attachment, out var location, out var absolute);

					AddCandidate (contentIds, GetContentIdKey (attachment.ContentId));
					AddCandidate (locations, location);
					AddCandidate (locations, absolute);
				}

				// Returns false when no rendered attachment has any key, so callers can skip the
				// scan.
				return unresolved > 0;
			}

			void Resolve (Dictionary<string, bool> candidates, string key)
			{
				if (candidates.TryGetValue (key, out var resolved) && !resolved) {
					candidates[key] = true;
					unresolved--;
				}
			}

			public void Scan (TextReader reader, CancellationToken cancellationToken)
			{
				var tokenizer = new HtmlTokenizer (reader);

				// Scanning stops early once every candidate is resolved.
				while (unresolved > 0 && tokenizer.ReadNextToken (out var token)) {
					if (token.Kind != HtmlTokenKind.Tag)
						continue;

					var tag = (HtmlTagToken) token;

					cancellationToken.ThrowIfCancellationRequested ();

					for (int i = 0; i < tag.Attributes.Count; i++) {
						var value = tag.Attributes[i].Value?.Trim ();

						if (string.IsNullOrEmpty (value))
							continue;

						if (value.StartsWith ("cid:", StringComparison.OrdinalIgnoreCase)) {
							// cid: URLs are percent-decoded before comparison so that they match
							// the raw content-id. Angle brackets are stripped too, and matching
							// ignores case.
							var key = GetContentIdKey (Uri.UnescapeDataString (value.Substring (4)));

							if (key is not null)
								Resolve (contentIds, key);
						} else if (locations.Count > 0) {
							Resolve (locations, value);

							if (Uri.TryCreate (value, UriKind.Absolute, out var uri))
								Resolve (locations, uri.AbsoluteUri);
						}
					}
				}
			}

			public bool IsReferenced (TnefAttachment attachment)
			{
				var contentId = GetContentIdKey (attachment.ContentId);

				if (contentId is not null && contentIds.TryGetValue (contentId, out bool resolved) && resolved)
					return true;

				GetLocationKeys (attachment, out var location, out var absolute);

				return (location is not null && locations.TryGetValue (location, out resolved) && resolved) ||
					(absolute is not null && locations.TryGetValue (absolute, out resolved) && resolved);
			}
		}

		enum BestBodyFormat {
			Undefined,
			PlainText,
			Rtf,
			Html
		}
	}
}
