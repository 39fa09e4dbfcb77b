/*
 * Checks the HTML and RTF compliance issue types and their option classes. An issue is built from
 * a violation and its position, and it looks up its severity, categories, description and remarks
 * from that violation. The tests also compare issues by value, check that every defined violation
 * has descriptive text, and refuse values and positions out of range. Options are cloned from
 * Default, so changes never reach the shared instance.
 */
using System;

using MimeKit;
using MimeKit.Text;

using Xunit;

namespace Tests {
	public class ComplianceTests
	{
		[Fact]
		public void DescribesAnHtmlIssue ()
		{
			// The arguments are the violation, the character offset, the line and the column;
			// ToString shows line, column and offset, in that order.
			var issue = new HtmlComplianceIssue (HtmlComplianceViolation.NestedComment, 42, 3, 7);

			Assert.Equal (MimeComplianceSeverity.Major, issue.Severity);
			Assert.Equal ("A comment contained <!--.", issue.Description);
			Assert.NotNull (issue.Remarks);
			Assert.Equal ("NestedComment at line 3, position 7 (offset 42)", issue.ToString ());
			// Issues compare by value, so a single different column makes two issues unequal.
			Assert.True (issue == new HtmlComplianceIssue (HtmlComplianceViolation.NestedComment, 42, 3, 7));
			Assert.True (issue != new HtmlComplianceIssue (HtmlComplianceViolation.NestedComment, 42, 3, 8));
		}

		[Fact]
		public void DescribesAnRtfIssue ()
		{
			// The fifth argument is a nesting depth. ToString adds it only when it is not zero.
			var issue = new RtfComplianceIssue (RtfComplianceViolation.UndefinedFont, 10, 2, 5, 3);

			Assert.Equal (MimeComplianceSeverity.Minor, issue.Severity);
			Assert.NotEqual (MimeComplianceCategories.None, issue.Categories);
			Assert.StartsWith ("A \\fN control word", issue.Description);
			Assert.Equal ("UndefinedFont at line 2, position 5 (offset 10) (depth 3)", issue.ToString ());
			Assert.Equal ("UndefinedFont at line 2, position 5 (offset 10)", new RtfComplianceIssue (RtfComplianceViolation.UndefinedFont, 10, 2, 5, 0).ToString ());
			Assert.True (issue.Equals ((object) new RtfComplianceIssue (RtfComplianceViolation.UndefinedFont, 10, 2, 5, 3)));
			Assert.True (issue != new RtfComplianceIssue (RtfComplianceViolation.UndefinedFont, 10, 2, 5, 4));
		}

		[Fact]
		public void EveryDefinedViolationIsAcceptedAndDescribed ()
		{
			// Reading Severity for every value makes sure its lookup covers every defined
			// violation without throwing.
			foreach (HtmlComplianceViolation violation in Enum.GetValues (typeof (HtmlComplianceViolation))) {
				var issue = new HtmlComplianceIssue (violation, 0, 1, 1);
				Assert.NotNull (issue.Description);
				Assert.NotNull (issue.Remarks);
				Assert.NotEqual (MimeComplianceCategories.None, issue.Categories);
				_ = issue.Severity;
			}

			foreach (RtfComplianceViolation violation in Enum.GetValues (typeof (RtfComplianceViolation))) {
				var issue = new RtfComplianceIssue (violation, 0, 1, 1, 0);
				Assert.NotNull (issue.Description);
				Assert.NotNull (issue.Remarks);
				Assert.NotEqual (MimeComplianceCategories.None, issue.Categories);
				_ = issue.Severity;
			}

			Assert.Equal (MimeComplianceCategories.Security, HtmlComplianceIssue.GetCategories (HtmlComplianceViolation.TooManyComplianceIssues));
		}

		[Fact]
		public void RejectsOutOfRangeArguments ()
		{
			var undefinedHtml = (HtmlComplianceViolation) 999;
			// 0 is not a defined RTF violation, while 999 stands for any value past the HTML ones.
			var undefinedRtf = (RtfComplianceViolation) 0;

			Assert.Throws<ArgumentOutOfRangeException> (() => new HtmlComplianceIssue (undefinedHtml, 0, 1, 1));
			// The offset must be at least 0, and the line and column at least 1.
			Assert.Throws<ArgumentOutOfRangeException> (() => new HtmlComplianceIssue (HtmlComplianceViolation.EofInTag, -1, 1, 1));
			Assert.Throws<ArgumentOutOfRangeException> (() => new HtmlComplianceIssue (HtmlComplianceViolation.EofInTag, 0, 0, 1));
			Assert.Throws<ArgumentOutOfRangeException> (() => new HtmlComplianceIssue (HtmlComplianceViolation.EofInTag, 0, 1, 0));
			Assert.Throws<ArgumentOutOfRangeException> (() => HtmlComplianceIssue.GetDescription (undefinedHtml));
			Assert.Throws<ArgumentOutOfRangeException> (() => HtmlComplianceIssue.GetSeverity (undefinedHtml));

			Assert.Throws<ArgumentOutOfRangeException> (() => new RtfComplianceIssue (undefinedRtf, 0, 1, 1, 0));
			Assert.Throws<ArgumentOutOfRangeException> (() => new RtfComplianceIssue (RtfComplianceViolation.TooManyComplianceIssues + 1, 0, 1, 1, 0));
			Assert.Throws<ArgumentOutOfRangeException> (() => new RtfComplianceIssue (RtfComplianceViolation.UndefinedFont, 0, 1, 1, -1));
			Assert.Throws<ArgumentOutOfRangeException> (() => RtfComplianceIssue.GetRemarks (undefinedRtf));
		}

		[Fact]
		public void HtmlOptionsLimitAndClone ()
		{
			// Cloning first keeps the shared Default at 100, as the later assertion confirms.
			var options = HtmlComplianceOptions.Default.Clone ();

			options.MaxIssuesPerViolation = 5;
			Assert.Equal (5, options.Clone ().MaxIssuesPerViolation);
			Assert.Equal (100, HtmlComplianceOptions.Default.MaxIssuesPerViolation);
			Assert.Throws<ArgumentOutOfRangeException> (() => options.MaxIssuesPerViolation = -1);
		}

		[Fact]
		public void RtfOptionsLimitAndClone ()
		{
			var options = RtfComplianceOptions.Default.Clone ();

			options.MaxIssuesPerViolation = 5;
			Assert.Equal (5, options.Clone ().MaxIssuesPerViolation);
			Assert.Equal (100, RtfComplianceOptions.Default.MaxIssuesPerViolation);
			Assert.Throws<ArgumentOutOfRangeException> (() => options.MaxIssuesPerViolation = -1);
		}
	}
}
