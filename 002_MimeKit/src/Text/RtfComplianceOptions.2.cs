using System;

namespace MimeKit.Text {
    /// <summary>
    /// Options for checking the compliance of RTF documents.
    /// </summary>
    /// <remarks>
    /// <para>By default the checks are disabled. In order to enable the checks, set
    /// <see cref="RtfConversionOptions.ComplianceOptions"/> and
    /// <see cref="RtfConversionOptions.ComplianceMode"/> on a
    /// <see cref="RtfConversionOptions"/> that is passed to one of the HTML converters.</para>
    /// </remarks>
    public class RtfComplianceOptions {
        /// <summary>
        /// Zero, the field default, means no limit, so new and Default options record every issue
        /// until a positive limit is set.
        /// </summary>
        int maxIssuesPerViolation;

        /// <summary>
        /// Initializes a new instance of the <see cref="RtfComplianceOptions"/> class.
        /// </summary>
        /// <remarks>
        /// Initializes a new instance of the <see cref="RtfComplianceOptions"/> class.
        /// </remarks>
        public RtfComplianceOptions ()
        {
        }

        /// <summary>
        /// Get or set the maximum number of issues to record for each violation.
        /// </summary>
        /// <remarks>
        /// <para>A document that has been crafted to be hostile can cause hundreds of thousands of
        /// violations to be detected, which would consume an unbounded amount of memory. Once a
        /// particular violation has been recorded this many times, it is no longer recorded, and a
        /// <see cref="RtfComplianceViolation.TooManyComplianceIssues"/> issue is recorded in its place.</para>
        /// <para>A value of zero means that the limit is disabled.</para>
        /// </remarks>
        /// <value>The maximum number of issues to record for each violation.</value>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// <para><paramref name="value"/> is not greater than or equal to <c>0</c>.</para>
        /// </exception>
        public int MaxIssuesPerViolation {
            get { return maxIssuesPerViolation; }
            set {
                // Only negative values are rejected; zero is allowed and disables the limit rather
                // than suppressing every issue.
                if (value < 0)
                    throw new ArgumentOutOfRangeException (nameof (value));

                maxIssuesPerViolation = value;
            }
        }

        /// <summary>
        /// Clone the compliance options.
        /// </summary>
        /// <remarks>
        /// Clones the compliance options.
        /// </remarks>
        /// <returns>A new <see cref="RtfComplianceOptions"/> instance.</returns>
        public RtfComplianceOptions Clone ()
        {
            // Only the limit is copied, so any field added to this class must also be copied here
            // or clones will silently revert it to its default.
            return new RtfComplianceOptions {
                maxIssuesPerViolation = maxIssuesPerViolation,
            };
        }

        /// <summary>
        /// Get the default compliance options used by RTF to HTML conversion.
        /// </summary>
        /// <remarks>
        /// The default compliance options for RTF to HTML conversion.
        /// </remarks>
        public static readonly RtfComplianceOptions Default = new RtfComplianceOptions ();
    }
}
