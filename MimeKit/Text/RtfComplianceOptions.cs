using System;

namespace MimeKit.Text
{
	/// <summary>
	/// Options that control RTF compliance handling.
	/// </summary>
	/// <remarks>
	/// <para>Controls how many times each violation is reported.</para>
	/// </remarks>
	public class RtfComplianceOptions
	{
		/// <summary>
		/// Starts at 100, so new and Default options report issues.
		/// </summary>
		int maxIssuesPerViolation = 100;

		public RtfComplianceOptions ()
		{
		}

		/// <summary>
		/// Get or set the maximum number of issues of each violation that are reported.
		/// </summary>
		/// <remarks>
		/// <para>Gets or sets the maximum number of issues of each violation that are reported
		/// by a single decode. Each violation is capped independently.</para>
		/// </remarks>
		/// <value>The maximum number of issues per violation.</value>
		/// <exception cref="ArgumentOutOfRangeException">
		/// <paramref name="value"/> is negative.
		/// </exception>
		public int MaxIssuesPerViolation {
			get { return maxIssuesPerViolation; }
			set {
				if (value < 0)
					throw new ArgumentOutOfRangeException (nameof (value));

				maxIssuesPerViolation = value;
			}
		}

		/// <summary>
		/// Clone the compliance options.
		/// </summary>
		/// <remarks>
		/// <para>Creates a clone of the compliance options.</para>
		/// </remarks>
		/// <returns>The cloned options.</returns>
		public RtfComplianceOptions Clone ()
		{
			// Writes the field directly, skipping the setter's check, because the source value has
			// already passed it. The clone is a separate instance, so changing it leaves the
			// original, including Default, unchanged.
			return new RtfComplianceOptions {
				maxIssuesPerViolation = maxIssuesPerViolation
			};
		}

		/// <summary>
		/// Get the default RTF compliance options.
		/// </summary>
		/// <remarks>
		/// <para>Gets the default RTF compliance options.</para>
		/// </remarks>
		/// <value>The default options.</value>
		public static readonly RtfComplianceOptions Default = new RtfComplianceOptions ();
	}
}
