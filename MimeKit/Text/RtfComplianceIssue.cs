using System;
using System.Text;
using System.Globalization;

namespace MimeKit.Text
{
	/// <summary>
	/// A compliance issue that was detected while decoding an RTF body part.
	/// </summary>
	/// <remarks>
	/// <para>Describes a single violation of the RTF specification that was found while converting an RTF body part to text.</para>
	/// <para>Much of the corpus of RTF documents found in e-mail messages in the wild does not comply
	/// with the RTF specification in one way or another, and the library tolerates those issues rather than rejecting the
	/// document outright. The compliance issues that are encountered are reported via an
	/// <see cref="IRtfComplianceLogger"/> so that a caller may determine how much it trusts, or is suspicious of,
	/// the content that it is converting.</para>
	/// </remarks>
	public readonly struct RtfComplianceIssue : IEquatable<RtfComplianceIssue>
	{
		/// <summary>
		/// Initialize a new instance of the <see cref="RtfComplianceIssue"/> struct.
		/// </summary>
		/// <remarks>
		/// Initializes a new instance of the <see cref="RtfComplianceIssue"/> struct.
		/// </remarks>
		/// <param name="violation">The violation that was detected.</param>
		/// <param name="offset">The offset, in characters, at which the violation was detected.</param>
		/// <param name="lineNumber">The line number at which the violation was detected.</param>
		/// <param name="linePosition">The line position at which the violation was detected.</param>
		/// <param name="depth">The group nesting depth at which the violation was detected.</param>
		/// <exception cref="ArgumentOutOfRangeException">
		/// <para><paramref name="violation"/> is not a defined <see cref="RtfComplianceViolation"/> value.</para>
		/// <para>-or-</para>
		/// <para><paramref name="offset"/> is negative.</para>
		/// <para>-or-</para>
		/// <para><paramref name="lineNumber"/> is less than one.</para>
		/// <para>-or-</para>
		/// <para><paramref name="linePosition"/> is less than one.</para>
		/// <para>-or-</para>
		/// <para><paramref name="depth"/> is negative.</para>
		/// </exception>
		public RtfComplianceIssue (RtfComplianceViolation violation, long offset, int lineNumber, int linePosition, int depth)
		{
			// Accepted values are 1 through 17 plus TooManyComplianceIssues. A violation outside
			// that range is rejected here even if the enumeration defines it. Offset counts from
			// zero, while line and position count from one. default(RtfComplianceIssue) skips
			// every check, and all its fields are zero.
			if ((violation < RtfComplianceViolation.MissingRtfHeader || violation > RtfComplianceViolation.GroupDepthLimitExceeded) && violation != RtfComplianceViolation.TooManyComplianceIssues)
				throw new ArgumentOutOfRangeException (nameof (violation));

			if (offset < 0)
				throw new ArgumentOutOfRangeException (nameof (offset));

			if (lineNumber < 1)
				throw new ArgumentOutOfRangeException (nameof (lineNumber));

			if (linePosition < 1)
				throw new ArgumentOutOfRangeException (nameof (linePosition));

			if (depth < 0)
				throw new ArgumentOutOfRangeException (nameof (depth));

			Violation = violation;
			Offset = offset;
			LineNumber = lineNumber;
			LinePosition = linePosition;
			Depth = depth;
		}

		/// <summary>
		/// Get the violation that was detected.
		/// </summary>
		/// <remarks>
		/// <para>Gets the kind of RTF specification violation.</para>
		/// </remarks>
		/// <value>The violation.</value>
		public RtfComplianceViolation Violation {
			get;
		}

		/// <summary>
		/// Get the offset, in characters, at which the violation was detected.
		/// </summary>
		/// <remarks>
		/// <para>Gets the number of characters between the beginning of the RTF content and the point
		/// at which the violation was detected.</para>
		/// </remarks>
		/// <value>The offset.</value>
		public long Offset {
			get;
		}

		/// <summary>
		/// Get the line number at which the violation was detected.
		/// </summary>
		/// <remarks>
		/// <para>Gets the line number, starting at one, at which the violation was detected.</para>
		/// </remarks>
		/// <value>The line number.</value>
		public int LineNumber {
			get;
		}

		/// <summary>
		/// Get the line position at which the violation was detected.
		/// </summary>
		/// <remarks>
		/// <para>Gets the character position, within its line, at which the violation was detected.</para>
		/// </remarks>
		/// <value>The line position.</value>
		public int LinePosition {
			get;
		}

		/// <summary>
		/// Get the group nesting depth at which the violation was detected.
		/// </summary>
		/// <remarks>
		/// <para>Gets the depth of nested RTF groups at the point at which the violation was detected.</para>
		/// </remarks>
		/// <value>The group nesting depth.</value>
		public int Depth {
			get;
		}

		/// <summary>
		/// Get the severity of the issue.
		/// </summary>
		/// <remarks>
		/// <para>Gets the severity of the issue. Equivalent to calling
		/// <see cref="RtfComplianceIssue.GetSeverity"/> on this issue's violation.</para>
		/// </remarks>
		/// <value>The severity of the issue.</value>
		public MimeComplianceSeverity Severity {
			// Computed on every access, not stored, so it always matches the current switch below.
			get { return GetSeverity (Violation); }
		}

		/// <summary>
		/// Get the compliance categories indicated by the issue.
		/// </summary>
		/// <remarks>
		/// <para>Gets the compliance categories indicated by the issue. Equivalent to calling
		/// <see cref="RtfComplianceIssue.GetCategories"/> on this issue's violation.</para>
		/// </remarks>
		/// <value>The compliance categories indicated by the issue.</value>
		public MimeComplianceCategories Categories {
			get { return GetCategories (Violation); }
		}

		/// <summary>
		/// Get a human-readable description of the issue.
		/// </summary>
		/// <remarks>
		/// <para>Gets a message describing the issue. Equivalent to calling
		/// <see cref="RtfComplianceIssue.GetDescription"/> on this issue's violation.</para>
		/// </remarks>
		/// <value>The description of the issue.</value>
		public string Description {
			get { return GetDescription (Violation); }
		}

		/// <summary>
		/// Get the remarks of the issue.
		/// </summary>
		/// <remarks>
		/// <para>Gets information regarding the issue that is not contained within the description.
		/// Equivalent to calling <see cref="RtfComplianceIssue.GetRemarks"/> on this issue's violation.</para>
		/// </remarks>
		/// <value>The remarks of the issue.</value>
		public string Remarks {
			get { return GetRemarks (Violation); }
		}

		/// <summary>
		/// Get the string representation of the compliance issue.
		/// </summary>
		/// <remarks>
		/// <para>Converts the compliance issue to a string value.</para>
		/// </remarks>
		/// <returns>The string value.</returns>
		public override string ToString ()
		{
			var builder = new StringBuilder ();

			builder.Append (Violation);
			builder.AppendFormat (CultureInfo.InvariantCulture, " at line {0}, position {1} (offset {2})", LineNumber, LinePosition, Offset);
			if (Depth > 0)
				builder.AppendFormat (CultureInfo.InvariantCulture, " (depth {0})", Depth);

			return builder.ToString ();
		}

		/// <summary>
		/// Check to see if the issue is equal to another.
		/// </summary>
		/// <remarks>
		/// <para>Checks to see if the issue is equal to another.</para>
		/// </remarks>
		/// <returns><c>true</c> if the two issues are equal; otherwise, <c>false</c>.</returns>
		/// <param name="other">The other issue.</param>
		public bool Equals (RtfComplianceIssue other)
		{
			// All five fields take part, so the same violation found at two positions gives two
			// distinct issues.
			return other.Violation == Violation && other.Offset == Offset && other.LineNumber == LineNumber && other.LinePosition == LinePosition && other.Depth == Depth;
		}

		/// <summary>
		/// Check to see if the issue is equal to another object.
		/// </summary>
		/// <remarks>
		/// <para>Checks to see if the issue is equal to another object.</para>
		/// </remarks>
		/// <returns><c>true</c> if the issue is equal to the object; otherwise, <c>false</c>.</returns>
		/// <param name="obj">The other object.</param>
		public override bool Equals (object obj)
		{
			return obj is RtfComplianceIssue issue && Equals (issue);
		}

		/// <summary>
		/// Get a hash code for the issue.
		/// </summary>
		/// <remarks>
		/// <para>Gets a hash code for the issue.</para>
		/// </remarks>
		/// <returns>The hash code.</returns>
		public override int GetHashCode ()
		{
			// Shifting line number and depth keeps them from cancelling against position and
			// offset in the XOR. The result agrees with Equals because it uses the same five
			// fields.
			return Violation.GetHashCode () ^ Offset.GetHashCode () ^ (LineNumber << 16) ^ LinePosition ^ (Depth << 8);
		}

		/// <summary>
		/// Compare two issues for equality.
		/// </summary>
		/// <remarks>
		/// <para>Compares two issues for equality.</para>
		/// </remarks>
		/// <returns><c>true</c> if the issues are equal; otherwise, <c>false</c>.</returns>
		/// <param name="left">The first issue.</param>
		/// <param name="right">The second issue.</param>
		public static bool operator == (RtfComplianceIssue left, RtfComplianceIssue right)
		{
			return left.Equals (right);
		}

		/// <summary>
		/// Compare two issues for inequality.
		/// </summary>
		/// <remarks>
		/// <para>Compares two issues for inequality.</para>
		/// </remarks>
		/// <returns><c>true</c> if the issues are not equal; otherwise, <c>false</c>.</returns>
		/// <param name="left">The first issue.</param>
		/// <param name="right">The second issue.</param>
		public static bool operator != (RtfComplianceIssue left, RtfComplianceIssue right)
		{
			return !left.Equals (right);
		}

		/// <summary>
		/// Get the severity of the specified violation.
		/// </summary>
		/// <remarks>
		/// <para>Gets the severity of the specified violation.</para>
		/// </remarks>
		/// <returns>The severity of the specified violation.</returns>
		/// <param name="violation">The violation.</param>
		/// <exception cref="ArgumentOutOfRangeException">
		/// <paramref name="violation"/> is not a defined <see cref="RtfComplianceViolation"/> value.
		/// </exception>
		public static MimeComplianceSeverity GetSeverity (RtfComplianceViolation violation)
		{
			// Every violation the constructor accepts needs a case in each of the four switches
			// that follow. A violation without a case throws here. Only the first nine cases are
			// Minor.
			switch (violation) {
			case RtfComplianceViolation.MissingRtfHeader:
			case RtfComplianceViolation.UnbalancedGroupEnd:
			case RtfComplianceViolation.KeywordTooLong:
			case RtfComplianceViolation.InvalidParameter:
			case RtfComplianceViolation.InvalidHexEscape:
			case RtfComplianceViolation.UnescapedEightBitCharacter:
			case RtfComplianceViolation.UnpairedSurrogate:
			case RtfComplianceViolation.UndefinedFont:
			case RtfComplianceViolation.UndefinedColor:
				return MimeComplianceSeverity.Minor;
			// This group and the two that follow return the same value. They are kept apart to
			// match the grouping in GetCategories.
			case RtfComplianceViolation.ContentAfterDocument:
			case RtfComplianceViolation.InvalidFontSize:
				return MimeComplianceSeverity.Major;
			case RtfComplianceViolation.TruncatedStream:
			case RtfComplianceViolation.UnsupportedCodePage:
			case RtfComplianceViolation.FieldInstructionTooLong:
				return MimeComplianceSeverity.Major;
			case RtfComplianceViolation.FontTableLimitExceeded:
			case RtfComplianceViolation.ColorTableLimitExceeded:
			case RtfComplianceViolation.GroupDepthLimitExceeded:
			case RtfComplianceViolation.TooManyComplianceIssues:
				return MimeComplianceSeverity.Major;
			default:
				throw new ArgumentOutOfRangeException (nameof (violation));
			}
		}

		/// <summary>
		/// Get the compliance categories indicated by the specified violation.
		/// </summary>
		/// <remarks>
		/// <para>Gets the compliance categories indicated by the specified violation.</para>
		/// </remarks>
		/// <returns>The compliance categories indicated by the specified violation.</returns>
		/// <param name="violation">The violation.</param>
		/// <exception cref="ArgumentOutOfRangeException">
		/// <paramref name="violation"/> is not a defined <see cref="RtfComplianceViolation"/> value.
		/// </exception>
		public static MimeComplianceCategories GetCategories (RtfComplianceViolation violation)
		{
			// The result is a combination of flags. For example, InvalidHexEscape reports both
			// Interoperability and DataLoss, while TooManyComplianceIssues reports only Security.
			switch (violation) {
			case RtfComplianceViolation.MissingRtfHeader:
			case RtfComplianceViolation.UnbalancedGroupEnd:
			case RtfComplianceViolation.KeywordTooLong:
			case RtfComplianceViolation.InvalidParameter:
			case RtfComplianceViolation.UnescapedEightBitCharacter:
			case RtfComplianceViolation.UndefinedFont:
			case RtfComplianceViolation.UndefinedColor:
				return MimeComplianceCategories.Interoperability;
			case RtfComplianceViolation.InvalidHexEscape:
			case RtfComplianceViolation.UnpairedSurrogate:
			case RtfComplianceViolation.UnsupportedCodePage:
				return MimeComplianceCategories.Interoperability | MimeComplianceCategories.DataLoss;
			case RtfComplianceViolation.ContentAfterDocument:
			case RtfComplianceViolation.InvalidFontSize:
				return MimeComplianceCategories.Interoperability | MimeComplianceCategories.Security;
			case RtfComplianceViolation.TruncatedStream:
			case RtfComplianceViolation.FieldInstructionTooLong:
				return MimeComplianceCategories.DataLoss;
			case RtfComplianceViolation.FontTableLimitExceeded:
			case RtfComplianceViolation.ColorTableLimitExceeded:
			case RtfComplianceViolation.GroupDepthLimitExceeded:
				return MimeComplianceCategories.DataLoss | MimeComplianceCategories.Security;
			case RtfComplianceViolation.TooManyComplianceIssues:
				return MimeComplianceCategories.Security;
			default:
				throw new ArgumentOutOfRangeException (nameof (violation));
			}
		}

		/// <summary>
		/// Get a human-readable description of the specified violation.
		/// </summary>
		/// <remarks>
		/// <para>Gets a message describing the specified violation.</para>
		/// </remarks>
		/// <returns>The description.</returns>
		/// <param name="violation">The violation.</param>
		/// <exception cref="ArgumentOutOfRangeException">
		/// <paramref name="violation"/> is not a defined <see cref="RtfComplianceViolation"/> value.
		/// </exception>
		public static string GetDescription (RtfComplianceViolation violation)
		{
			// The backslashes in these literals are escaped, so "\\rtf" prints as \rtf.
			switch (violation) {
			case RtfComplianceViolation.MissingRtfHeader:
				return "The document did not begin with the {\\rtf header.";
			case RtfComplianceViolation.UnbalancedGroupEnd:
				return "A group end did not match any group start.";
			case RtfComplianceViolation.ContentAfterDocument:
				return "Content followed the end of the outermost group.";
			case RtfComplianceViolation.TruncatedStream:
				return "The document ended before all of its groups were closed.";
			case RtfComplianceViolation.KeywordTooLong:
				return "A control word was longer than 32 letters.";
			case RtfComplianceViolation.InvalidParameter:
				return "A control word had a malformed or out-of-range numeric parameter.";
			case RtfComplianceViolation.InvalidHexEscape:
				return "A \\' escape was not followed by two hexadecimal digits.";
			case RtfComplianceViolation.UnescapedEightBitCharacter:
				return "The document contained a non-ASCII character that was not escaped.";
			case RtfComplianceViolation.UnpairedSurrogate:
				return "A \\uN control word specified one half of a UTF-16 surrogate pair without the other.";
			case RtfComplianceViolation.UnsupportedCodePage:
				return "A code page specified by the document could not be resolved.";
			case RtfComplianceViolation.UndefinedFont:
				return "A \\fN control word referred to a font that was not defined in the font table.";
			case RtfComplianceViolation.UndefinedColor:
				return "A \\cfN or \\cbN control word referred to a color that was not defined in the color table.";
			case RtfComplianceViolation.InvalidFontSize:
				return "A \\fsN control word specified a font size that was not positive or was too large.";
			case RtfComplianceViolation.FieldInstructionTooLong:
				return "A field instruction was longer than the maximum length that is examined.";
			case RtfComplianceViolation.FontTableLimitExceeded:
				return "The font table contained more entries than the configured limit.";
			case RtfComplianceViolation.ColorTableLimitExceeded:
				return "The color table contained more entries than the configured limit.";
			case RtfComplianceViolation.GroupDepthLimitExceeded:
				return "Groups that change the formatting state were nested more deeply than the configured limit.";
			case RtfComplianceViolation.TooManyComplianceIssues:
				return "Too many compliance issues were detected and the remainder were suppressed.";
			default:
				throw new ArgumentOutOfRangeException (nameof (violation));
			}
		}

		/// <summary>
		/// Get the remarks of the specified violation.
		/// </summary>
		/// <remarks>
		/// <para>Gets information regarding the specified violation that is not contained within
		/// the description.</para>
		/// </remarks>
		/// <returns>The remarks.</returns>
		/// <param name="violation">The violation.</param>
		/// <exception cref="ArgumentOutOfRangeException">
		/// <paramref name="violation"/> is not a defined <see cref="RtfComplianceViolation"/> value.
		/// </exception>
		public static string GetRemarks (RtfComplianceViolation violation)
		{
			// Figures in these texts, such as 32 letters and 2048 characters, are only stated
			// here, not enforced. They have to be kept in step with wherever those limits are
			// applied.
			switch (violation) {
			case RtfComplianceViolation.MissingRtfHeader:
				return "The RTF specification requires that a document begin with an opening brace followed by the \\rtfN control word. The content is interpreted as RTF regardless, but other readers may reject the document or treat it as plain text.";
			case RtfComplianceViolation.UnbalancedGroupEnd:
				return "Every closing brace must close a group that was opened by a matching opening brace. The extra closing brace is ignored.";
			case RtfComplianceViolation.ContentAfterDocument:
				return "The RTF specification defines a document as a single group. Content that follows the closing brace of that group is rendered, but readers disagree about whether to render it, so it may be shown to some recipients and not to others.";
			case RtfComplianceViolation.TruncatedStream:
				return "The document ended within a group, or within the binary data of a \\binN control word. It was most likely truncated in transit or in storage, and whatever followed the point of truncation is lost.";
			case RtfComplianceViolation.KeywordTooLong:
				return "The RTF specification limits a control word to 32 letters. A longer control word cannot be valid, so it is treated as an unknown control word and ignored.";
			case RtfComplianceViolation.InvalidParameter:
				return "The RTF specification defines a control word parameter as an optional hyphen followed by digits, forming a signed 16-bit or 32-bit integer. A hyphen that is not followed by any digits is ignored, and a value that is out of range is clamped or replaced, which may not be what the writer intended.";
			case RtfComplianceViolation.InvalidHexEscape:
				return "The RTF specification requires that \\' be followed by exactly two hexadecimal digits. An escape without any hexadecimal digits is dropped, and one with a single hexadecimal digit is decoded using that digit alone, so the character is either lost or decoded incorrectly.";
			case RtfComplianceViolation.UnescapedEightBitCharacter:
				return "RTF is a 7-bit format, so characters outside of the ASCII range are supposed to be written using \\'hh or \\uN escapes. Unescaped 8-bit characters are common in practice and are decoded using the code page of the current font, but they do not survive transports that are not 8-bit clean.";
			case RtfComplianceViolation.UnpairedSurrogate:
				return "The RTF specification writes characters outside of the Basic Multilingual Plane as a pair of \\uN control words holding the high and low surrogates. A surrogate without its other half does not represent a character, so it is replaced with U+FFFD REPLACEMENT CHARACTER.";
			case RtfComplianceViolation.UnsupportedCodePage:
				return "Text is decoded using the code page specified by \\ansicpgN, \\fcharsetN or \\cpgN. When that code page is not available, the text is decoded using a fallback encoding instead, which may decode it incorrectly. On .NET Core and .NET 5 or later, most Windows code pages are only available after the application has registered System.Text.CodePagesEncodingProvider.";
			case RtfComplianceViolation.UndefinedFont:
				return "The font determines the code page that text is decoded with. Text formatted with an undefined font is decoded using the document's default code page, which may not be what the writer intended.";
			case RtfComplianceViolation.UndefinedColor:
				return "Text formatted with an undefined color is rendered using the automatic (default) color.";
			case RtfComplianceViolation.InvalidFontSize:
				return "The RTF specification measures font sizes in half-points, and Microsoft Word limits them to 1638 points. A font size of zero is a well-known way to hide text from the reader of a message while leaving it visible to a content scanner, and readers disagree about how to render such text.";
			case RtfComplianceViolation.FieldInstructionTooLong:
				return "Field instructions are only examined for HYPERLINK targets, so only the first 2048 characters are kept. A longer instruction is truncated, so a hyperlink may be lost or its target may be truncated.";
			case RtfComplianceViolation.FontTableLimitExceeded:
				return "This is not a defect in the document, but the font table entries beyond the limit were ignored, so text formatted with those fonts may have been decoded incorrectly.";
			case RtfComplianceViolation.ColorTableLimitExceeded:
				return "This is not a defect in the document, but the color table entries beyond the limit were ignored, so text formatted with those colors was rendered using the automatic color.";
			case RtfComplianceViolation.GroupDepthLimitExceeded:
				return "This is not a defect in the document, but the content of the groups beyond the limit was not processed.";
			case RtfComplianceViolation.TooManyComplianceIssues:
				return "Some violation was detected more often than the configured per-violation limit, so the remainder of that violation, and of any other violation that exceeds the limit, were not reported.";
			default:
				throw new ArgumentOutOfRangeException (nameof (violation));
			}
		}
	}
}
