namespace MimeKit.Text {
	/// <summary>
	/// A violation of the HTML specification.
	/// </summary>
	public enum HtmlComplianceViolation
	{
		/// <summary>
		/// The input ended immediately after a &lt; or &lt;/.
		/// </summary>
		EofBeforeTagName,
		/// <summary>
		/// A comment was closed by &lt;!--&gt; or &lt;!---&gt;.
		/// </summary>
		AbruptClosingOfEmptyComment,
		/// <summary>
		/// A DOCTYPE public identifier was terminated by &gt; before its closing quote.
		/// </summary>
		AbruptDocTypePublicIdentifier,
		/// <summary>
		/// A DOCTYPE system identifier was terminated by &gt; before its closing quote.
		/// </summary>
		AbruptDocTypeSystemIdentifier,
		/// <summary>
		/// A &lt; or &lt;/ was followed by a character that cannot start a tag name.
		/// </summary>
		InvalidFirstCharacterOfTagName,
		/// <summary>
		/// A &lt; was followed by a question mark.
		/// </summary>
		UnexpectedQuestionMarkInsteadOfTagName,
		/// <summary>
		/// An end tag had no name (&lt;/&gt;).
		/// </summary>
		MissingEndTagName,
		/// <summary>
		/// A / inside of a tag was not immediately followed by &gt;.
		/// </summary>
		UnexpectedSolidusInTag,
		/// <summary>
		/// The input ended inside of a tag.
		/// </summary>
		EofInTag,
		/// <summary>
		/// An end tag had attributes.
		/// </summary>
		EndTagWithAttributes,
		/// <summary>
		/// An end tag had a trailing /.
		/// </summary>
		EndTagWithTrailingSolidus,
		/// <summary>
		/// A tag had more than one attribute with the same name.
		/// </summary>
		DuplicateAttribute,
		/// <summary>
		/// An attribute name and = were not followed by a value.
		/// </summary>
		MissingAttributeValue,
		/// <summary>
		/// A quoted attribute value was not followed by whitespace.
		/// </summary>
		MissingWhitespaceBetweenAttributes,
		/// <summary>
		/// An attribute name contained a ", ', or &lt; character.
		/// </summary>
		UnexpectedCharacterInAttributeName,
		/// <summary>
		/// An unquoted attribute value contained a ", ', &lt;, =, or ` character.
		/// </summary>
		UnexpectedCharacterInUnquotedAttributeValue,
		/// <summary>
		/// An attribute name began with =.
		/// </summary>
		UnexpectedEqualsSignBeforeAttributeName,
		/// <summary>
		/// A comment was closed by --!&gt; instead of --&gt;.
		/// </summary>
		IncorrectlyClosedComment,
		/// <summary>
		/// A &lt;! was not followed by --, DOCTYPE or [CDATA[.
		/// </summary>
		IncorrectlyOpenedComment,
		/// <summary>
		/// The input ended inside of a comment.
		/// </summary>
		EofInComment,
		/// <summary>
		/// A comment contained &lt;!--.
		/// </summary>
		NestedComment,
		/// <summary>
		/// The input ended inside of a DOCTYPE.
		/// </summary>
		EofInDocType,
		/// <summary>
		/// A DOCTYPE name was followed by something other than PUBLIC, SYSTEM or &gt;.
		/// </summary>
		InvalidCharacterSequenceAfterDocTypeName,
		/// <summary>
		/// A DOCTYPE had no name.
		/// </summary>
		MissingDocTypeName,
		/// <summary>
		/// The PUBLIC keyword of a DOCTYPE was not followed by a public identifier.
		/// </summary>
		MissingDocTypePublicIdentifier,
		/// <summary>
		/// The SYSTEM keyword of a DOCTYPE was not followed by a system identifier.
		/// </summary>
		MissingDocTypeSystemIdentifier,
		/// <summary>
		/// A DOCTYPE public identifier was not quoted.
		/// </summary>
		MissingQuoteBeforeDocTypePublicIdentifier,
		/// <summary>
		/// A DOCTYPE system identifier was not quoted.
		/// </summary>
		MissingQuoteBeforeDocTypeSystemIdentifier,
		/// <summary>
		/// The PUBLIC keyword of a DOCTYPE was not followed by whitespace.
		/// </summary>
		MissingWhitespaceAfterDocTypePublicKeyword,
		/// <summary>
		/// The SYSTEM keyword of a DOCTYPE was not followed by whitespace.
		/// </summary>
		MissingWhitespaceAfterDocTypeSystemKeyword,
		/// <summary>
		/// The DOCTYPE keyword was not followed by whitespace.
		/// </summary>
		MissingWhitespaceBeforeDocTypeName,
		/// <summary>
		/// The public and system identifiers of a DOCTYPE were not separated by whitespace.
		/// </summary>
		MissingWhitespaceBetweenDocTypePublicAndSystemIdentifiers,
		/// <summary>
		/// A DOCTYPE system identifier was followed by something other than whitespace or &gt;.
		/// </summary>
		UnexpectedCharacterAfterDocTypeSystemIdentifier,
		/// <summary>
		/// A numeric character reference (&amp;# or &amp;#x) had no digits.
		/// </summary>
		AbsenceOfDigitsInNumericCharacterReference,
		/// <summary>
		/// A numeric character reference referred to a code point beyond U+10FFFF.
		/// </summary>
		CharacterReferenceOutsideUnicodeRange,
		/// <summary>
		/// A numeric character reference referred to a control character.
		/// </summary>
		ControlCharacterReference,
		/// <summary>
		/// A character reference was not terminated by a semicolon.
		/// </summary>
		MissingSemicolonAfterCharacterReference,
		/// <summary>
		/// A numeric character reference referred to a Unicode noncharacter.
		/// </summary>
		NoncharacterCharacterReference,
		/// <summary>
		/// A numeric character reference referred to U+0000 NULL.
		/// </summary>
		NullCharacterReference,
		/// <summary>
		/// A numeric character reference referred to a UTF-16 surrogate code point.
		/// </summary>
		SurrogateCharacterReference,
		/// <summary>
		/// A named character reference terminated by a semicolon did not match any known name.
		/// </summary>
		UnknownNamedCharacterReference,
		/// <summary>
		/// A CDATA section appeared outside of SVG or MathML content.
		/// </summary>
		CDataInHtmlContent,
		/// <summary>
		/// The input ended inside of a CDATA section.
		/// </summary>
		EofInCData,
		/// <summary>
		/// The input ended inside of an HTML comment-like construct within a script element.
		/// </summary>
		EofInScriptHtmlCommentLikeText,
		/// <summary>
		/// The input contained a U+0000 NULL character.
		/// </summary>
		UnexpectedNullCharacter,
		/// <summary>
		/// Elements were nested more deeply than the configured limit.
		/// </summary>
		ElementDepthLimitExceeded,
		/// <summary>
		/// A start tag was ignored.
		/// </summary>
		IgnoredStartTag,
		/// <summary>
		/// A tag closed SVG or MathML elements by breaking out of foreign content.
		/// </summary>
		ForeignContentBreakout,
		/// <summary>
		/// The attributes of a start tag were added to an existing element.
		/// </summary>
		AttributesMergedIntoExistingElement,
		/// <summary>
		/// Too many compliance issues were detected and the remainder were suppressed.
		/// </summary>
		TooManyComplianceIssues
	}
}
