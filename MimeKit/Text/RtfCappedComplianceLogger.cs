/*
 * Wraps another compliance logger and forwards each issue until its violation has been reported
 * limit times, dropping later ones; the first dropped issue is replaced by one
 * TooManyComplianceIssues issue at its position.
 */
namespace MimeKit.Text
{
	// Caps every violation independently.
	sealed class RtfCappedComplianceLogger : IRtfComplianceLogger
	{
		readonly int[] counts;
		readonly IRtfComplianceLogger logger;
		readonly int limit;
		bool reportedTruncation;

		public RtfCappedComplianceLogger (IRtfComplianceLogger logger, int limit)
		{
			counts = new int[18];
			this.logger = logger;
			this.limit = limit;
		}

		public IRtfComplianceLogger InnerLogger {
			get { return logger; }
		}

		public void Log (in RtfComplianceIssue issue)
		{
			int index = (int) issue.Violation;

			// Violations whose value falls outside the counts array bypass the cap and are
			// forwarded uncounted.
			if ((uint) index >= (uint) counts.Length) {
				logger.Log (issue);
				return;
			}

			if (counts[index] < limit) {
				counts[index]++;
				logger.Log (issue);
			} else if (!reportedTruncation) {
				// Shared across all violations, so later drops of any violation forward nothing
				// more.
				reportedTruncation = true;
				logger.Log (new RtfComplianceIssue (RtfComplianceViolation.TooManyComplianceIssues, issue.Offset, issue.LineNumber, issue.LinePosition, issue.Depth));
			}
		}

		void IRtfComplianceLogger.Log (in RtfComplianceIssue issue)
		{
			Log (issue);
		}
	}
}
