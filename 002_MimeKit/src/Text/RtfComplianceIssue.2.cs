using System;
using System.Text;
using System.Globalization;

namespace MimeKit.Text {
    /// <summary>
    /// A compliance violation detected while interpreting RTF documents.
    /// </summary>
    /// <remarks>
    /// <para>Each violation is identified by a <see cref="RtfComplianceViolation"/>, the severity with
    /// which it should be treated is available via <see cref="RtfComplianceIssue.Severity"/>, and the
    /// categories of risk it poses are available via <see cref="RtfComplianceIssue.Categories"/>. Predefined
    /// descriptions of all of the violations are available via <see cref="RtfComplianceIssue.GetDescription(RtfComplianceViolation)"/>.</para>
    /// </remarks>
    public readonly struct RtfComplianceIssue : IEquatable<RtfComplianceIssue> {
        /// <summary>
        /// Initializes a new instance of the <see cref="RtfComplianceIssue"/> structure.
        /// </summary>
        /// <remarks>
        /// Initializes a new instance of the <see cref="RtfComplianceIssue"/> structure.
        /// </remarks>
        /// <param name="violation">The violation that was detected.</param>
        /// <param name="offset">The offset of the token that caused the violation.</param>
        /// <param name="lineNumber">The (1-based) line number of the token that caused the violation.</param>
        /// <param name="linePosition">The (1-based) line position of the token that caused the violation.</param>
        /// <param name="depth">The number of open groups when the violation was detected.</param>
        public RtfComplianceIssue (RtfComplianceViolation violation, long offset, int lineNumber, int linePosition, int depth)
        {
            // Valid violations are the contiguous enum range from the first value up to
            // GroupDepthLimitExceeded; zero and negatives are rejected. TooManyComplianceIssues is
            // allowed separately because it lies outside that range, so adding a new violation
            // after GroupDepthLimitExceeded also means widening this upper bound.
            if (violation <= 0 || violation > RtfComplianceViolation.GroupDepthLimitExceeded) {
                // Without this exception the issue recorded in place of suppressed ones could not
                // be constructed, and the per-violation limit could not report that it took
                // effect.
                if (violation != RtfComplianceViolation.TooManyComplianceIssues)
                    throw new ArgumentOutOfRangeException (nameof (violation));
            }

            if (offset < 0)
                throw new ArgumentOutOfRangeException (nameof (offset));

            // Line number and position are 1-based, so the first character of a document is line
            // 1, position 1; zero is rejected rather than read as "unknown".
            if (lineNumber < 1)
                throw new ArgumentOutOfRangeException (nameof (lineNumber));

            if (linePosition < 1)
                throw new ArgumentOutOfRangeException (nameof (linePosition));

            // Zero depth means the token was outside every group, such as content before the first
            // opening brace or after the outermost group closed.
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
        public RtfComplianceViolation Violation { get; }

        /// <summary>
        /// Get the offset of the token that caused the violation.
        /// </summary>
        public long Offset { get; }

        /// <summary>
        /// Get the (1-based) line number of the token that caused the violation.
        /// </summary>
        public int LineNumber { get; }

        /// <summary>
        /// Get the (1-based) line position of the token that caused the violation.
        /// </summary>
        public int LinePosition { get; }

        /// <summary>
        /// Get the number of open groups when the violation was detected.
        /// </summary>
        public int Depth { get; }

        /// <summary>
        /// Get the severity of the violation.
        /// </summary>
        public MimeComplianceSeverity Severity {
            // Severity, Categories, Description and Remarks are looked up from the violation each
            // time rather than stored, so the struct holds only the five constructor values and
            // two issues with the same values always report identical metadata.
            get { return GetSeverity (Violation); }
        }

        /// <summary>
        /// Get the categories of risk posed by the violation.
        /// </summary>
        public MimeComplianceCategories Categories {
            get { return GetCategories (Violation); }
        }

        /// <summary>
        /// Get a description of the violation.
        /// </summary>
        public string Description {
            get { return GetDescription (Violation); }
        }

        /// <summary>
        /// Get additional remarks about the violation.
        /// </summary>
        public string Remarks {
            get { return GetRemarks (Violation); }
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> representing the issue.
        /// </summary>
        /// <remarks>
        /// Returns a <see cref="System.String"/> representing the issue.
        /// </remarks>
        /// <returns>A <see cref="System.String"/>.</returns>
        public override string ToString ()
        {
            var builder = new StringBuilder ();

            builder.Append (Violation);
            // The invariant culture keeps the numbers free of culture-specific digit grouping, so
            // the text stays stable across machines and can be compared or logged reliably.
            builder.AppendFormat (CultureInfo.InvariantCulture, " at line {0}, position {1} (offset {2})", LineNumber, LinePosition, Offset);

            // Depth is left out at top level, so an issue outside every group prints without the
            // trailing depth note.
            if (Depth > 0)
                builder.AppendFormat (CultureInfo.InvariantCulture, " (depth {0})", Depth);

            return builder.ToString ();
        }

        /// <summary>
        /// Checks whether or not this issue is equal to the other specified issue.
        /// </summary>
        /// <remarks>
        /// Checks whether or not this issue is equal to the other specified issue.
        /// </remarks>
        /// <param name="other">The other issue.</param>
        /// <returns><c>true</c> if the other issue is equivalent to this one; otherwise, <c>false</c>.</returns>
        public bool Equals (RtfComplianceIssue other)
        {
            // All five stored fields take part, so two issues of the same violation at different
            // positions are distinct even when their descriptions match.
            return other.Violation == Violation && other.Offset == Offset && other.LineNumber == LineNumber && other.LinePosition == LinePosition && other.Depth == Depth;
        }

        /// <summary>
        /// Checks whether or not this <see cref="RtfComplianceIssue"/> is equal to another object.
        /// </summary>
        /// <remarks>
        /// Checks whether or not this <see cref="RtfComplianceIssue"/> is equal to another object.
        /// </remarks>
        /// <returns><c>true</c> if the specified <see cref="System.Object"/> is equal to the current
        /// <see cref="RtfComplianceIssue"/>; otherwise, <c>false</c>.</returns>
        /// <param name="obj">The other object to compare with.</param>
        public override bool Equals (object? obj)
        {
            if (obj is RtfComplianceIssue issue)
                return Equals (issue);

            return false;
        }

        /// <summary>
        /// Gets a hash code for the issue.
        /// </summary>
        /// <remarks>
        /// Gets a hash code for the issue.
        /// </remarks>
        /// <returns>The hash code.</returns>
        public override int GetHashCode ()
        {
            // Line number and depth are shifted before the XOR so that they do not cancel against
            // LinePosition for small values; for example, line 3, position 3 would otherwise
            // contribute 3 ^ 3 = 0. Hashes only need to agree with Equals, which they do because
            // every input is a compared field.
            return Violation.GetHashCode () ^ Offset.GetHashCode () ^ (LineNumber << 16) ^ LinePosition ^ (Depth << 8);
        }

        /// <summary>
        /// Checks whether or not two issues are equal.
        /// </summary>
        /// <remarks>
        /// Checks whether or not two issues are equal.
        /// </remarks>
        /// <returns><c>true</c> if the specified issues are equal; otherwise, <c>false</c>.</returns>
        /// <param name="left">The first issue.</param>
        /// <param name="right">The second issue.</param>
        public static bool operator == (RtfComplianceIssue left, RtfComplianceIssue right)
        {
            return left.Equals (right);
        }

        /// <summary>
        /// Checks whether or not two issues are not equal.
        /// </summary>
        /// <remarks>
        /// Checks whether or not two issues are not equal.
        /// </remarks>
        /// <returns><c>true</c> if the specified issues are not equal; otherwise, <c>false</c>.</returns>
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
        /// Get the severity of the specified violation.
        /// </remarks>
        /// <returns>The severity.</returns>
        /// <param name="violation">The violation.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <paramref name="violation"/> is not a valid <see cref="RtfComplianceViolation"/> value.
        /// </exception>
        public static MimeComplianceSeverity GetSeverity (RtfComplianceViolation violation)
        {
            // Each violation must appear in this switch and in the three switches below; an enum
            // value missing from any of them makes the matching property throw
            // ArgumentOutOfRangeException when read.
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
            case RtfComplianceViolation.ContentAfterDocument:
            case RtfComplianceViolation.InvalidFontSize:
                return MimeComplianceSeverity.Major;
            case RtfComplianceViolation.TruncatedStream:
            case RtfComplianceViolation.UnsupportedCodePage:
            case RtfComplianceViolation.FieldInstructionTooLong:
                return MimeComplianceSeverity.Major;
            // Exceeding a configured limit is reported as Major even though the document itself
            // may be valid, because content past the limit was dropped.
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
        /// Get the categories of risk posed by the specified violation.
        /// </summary>
        /// <remarks>
        /// Get the categories of risk posed by the specified violation.
        /// </remarks>
        /// <returns>The categories.</returns>
        /// <param name="violation">The violation.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <paramref name="violation"/> is not a valid <see cref="RtfComplianceViolation"/> value.
        /// </exception>
        public static MimeComplianceCategories GetCategories (RtfComplianceViolation violation)
        {
            switch (violation) {
            case RtfComplianceViolation.MissingRtfHeader:
            case RtfComplianceViolation.UnbalancedGroupEnd:
            case RtfComplianceViolation.KeywordTooLong:
            case RtfComplianceViolation.InvalidParameter:
            case RtfComplianceViolation.UnescapedEightBitCharacter:
            case RtfComplianceViolation.UndefinedFont:
            case RtfComplianceViolation.UndefinedColor:
                return MimeComplianceCategories.Interoperability;
            // These violations change or lose decoded characters, so they carry DataLoss as well
            // as Interoperability.
            case RtfComplianceViolation.InvalidHexEscape:
            case RtfComplianceViolation.UnpairedSurrogate:
            case RtfComplianceViolation.UnsupportedCodePage:
                return MimeComplianceCategories.Interoperability | MimeComplianceCategories.DataLoss;
            // Content after the document and zero or oversized font sizes can make text visible to
            // some readers or scanners and not to others, hence the Security category.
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
            // Suppression hides later issues from whoever inspects the list, so it counts as a
            // security risk rather than as data loss in the document.
            case RtfComplianceViolation.TooManyComplianceIssues:
                return MimeComplianceCategories.Security;
            default:
                throw new ArgumentOutOfRangeException (nameof (violation));
            }
        }

        /// <summary>
        /// Get a description of the specified violation.
        /// </summary>
        /// <remarks>
        /// Get a description of the specified violation.
        /// </remarks>
        /// <returns>The description.</returns>
        /// <param name="violation">The violation.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <paramref name="violation"/> is not a valid <see cref="RtfComplianceViolation"/> value.
        /// </exception>
        public static string GetDescription (RtfComplianceViolation violation)
        {
            switch (violation) {
            // Descriptions are fixed English strings with no formatting arguments; the doubled
            // backslashes produce single backslashes in RTF control words such as \rtf and \'.
            case RtfComplianceViolation.MissingRtfHeader: return "The document did not begin with the {\\rtf header.";
            case RtfComplianceViolation.UnbalancedGroupEnd: return "A group end did not match any group start.";
            case RtfComplianceViolation.ContentAfterDocument: return "Content followed the end of the outermost group.";
            case RtfComplianceViolation.TruncatedStream: return "The document ended before all of its groups were closed.";
            case RtfComplianceViolation.KeywordTooLong: return "A control word was longer than 32 letters.";
            case RtfComplianceViolation.InvalidParameter: return "A control word had a malformed or out-of-range numeric parameter.";
            case RtfComplianceViolation.InvalidHexEscape: return "A \\' escape was not followed by two hexadecimal digits.";
            case RtfComplianceViolation.UnescapedEightBitCharacter: return "The document contained a non-ASCII character that was not escaped.";
            case RtfComplianceViolation.UnpairedSurrogate: return "A \\uN control word specified one half of a UTF-16 surrogate pair without the other.";
            case RtfComplianceViolation.UnsupportedCodePage: return "A code page specified by the document could not be resolved.";
            case RtfComplianceViolation.UndefinedFont: return "A \\fN control word referred to a font that was not defined in the font table.";
            case RtfComplianceViolation.UndefinedColor: return "A \\cfN or \\cbN control word referred to a color that was not defined in the color table.";
            case RtfComplianceViolation.InvalidFontSize: return "A \\fsN control word specified a font size that was not positive or was too large.";
            case RtfComplianceViolation.FieldInstructionTooLong: return "A field instruction was longer than the maximum length that is examined.";
            case RtfComplianceViolation.FontTableLimitExceeded: return "The font table contained more entries than the configured limit.";
            case RtfComplianceViolation.ColorTableLimitExceeded: return "The color table contained more entries than the configured limit.";
            case RtfComplianceViolation.GroupDepthLimitExceeded: return "Groups that change the formatting state were nested more deeply than the configured limit.";
            case RtfComplianceViolation.TooManyComplianceIssues: return "Too many compliance issues were detected and the remainder were suppressed.";
            default: throw new ArgumentOutOfRangeException (nameof (violation));
            }
        }

        /// <summary>
        /// Get additional remarks about the specified violation.
        /// </summary>
        /// <remarks>
        /// Get additional remarks about the specified violation.
        /// </remarks>
        /// <returns>The remarks.</returns>
        /// <param name="violation">The violation.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <paramref name="violation"/> is not a valid <see cref="RtfComplianceViolation"/> value.
        /// </exception>
        public static string GetRemarks (RtfComplianceViolation violation)
        {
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
