using System;
using System.Text;
using System.Globalization;

namespace MimeKit.Text {
	/// <summary>
	/// An HTML specification compliance issue: an error that the HTML
	/// specification says should be detected, along with the location in the
	/// source at which it was detected.
	/// </summary>
	public readonly struct HtmlComplianceIssue : IEquatable<HtmlComplianceIssue>
	{
		/// <summary>
		/// Initialize a new instance of the <see cref="HtmlComplianceIssue"/> class.
		/// </summary>
		/// <param name="violation">The type of violation.</param>
		/// <param name="offset">The offset in the source where the issue was found.</param>
		/// <param name="lineNumber">The line number in the source where the issue was found.</param>
		/// <param name="linePosition">The position within the line in the source where the issue was found.</param>
		/// <exception cref="ArgumentOutOfRangeException">
		/// <paramref name="violation"/> is not a defined value.
		/// </exception>
		public HtmlComplianceIssue (HtmlComplianceViolation violation, long offset, int lineNumber, int linePosition)
		{
			// Range check that rejects any value outside the enum's declared range, including
			// integers cast to the enum. It assumes EofBeforeTagName is the lowest member and
			// AttributesMergedIntoExistingElement the highest of the contiguous block, with
			// TooManyComplianceIssues declared outside that block and so let through separately. A
			// new violation added outside these bounds is rejected here until the bounds are
			// widened. Any new value must also get a case in GetSeverity, GetCategories,
			// GetDescription and GetRemarks, or the Severity, Categories, Description and Remarks
			// properties throw for it.
			if (violation != HtmlComplianceViolation.TooManyComplianceIssues && (violation < HtmlComplianceViolation.EofBeforeTagName || violation > HtmlComplianceViolation.AttributesMergedIntoExistingElement))
				throw new ArgumentOutOfRangeException (nameof (violation));

			// The offset is zero-based, so 0 is accepted for an issue at the very start of the
			// source.
			if (offset < 0)
				throw new ArgumentOutOfRangeException (nameof (offset));

			// Line numbers are one-based, so 0 and negative values are rejected.
			if (lineNumber < 1)
				throw new ArgumentOutOfRangeException (nameof (lineNumber));

			// Line positions are also one-based, so the first character of a line is position 1.
			if (linePosition < 1)
				throw new ArgumentOutOfRangeException (nameof (linePosition));

			// The fields are assigned only after all four checks pass, so a constructed issue
			// never holds an out-of-range value.
			Violation = violation;
			Offset = offset;
			LineNumber = lineNumber;
			LinePosition = linePosition;
		}

		/// <summary>
		/// Get the type of violation.
		/// </summary>
		/// <value>The violation type.</value>
		public HtmlComplianceViolation Violation { get; }

		/// <summary>
		/// Get the offset in the source where the issue was found.
		/// </summary>
		/// <value>The offset in the source.</value>
		public long Offset { get; }

		/// <summary>
		/// Get the line number in the source where the issue was found.
		/// </summary>
		/// <value>The line number.</value>
		public int LineNumber { get; }

		/// <summary>
		/// Get the position within the line in the source where the issue was found.
		/// </summary>
		/// <value>The line position.</value>
		public int LinePosition { get; }

		/// <summary>
		/// Get the severity of the issue.
		/// </summary>
		/// <remarks>
		/// <para>Since the HTML specification ostensibly <i>requires</i> that user
		/// agents detect these kinds of violations, it makes sense to
		/// characterize them as having a <see cref="MimeComplianceSeverity.Major"/>
		/// severity.</para>
		/// <para>However, in practice, browsers and other HTML parsers tend
		/// to cope just fine with many of these violations, so a developer
		/// could argue that these deserve to be severity
		/// <see cref="MimeComplianceSeverity.Minor"/>.</para>
		/// </remarks>
		/// <value>The severity of the issue.</value>
		public MimeComplianceSeverity Severity => GetSeverity (Violation);

		/// <summary>
		/// Get the compliance categories violated.
		/// </summary>
		/// <value>The compliance categories.</value>
		public MimeComplianceCategories Categories => GetCategories (Violation);

		/// <summary>
		/// Get the description of the issue.
		/// </summary>
		/// <value>The description of the issue.</value>
		public string Description => GetDescription (Violation);

		/// <summary>
		/// Get any additional notes about the issue.
		/// </summary>
		/// <value>Additional notes about the issue.</value>
		public string? Remarks => GetRemarks (Violation);

		/// <summary>
		/// Returns a <see cref="System.String"/> that represents the current
		/// <see cref="HtmlComplianceIssue"/>.
		/// </summary>
		/// <remarks>
		/// Returns a <see cref="System.String"/> that represents the current
		/// <see cref="HtmlComplianceIssue"/>.
		/// </remarks>
		/// <returns>A <see cref="System.String"/> that represents the current
		/// <see cref="HtmlComplianceIssue"/>.</returns>
		public override string ToString ()
		{
			// A StringBuilder is used for the format, which consists of the violation name
			// followed by its position.
			var str = new StringBuilder ();

			str.Append (Violation);
			// The invariant culture keeps the numbers free of culture-specific formatting such as
			// digit grouping, so the text is stable across machines. The violation is appended by
			// its enum member name, giving for example "NestedComment at line 3, position 7
			// (offset 42)".
			str.AppendFormat (CultureInfo.InvariantCulture, " at line {0}, position {1} (offset {2})", LineNumber, LinePosition, Offset);

			return str.ToString ();
		}

		/// <summary>
		/// Determines whether the specified <see cref="HtmlComplianceIssue"/> is equal
		/// to the current <see cref="HtmlComplianceIssue"/>.
		/// </summary>
		/// <remarks>
		/// Determines whether the specified <see cref="HtmlComplianceIssue"/> is equal to the
		/// current <see cref="HtmlComplianceIssue"/>.
		/// </remarks>
		/// <returns><see langword="true"/> if the specified <see cref="HtmlComplianceIssue"/>
		/// is equal to the current <see cref="HtmlComplianceIssue"/>; otherwise, <see langword="false"/>.</returns>
		/// <param name="other">The <see cref="HtmlComplianceIssue"/> to compare with the current
		/// <see cref="HtmlComplianceIssue"/>.</param>
		public bool Equals (HtmlComplianceIssue other)
		{
			// Equality compares all four stored fields. Severity, categories, description and
			// remarks are derived from Violation, so they need no separate comparison.
			return other.Violation == Violation &&
				other.Offset == Offset &&
				other.LineNumber == LineNumber &&
				other.LinePosition == LinePosition;
		}

		/// <summary>
		/// Determines whether the specified <see cref="System.Object"/> is equal to the current
		/// <see cref="HtmlComplianceIssue"/>.
		/// </summary>
		/// <remarks>
		/// Determines whether the specified <see cref="System.Object"/> is equal to the current
		/// <see cref="HtmlComplianceIssue"/>.
		/// </remarks>
		/// <returns><see langword="true"/> if the specified <see cref="System.Object"/> is equal to the current
		/// <see cref="HtmlComplianceIssue"/>; otherwise, <see langword="false"/>.</returns>
		/// <param name="obj">The <see cref="System.Object"/> to compare with the current
		/// <see cref="HtmlComplianceIssue"/>.</param>
		public override bool Equals (object? obj)
		{
			// A null argument or an object of any other type fails the pattern match and yields
			// false. A boxed HtmlComplianceIssue is unboxed and compared by value.
			if (obj is HtmlComplianceIssue other)
				return Equals (other);

			return false;
		}

		/// <summary>
		/// Serves as a hash function for a <see cref="HtmlComplianceIssue"/> object.
		/// </summary>
		/// <remarks>
		/// A hash function for a <see cref="HtmlComplianceIssue"/> object.
		/// </remarks>
		/// <returns>The hash code.</returns>
		public override int GetHashCode ()
		{
			// LineNumber is shifted 16 bits so it does not cancel against LinePosition. Without
			// the shift, line 2 position 3 and line 3 position 2 both XOR to 1. With it they give
			// 131075 and 196610. Issues that are equal under Equals always share the same four
			// fields, so they always produce the same hash, as dictionary and set lookups require.
			return Violation.GetHashCode () ^ Offset.GetHashCode () ^ (LineNumber << 16) ^ LinePosition;
		}

		/// <summary>
		/// Compares two <see cref="HtmlComplianceIssue"/> objects for equality.
		/// </summary>
		/// <remarks>
		/// Compares two <see cref="HtmlComplianceIssue"/> objects for equality.
		/// </remarks>
		/// <returns><see langword="true"/> if the objects are equal; otherwise, <see langword="false"/>.</returns>
		/// <param name="left">The left <see cref="HtmlComplianceIssue"/>.</param>
		/// <param name="right">The right <see cref="HtmlComplianceIssue"/>.</param>
		public static bool operator == (HtmlComplianceIssue left, HtmlComplianceIssue right)
		{
			// The operator delegates to Equals so that == and Equals can never disagree.
			return left.Equals (right);
		}

		/// <summary>
		/// Compares two <see cref="HtmlComplianceIssue"/> objects for inequality.
		/// </summary>
		/// <remarks>
		/// Compares two <see cref="HtmlComplianceIssue"/> objects for inequality.
		/// </remarks>
		/// <returns><see langword="true"/> if the objects are not equal; otherwise,
		/// <see langword="false"/>.</returns>
		/// <param name="left">The left <see cref="HtmlComplianceIssue"/>.</param>
		/// <param name="right">The right <see cref="HtmlComplianceIssue"/>.</param>
		public static bool operator != (HtmlComplianceIssue left, HtmlComplianceIssue right)
		{
			// This operator is defined as the exact negation of Equals, which keeps it consistent
			// with ==.
			return !left.Equals (right);
		}

		/// <summary>
		/// Determines the severity of the specified HTML compliance violation.
		/// </summary>
		/// <remarks>
		/// Determines the severity of the specified HTML compliance violation.
		/// </remarks>
		/// <returns>The severity.</returns>
		/// <param name="violation">The violation.</param>
		/// <exception cref="ArgumentOutOfRangeException">
		/// <paramref name="violation"/> is not a defined value.
		/// </exception>
		public static MimeComplianceSeverity GetSeverity (HtmlComplianceViolation violation)
		{
			// Every defined violation must appear in exactly one group. A value with no case
			// reaches the default branch and throws, which would also make the Severity property
			// throw. Violations about the DOCTYPE, the tag name, end tags and character references
			// are Minor. Violations about comments, attributes, truncation, NULLs and tree
			// construction are Major.
			switch (violation) {
			// This list must stay in step with the Interoperability-only group in GetCategories,
			// apart from the three decoded-as-U+FFFD references that are also listed there with
			// DataLoss.
			case HtmlComplianceViolation.AbruptDocTypePublicIdentifier:
			case HtmlComplianceViolation.AbruptDocTypeSystemIdentifier:
			case HtmlComplianceViolation.InvalidFirstCharacterOfTagName:
			case HtmlComplianceViolation.UnexpectedQuestionMarkInsteadOfTagName:
			case HtmlComplianceViolation.MissingEndTagName:
			case HtmlComplianceViolation.EofBeforeTagName:
			case HtmlComplianceViolation.EndTagWithAttributes:
			case HtmlComplianceViolation.EndTagWithTrailingSolidus:
			case HtmlComplianceViolation.MissingAttributeValue:
			case HtmlComplianceViolation.InvalidCharacterSequenceAfterDocTypeName:
			case HtmlComplianceViolation.MissingDocTypeName:
			case HtmlComplianceViolation.MissingDocTypePublicIdentifier:
			case HtmlComplianceViolation.MissingDocTypeSystemIdentifier:
			case HtmlComplianceViolation.EofInDocType:
			case HtmlComplianceViolation.MissingQuoteBeforeDocTypePublicIdentifier:
			case HtmlComplianceViolation.MissingQuoteBeforeDocTypeSystemIdentifier:
			case HtmlComplianceViolation.MissingWhitespaceAfterDocTypePublicKeyword:
			case HtmlComplianceViolation.MissingWhitespaceAfterDocTypeSystemKeyword:
			case HtmlComplianceViolation.MissingWhitespaceBeforeDocTypeName:
			case HtmlComplianceViolation.MissingWhitespaceBetweenDocTypePublicAndSystemIdentifiers:
			case HtmlComplianceViolation.UnexpectedCharacterAfterDocTypeSystemIdentifier:
			case HtmlComplianceViolation.AbsenceOfDigitsInNumericCharacterReference:
			case HtmlComplianceViolation.CharacterReferenceOutsideUnicodeRange:
			case HtmlComplianceViolation.ControlCharacterReference:
			case HtmlComplianceViolation.MissingSemicolonAfterCharacterReference:
			case HtmlComplianceViolation.NoncharacterCharacterReference:
			case HtmlComplianceViolation.NullCharacterReference:
			case HtmlComplianceViolation.SurrogateCharacterReference:
			case HtmlComplianceViolation.UnknownNamedCharacterReference:
				// Minor reflects that browsers recover from these predictably, typically by
				// entering quirks mode, treating the input as text or substituting a character.
				return MimeComplianceSeverity.Minor;
			// Every entry in this group also appears in a Security group of GetCategories, except
			// EofInCData.
			case HtmlComplianceViolation.AbruptClosingOfEmptyComment:
			case HtmlComplianceViolation.EofInTag:
			case HtmlComplianceViolation.UnexpectedSolidusInTag:
			case HtmlComplianceViolation.DuplicateAttribute:
			case HtmlComplianceViolation.MissingWhitespaceBetweenAttributes:
			case HtmlComplianceViolation.UnexpectedCharacterInAttributeName:
			case HtmlComplianceViolation.UnexpectedCharacterInUnquotedAttributeValue:
			case HtmlComplianceViolation.UnexpectedEqualsSignBeforeAttributeName:
			case HtmlComplianceViolation.EofInComment:
			case HtmlComplianceViolation.IncorrectlyClosedComment:
			case HtmlComplianceViolation.IncorrectlyOpenedComment:
			case HtmlComplianceViolation.NestedComment:
			case HtmlComplianceViolation.CDataInHtmlContent:
			case HtmlComplianceViolation.EofInCData:
			case HtmlComplianceViolation.EofInScriptHtmlCommentLikeText:
			case HtmlComplianceViolation.UnexpectedNullCharacter:
			case HtmlComplianceViolation.ElementDepthLimitExceeded:
			case HtmlComplianceViolation.IgnoredStartTag:
			case HtmlComplianceViolation.ForeignContentBreakout:
			case HtmlComplianceViolation.AttributesMergedIntoExistingElement:
				// Major covers violations where processors other than browsers may see different
				// markup, or where input is lost.
				return MimeComplianceSeverity.Major;
			// This case is kept separate from the parse errors above even though it yields the
			// same severity, so it can be changed independently of them.
			case HtmlComplianceViolation.TooManyComplianceIssues:
				return MimeComplianceSeverity.Major;
			default:
				throw new ArgumentOutOfRangeException (nameof (violation));
			}
		}

		/// <summary>
		/// Determines the compliance categories violated by the specified HTML compliance violation.
		/// </summary>
		/// <remarks>
		/// Determines the specification categories violated by the specified HTML compliance violation.
		/// </remarks>
		/// <returns>The categories.</returns>
		/// <param name="violation">The violation.</param>
		/// <exception cref="ArgumentOutOfRangeException">
		/// <paramref name="violation"/> is not a defined value.
		/// </exception>
		public static MimeComplianceCategories GetCategories (HtmlComplianceViolation violation)
		{
			// The grouping here differs from GetSeverity. For example,
			// CharacterReferenceOutsideUnicodeRange is Minor there but counts as DataLoss here,
			// and EofInCData is Major there but DataLoss only here. Each list must therefore be
			// maintained on its own, not copied from the other switch.
			switch (violation) {
			case HtmlComplianceViolation.AbruptDocTypePublicIdentifier:
			case HtmlComplianceViolation.AbruptDocTypeSystemIdentifier:
			case HtmlComplianceViolation.InvalidFirstCharacterOfTagName:
			case HtmlComplianceViolation.UnexpectedQuestionMarkInsteadOfTagName:
			case HtmlComplianceViolation.MissingEndTagName:
			case HtmlComplianceViolation.EofBeforeTagName:
			case HtmlComplianceViolation.EndTagWithAttributes:
			case HtmlComplianceViolation.EndTagWithTrailingSolidus:
			case HtmlComplianceViolation.MissingAttributeValue:
			case HtmlComplianceViolation.InvalidCharacterSequenceAfterDocTypeName:
			case HtmlComplianceViolation.MissingDocTypeName:
			case HtmlComplianceViolation.MissingDocTypePublicIdentifier:
			case HtmlComplianceViolation.MissingDocTypeSystemIdentifier:
			case HtmlComplianceViolation.EofInDocType:
			case HtmlComplianceViolation.MissingQuoteBeforeDocTypePublicIdentifier:
			case HtmlComplianceViolation.MissingQuoteBeforeDocTypeSystemIdentifier:
			case HtmlComplianceViolation.MissingWhitespaceAfterDocTypePublicKeyword:
			case HtmlComplianceViolation.MissingWhitespaceAfterDocTypeSystemKeyword:
			case HtmlComplianceViolation.MissingWhitespaceBeforeDocTypeName:
			case HtmlComplianceViolation.MissingWhitespaceBetweenDocTypePublicAndSystemIdentifiers:
			case HtmlComplianceViolation.UnexpectedCharacterAfterDocTypeSystemIdentifier:
			case HtmlComplianceViolation.AbsenceOfDigitsInNumericCharacterReference:
			case HtmlComplianceViolation.ControlCharacterReference:
			case HtmlComplianceViolation.MissingSemicolonAfterCharacterReference:
			case HtmlComplianceViolation.NoncharacterCharacterReference:
			case HtmlComplianceViolation.UnknownNamedCharacterReference:
				return MimeComplianceCategories.Interoperability;
			// Truncation inside a tag and hitting the depth limit are the only cases that combine
			// DataLoss with Security. These two are not marked Interoperability.
			case HtmlComplianceViolation.EofInTag:
			case HtmlComplianceViolation.ElementDepthLimitExceeded:
				return MimeComplianceCategories.DataLoss | MimeComplianceCategories.Security;
			case HtmlComplianceViolation.AbruptClosingOfEmptyComment:
			case HtmlComplianceViolation.UnexpectedSolidusInTag:
			case HtmlComplianceViolation.DuplicateAttribute:
			case HtmlComplianceViolation.MissingWhitespaceBetweenAttributes:
			case HtmlComplianceViolation.UnexpectedCharacterInAttributeName:
			case HtmlComplianceViolation.UnexpectedCharacterInUnquotedAttributeValue:
			case HtmlComplianceViolation.UnexpectedEqualsSignBeforeAttributeName:
			case HtmlComplianceViolation.EofInComment:
			case HtmlComplianceViolation.IncorrectlyClosedComment:
			case HtmlComplianceViolation.IncorrectlyOpenedComment:
			case HtmlComplianceViolation.NestedComment:
			case HtmlComplianceViolation.CDataInHtmlContent:
			case HtmlComplianceViolation.EofInScriptHtmlCommentLikeText:
			case HtmlComplianceViolation.UnexpectedNullCharacter:
			case HtmlComplianceViolation.IgnoredStartTag:
			case HtmlComplianceViolation.ForeignContentBreakout:
			case HtmlComplianceViolation.AttributesMergedIntoExistingElement:
				return MimeComplianceCategories.Interoperability | MimeComplianceCategories.Security;
			// These three references are decoded as U+FFFD, as the remarks below state, so the
			// original character value is lost. That is why DataLoss accompanies Interoperability
			// here.
			case HtmlComplianceViolation.CharacterReferenceOutsideUnicodeRange:
			case HtmlComplianceViolation.NullCharacterReference:
			case HtmlComplianceViolation.SurrogateCharacterReference:
				return MimeComplianceCategories.Interoperability | MimeComplianceCategories.DataLoss;
			// An unterminated CDATA section is reported purely as DataLoss, without
			// Interoperability or Security.
			case HtmlComplianceViolation.EofInCData:
				return MimeComplianceCategories.DataLoss;
			// The suppression marker carries Security alone, because the issues it stands for went
			// unreported.
			case HtmlComplianceViolation.TooManyComplianceIssues:
				return MimeComplianceCategories.Security;
			default:
				throw new ArgumentOutOfRangeException (nameof (violation));
			}
		}

		/// <summary>
		/// Get a description of the specified HTML compliance violation.
		/// </summary>
		/// <remarks>
		/// Gets a description of the specified HTML compliance violation.
		/// </remarks>
		/// <returns>The description.</returns>
		/// <param name="violation">The violation.</param>
		/// <exception cref="ArgumentOutOfRangeException">
		/// <paramref name="violation"/> is not a defined value.
		/// </exception>
		public static string GetDescription (HtmlComplianceViolation violation)
		{
			// The descriptions are grouped under the HTML parse-error headings that follow. The
			// cases after ElementDepthLimitExceeded are violations of this library rather than of
			// the tokenizer section they sit under. The default branch throws for any value
			// without a case, in line with the constructor's range check.
			switch (violation) {
			// 13.2.2 Parse errors
			case HtmlComplianceViolation.AbruptClosingOfEmptyComment:
				return "A comment was closed by <!--> or <!--->.";
			case HtmlComplianceViolation.AbruptDocTypePublicIdentifier:
				return "A DOCTYPE public identifier was terminated by > before its closing quote.";
			case HtmlComplianceViolation.AbruptDocTypeSystemIdentifier:
				return "A DOCTYPE system identifier was terminated by > before its closing quote.";
			case HtmlComplianceViolation.InvalidFirstCharacterOfTagName:
				return "A < or </ was followed by a character that cannot start a tag name.";
			case HtmlComplianceViolation.UnexpectedQuestionMarkInsteadOfTagName:
				return "A < was followed by a question mark.";
			case HtmlComplianceViolation.MissingEndTagName:
				return "An end tag had no name (</>).";
			case HtmlComplianceViolation.EofBeforeTagName:
				return "The input ended immediately after a < or </.";
			case HtmlComplianceViolation.UnexpectedSolidusInTag:
				return "A / inside of a tag was not immediately followed by >.";
			case HtmlComplianceViolation.EofInTag:
				return "The input ended inside of a tag.";
			case HtmlComplianceViolation.EndTagWithAttributes:
				return "An end tag had attributes.";
			case HtmlComplianceViolation.EndTagWithTrailingSolidus:
				return "An end tag had a trailing /.";
			case HtmlComplianceViolation.DuplicateAttribute:
				return "A tag had more than one attribute with the same name.";
			case HtmlComplianceViolation.MissingAttributeValue:
				return "An attribute name and = were not followed by a value.";
			case HtmlComplianceViolation.MissingWhitespaceBetweenAttributes:
				return "A quoted attribute value was not followed by whitespace.";
			case HtmlComplianceViolation.UnexpectedCharacterInAttributeName:
				return "An attribute name contained a \", ', or < character.";
			case HtmlComplianceViolation.UnexpectedCharacterInUnquotedAttributeValue:
				return "An unquoted attribute value contained a \", ', <, =, or ` character.";
			case HtmlComplianceViolation.UnexpectedEqualsSignBeforeAttributeName:
				return "An attribute name began with =.";
			case HtmlComplianceViolation.IncorrectlyClosedComment:
				return "A comment was closed by --!> instead of -->.";
			case HtmlComplianceViolation.IncorrectlyOpenedComment:
				return "A <! was not followed by --, DOCTYPE or [CDATA[.";
			case HtmlComplianceViolation.EofInComment:
				return "The input ended inside of a comment.";
			case HtmlComplianceViolation.NestedComment:
				return "A comment contained <!--.";
			case HtmlComplianceViolation.EofInDocType:
				return "The input ended inside of a DOCTYPE.";
			case HtmlComplianceViolation.InvalidCharacterSequenceAfterDocTypeName:
				return "A DOCTYPE name was followed by something other than PUBLIC, SYSTEM or >.";
			case HtmlComplianceViolation.MissingDocTypeName:
				return "A DOCTYPE had no name.";
			case HtmlComplianceViolation.MissingDocTypePublicIdentifier:
				return "The PUBLIC keyword of a DOCTYPE was not followed by a public identifier.";
			case HtmlComplianceViolation.MissingDocTypeSystemIdentifier:
				return "The SYSTEM keyword of a DOCTYPE was not followed by a system identifier.";
			case HtmlComplianceViolation.MissingQuoteBeforeDocTypePublicIdentifier:
				return "A DOCTYPE public identifier was not quoted.";
			case HtmlComplianceViolation.MissingQuoteBeforeDocTypeSystemIdentifier:
				return "A DOCTYPE system identifier was not quoted.";
			case HtmlComplianceViolation.MissingWhitespaceAfterDocTypePublicKeyword:
				return "The PUBLIC keyword of a DOCTYPE was not followed by whitespace.";
			case HtmlComplianceViolation.MissingWhitespaceAfterDocTypeSystemKeyword:
				return "The SYSTEM keyword of a DOCTYPE was not followed by whitespace.";
			case HtmlComplianceViolation.MissingWhitespaceBeforeDocTypeName:
				return "The DOCTYPE keyword was not followed by whitespace.";
			case HtmlComplianceViolation.MissingWhitespaceBetweenDocTypePublicAndSystemIdentifiers:
				return "The public and system identifiers of a DOCTYPE were not separated by whitespace.";
			case HtmlComplianceViolation.UnexpectedCharacterAfterDocTypeSystemIdentifier:
				return "A DOCTYPE system identifier was followed by something other than whitespace or >.";
			// 13.2.3.1 For character references
			case HtmlComplianceViolation.AbsenceOfDigitsInNumericCharacterReference:
				return "A numeric character reference (&# or &#x) had no digits.";
			case HtmlComplianceViolation.CharacterReferenceOutsideUnicodeRange:
				return "A numeric character reference referred to a code point beyond U+10FFFF.";
			case HtmlComplianceViolation.ControlCharacterReference:
				return "A numeric character reference referred to a control character.";
			case HtmlComplianceViolation.MissingSemicolonAfterCharacterReference:
				return "A character reference was not terminated by a semicolon.";
			case HtmlComplianceViolation.NoncharacterCharacterReference:
				return "A numeric character reference referred to a Unicode noncharacter.";
			case HtmlComplianceViolation.NullCharacterReference:
				return "A numeric character reference referred to U+0000 NULL.";
			case HtmlComplianceViolation.SurrogateCharacterReference:
				return "A numeric character reference referred to a UTF-16 surrogate code point.";
			case HtmlComplianceViolation.UnknownNamedCharacterReference:
				return "A named character reference terminated by a semicolon did not match any known name.";
			// 13.2.5 The rest of the tokenizer's states
			case HtmlComplianceViolation.CDataInHtmlContent:
				return "A CDATA section appeared outside of SVG or MathML content.";
			case HtmlComplianceViolation.EofInCData:
				return "The input ended inside of a CDATA section.";
			case HtmlComplianceViolation.EofInScriptHtmlCommentLikeText:
				return "The input ended inside of an HTML comment-like construct within a script element.";
			case HtmlComplianceViolation.UnexpectedNullCharacter:
				return "The input contained a U+0000 NULL character.";
			case HtmlComplianceViolation.ElementDepthLimitExceeded:
				return "Elements were nested more deeply than the configured limit.";
			case HtmlComplianceViolation.IgnoredStartTag:
				return "A start tag was ignored.";
			case HtmlComplianceViolation.ForeignContentBreakout:
				return "A tag closed SVG or MathML elements by breaking out of foreign content.";
			case HtmlComplianceViolation.AttributesMergedIntoExistingElement:
				return "The attributes of a start tag were added to an existing element.";
			// The description says the remainder was suppressed. The marker itself is created by
			// the code that enforces the per-violation limit.
			case HtmlComplianceViolation.TooManyComplianceIssues:
				return "Too many compliance issues were detected and the remainder were suppressed.";
			default:
				throw new ArgumentOutOfRangeException (nameof (violation));
			}
		}

		/// <summary>
		/// Get remarks (additional notes) about the specified HTML compliance violation.
		/// </summary>
		/// <remarks>
		/// Gets any additional notes about the specified HTML compliance violation.
		/// </remarks>
		/// <returns>The remarks.</returns>
		/// <param name="violation">The violation.</param>
		/// <exception cref="ArgumentOutOfRangeException">
		/// <paramref name="violation"/> is not a defined value.
		/// </exception>
		public static string? GetRemarks (HtmlComplianceViolation violation)
		{
			// Every case returns a string, so although the return type is nullable, this method
			// never returns null. An unlisted value throws rather than yielding null, so a caller
			// cannot use null to detect a violation without remarks.
			switch (violation) {
			case HtmlComplianceViolation.EofBeforeTagName:
				return "A < or </ at the very end of the input cannot start a tag, so it is treated as text.";
			case HtmlComplianceViolation.InvalidFirstCharacterOfTagName:
				return "A tag name must begin with an ASCII letter. After <, the < is treated as text; after </, the content up to the next > is treated as a bogus comment, which browsers do not render.";
			case HtmlComplianceViolation.UnexpectedQuestionMarkInsteadOfTagName:
				return "Markup such as an XML processing instruction (<?xml ...?>) is not valid in HTML. The content up to the next > is treated as a bogus comment, which browsers do not render.";
			case HtmlComplianceViolation.MissingEndTagName:
				return "The </> is ignored entirely; it neither closes an element nor is rendered as text.";
			case HtmlComplianceViolation.EofInTag:
				// This text refers to HtmlTokenizer.IgnoreTruncatedTags by name, so renaming that
				// property leaves this remark out of date.
				return "The input ended before the tag was closed by a >. The incomplete tag is dropped by browsers, so whatever followed the point of truncation is lost. Depending on the value of HtmlTokenizer.IgnoreTruncatedTags, the tokenizer either drops it as well or returns it as text.";
			case HtmlComplianceViolation.UnexpectedSolidusInTag:
				return "A / within a tag is only meaningful immediately before the closing >. Elsewhere it is ignored and treated as whitespace between attributes, which makes it a common way to separate attributes from a tag name (e.g. <img/src=...>) without using whitespace.";
			case HtmlComplianceViolation.EndTagWithAttributes:
				return "End tags cannot have attributes, so browsers ignore them.";
			case HtmlComplianceViolation.EndTagWithTrailingSolidus:
				return "End tags cannot be self-closing, so browsers ignore the /.";
			case HtmlComplianceViolation.DuplicateAttribute:
				return "Browsers keep the first occurrence of an attribute and ignore the rest, but other HTML processors may keep the last one instead. A filter or scanner that examines a different occurrence than the browser renders can be bypassed.";
			case HtmlComplianceViolation.MissingAttributeValue:
				return "An attribute such as <a href=> is treated as having an empty value.";
			case HtmlComplianceViolation.MissingWhitespaceBetweenAttributes:
				return "Attributes must be separated by whitespace. Browsers treat the next character as the start of a new attribute regardless, but other HTML processors may not, so the attributes they see may differ from the attributes that the browser renders.";
			case HtmlComplianceViolation.UnexpectedCharacterInAttributeName:
				return "These characters are not valid within an attribute name, but browsers treat them as part of the name. They usually indicate broken quoting, and other HTML processors may split the tag into attributes differently than the browser does.";
			case HtmlComplianceViolation.UnexpectedCharacterInUnquotedAttributeValue:
				return "These characters are not valid within an unquoted attribute value, but browsers treat them as part of the value. They usually indicate broken quoting, and some older browsers treat ` as a quote character, so different HTML processors may disagree about where the value ends.";
			case HtmlComplianceViolation.UnexpectedEqualsSignBeforeAttributeName:
				return "Browsers treat the = as the first character of the attribute name, but other HTML processors may treat it as the separator between a name and a value.";
			case HtmlComplianceViolation.AbruptClosingOfEmptyComment:
				return "Browsers treat <!--> and <!---> as complete, empty comments, but other HTML processors may treat them as the start of a comment that continues up to the next -->, hiding the content in between from them but not from the browser.";
			case HtmlComplianceViolation.EofInComment:
				return "Browsers treat everything from the start of an unterminated comment to the end of the input as part of the comment, so none of it is rendered. Other HTML processors may render it instead.";
			case HtmlComplianceViolation.IncorrectlyClosedComment:
				return "Browsers accept --!> as the end of a comment, but other HTML processors may not, and continue the comment up to the next -->, hiding the content in between from them but not from the browser.";
			case HtmlComplianceViolation.IncorrectlyOpenedComment:
				return "Browsers treat the content up to the next > as a bogus comment, which they do not render. Other HTML processors may handle it differently. This is often the result of a conditional comment such as <![if !mso]>.";
			case HtmlComplianceViolation.NestedComment:
				return "Comments do not nest; the first --> closes the comment regardless of how many <!-- precede it. A processor that believes comments nest will consider content to be commented out that a browser renders.";
			case HtmlComplianceViolation.AbruptDocTypePublicIdentifier:
				return "The DOCTYPE ends at the >, the public identifier is truncated, and the document is rendered in quirks mode.";
			case HtmlComplianceViolation.AbruptDocTypeSystemIdentifier:
				return "The DOCTYPE ends at the >, the system identifier is truncated, and the document is rendered in quirks mode.";
			case HtmlComplianceViolation.EofInDocType:
				return "The DOCTYPE is closed at the end of the input and the document is rendered in quirks mode.";
			case HtmlComplianceViolation.InvalidCharacterSequenceAfterDocTypeName:
				return "The remainder of the DOCTYPE is ignored and the document is rendered in quirks mode.";
			case HtmlComplianceViolation.MissingDocTypeName:
				return "A DOCTYPE without a name causes the document to be rendered in quirks mode.";
			case HtmlComplianceViolation.MissingDocTypePublicIdentifier:
				return "The DOCTYPE is closed and the document is rendered in quirks mode.";
			case HtmlComplianceViolation.MissingDocTypeSystemIdentifier:
				return "The DOCTYPE is closed and the document is rendered in quirks mode.";
			case HtmlComplianceViolation.MissingQuoteBeforeDocTypePublicIdentifier:
				return "The remainder of the DOCTYPE is ignored and the document is rendered in quirks mode.";
			case HtmlComplianceViolation.MissingQuoteBeforeDocTypeSystemIdentifier:
				return "The remainder of the DOCTYPE is ignored and the document is rendered in quirks mode.";
			case HtmlComplianceViolation.MissingWhitespaceAfterDocTypePublicKeyword:
				return "Browsers parse the public identifier regardless.";
			case HtmlComplianceViolation.MissingWhitespaceAfterDocTypeSystemKeyword:
				return "Browsers parse the system identifier regardless.";
			case HtmlComplianceViolation.MissingWhitespaceBeforeDocTypeName:
				return "Browsers parse the DOCTYPE name regardless.";
			case HtmlComplianceViolation.MissingWhitespaceBetweenDocTypePublicAndSystemIdentifiers:
				return "Browsers parse the system identifier regardless.";
			case HtmlComplianceViolation.UnexpectedCharacterAfterDocTypeSystemIdentifier:
				return "The remainder of the DOCTYPE is ignored. Unlike most other DOCTYPE errors, this does not cause the document to be rendered in quirks mode.";
			case HtmlComplianceViolation.AbsenceOfDigitsInNumericCharacterReference:
				return "The reference is not decoded and is rendered as text.";
			case HtmlComplianceViolation.CharacterReferenceOutsideUnicodeRange:
				return "There is no such character, so the reference is decoded as U+FFFD REPLACEMENT CHARACTER.";
			case HtmlComplianceViolation.ControlCharacterReference:
				return "Control characters other than ASCII whitespace are not allowed in HTML. For historical reasons, references to the C1 controls (U+0080 through U+009F) are decoded as the windows-1252 characters with the same values, and other control characters are decoded as-is.";
			case HtmlComplianceViolation.MissingSemicolonAfterCharacterReference:
				return "Browsers decode numeric references and a legacy set of named references (such as &amp and &copy) regardless, except within attribute values when a named reference is followed by = or an ASCII letter or digit (e.g. &copy=1 in a URL). Other HTML processors may decode them differently.";
			case HtmlComplianceViolation.NoncharacterCharacterReference:
				return "Noncharacters are permanently reserved for internal use and are not allowed in HTML. Browsers decode the reference as-is regardless.";
			case HtmlComplianceViolation.NullCharacterReference:
				return "NULL characters are not allowed in HTML, so the reference is decoded as U+FFFD REPLACEMENT CHARACTER.";
			case HtmlComplianceViolation.SurrogateCharacterReference:
				return "Surrogate code points are not characters, so the reference is decoded as U+FFFD REPLACEMENT CHARACTER.";
			case HtmlComplianceViolation.UnknownNamedCharacterReference:
				return "The reference is not decoded and is rendered as text.";
			case HtmlComplianceViolation.CDataInHtmlContent:
				return "CDATA sections are only allowed within SVG and MathML content. Elsewhere, browsers treat <![CDATA[ as the start of a bogus comment that ends at the next > rather than at ]]>, so other HTML processors may disagree about where it ends and what content it hides.";
			case HtmlComplianceViolation.EofInCData:
				return "The CDATA section is closed at the end of the input. The input was most likely truncated, and whatever followed the point of truncation is lost.";
			case HtmlComplianceViolation.EofInScriptHtmlCommentLikeText:
				return "Within a <script> element, text such as <!-- <script> changes how the end of the script is detected, so the script may continue to the end of the input, consuming content that a different processor would render as markup.";
			case HtmlComplianceViolation.UnexpectedNullCharacter:
				return "NULL characters are not allowed in HTML. Depending on where they appear, browsers either ignore them or replace them with U+FFFD REPLACEMENT CHARACTER, while other HTML processors may truncate the content at the NULL.";
			case HtmlComplianceViolation.ElementDepthLimitExceeded:
				return "This is not a defect in the document, but the remainder of the input was treated as text rather than markup.";
			case HtmlComplianceViolation.IgnoredStartTag:
				return "Browsers do not insert an element for some start tags that appear where they are not allowed, e.g. a second <head>, a <frameset> after the body content has started, a nested <form>, a table structure start tag such as <tr> outside of a table, or any start tag other than <html>, <frameset>, <frame> or <noframes> in a frameset document. Since the ignored start tag does not change how the content that follows it gets tokenized, other HTML processors that do honor it may disagree about the structure of the document.";
			case HtmlComplianceViolation.ForeignContentBreakout:
				return "Within SVG or MathML content (other than at an integration point), start tags such as <p>, <b>, <img> or <font color>, as well as the </p> and </br> end tags, implicitly close all of the open SVG and MathML elements and get processed as HTML. Since this changes whether the content that follows gets tokenized as HTML or as foreign content (e.g. how <style> or <![CDATA[ are handled), it is a common technique for smuggling markup past HTML sanitizers.";
			case HtmlComplianceViolation.AttributesMergedIntoExistingElement:
				return "An <html> or <body> start tag that appears after the element has already been inserted (explicitly or implicitly) does not insert another element. Instead, browsers add any of its attributes that the existing element does not already have to that element. This allows attributes such as event handlers to be attached to the document's <body> element from anywhere in the document, which HTML processors that discard the duplicate start tag will not expect.";
			// The remark states that one marker covers every violation that exceeds the limit, not
			// one marker per violation.
			case HtmlComplianceViolation.TooManyComplianceIssues:
				return "Some violation was detected more often than the configured per-violation limit, so the remainder of that violation, and of any other violation that exceeds the limit, were not reported.";
			default:
				throw new ArgumentOutOfRangeException (nameof (violation));
			}
		}
	}
}
