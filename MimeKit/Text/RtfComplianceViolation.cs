namespace MimeKit.Text {
	/// <summary>
	/// A violation of the RTF specification.
	/// </summary>
	public enum RtfComplianceViolation
	{
		/// <summary>
		/// The document did not begin with the {\rtf header.
		/// </summary>
		MissingRtfHeader = 1,
		/// <summary>
		/// A group end did not match any group start.
		/// </summary>
		UnbalancedGroupEnd = 2,
		/// <summary>
		/// Content followed the end of the outermost group.
		/// </summary>
		ContentAfterDocument = 3,
		/// <summary>
		/// The document ended before all of its groups were closed.
		/// </summary>
		TruncatedStream = 4,
		/// <summary>
		/// A control word was longer than 32 letters.
		/// </summary>
		KeywordTooLong = 5,
		/// <summary>
		/// A control word had a malformed or out-of-range numeric parameter.
		/// </summary>
		InvalidParameter = 6,
		/// <summary>
		/// A \' escape was not followed by two hexadecimal digits.
		/// </summary>
		InvalidHexEscape = 7,
		/// <summary>
		/// The document contained a non-ASCII character that was not escaped.
		/// </summary>
		UnescapedEightBitCharacter = 8,
		/// <summary>
		/// A \uN control word specified one half of a UTF-16 surrogate pair without the other.
		/// </summary>
		UnpairedSurrogate = 9,
		/// <summary>
		/// A code page specified by the document could not be resolved.
		/// </summary>
		UnsupportedCodePage = 10,
		/// <summary>
		/// A \fN control word referred to a font that was not defined in the font table.
		/// </summary>
		UndefinedFont = 11,
		/// <summary>
		/// A \cfN or \cbN control word referred to a color that was not defined in the color table.
		/// </summary>
		UndefinedColor = 12,
		/// <summary>
		/// A \fsN control word specified a font size that was not positive or was too large.
		/// </summary>
		InvalidFontSize = 13,
		/// <summary>
		/// A field instruction was longer than the maximum length that is examined.
		/// </summary>
		FieldInstructionTooLong = 14,
		/// <summary>
		/// The font table contained more entries than the configured limit.
		/// </summary>
		FontTableLimitExceeded = 15,
		/// <summary>
		/// The color table contained more entries than the configured limit.
		/// </summary>
		ColorTableLimitExceeded = 16,
		/// <summary>
		/// Groups that change the formatting state were nested more deeply than the configured limit.
		/// </summary>
		GroupDepthLimitExceeded = 17,
		/// <summary>
		/// Too many compliance issues were detected and the remainder were suppressed.
		/// </summary>
		TooManyComplianceIssues = 18
	}
}
