using System;

namespace MimeKit.Text {
	/// <summary>
	/// Options controlling the behavior of <see cref="HtmlComplianceChecker"/>.
	/// </summary>
	public class HtmlComplianceOptions
	{
		/// <summary>
		/// Get a default set of options.
		/// </summary>
		/// <value>The default options.</value>
		public static readonly HtmlComplianceOptions Default = new HtmlComplianceOptions ();

		/// <summary>
		/// Starts at 100, so new and Default options report issues. The property's setter does not
		/// accept negative values.
		/// </summary>
		int maxIssuesPerViolation = 100;

		/// <summary>
		/// Get or set the maximum number of issues of any one type that will be
		/// reported per document.
		/// </summary>
		/// <remarks>
		/// <para>Normally there is no need to adjust this value.</para>
		/// </remarks>
		/// <value>The maximum number of issues per violation type.</value>
		/// <exception cref="ArgumentOutOfRangeException">
		/// <paramref name="value"/> is less than 0.
		/// </exception>
		public int MaxIssuesPerViolation {
			// The getter returns the stored value as is, with no default substituted for zero.
			get { return maxIssuesPerViolation; }
			set {
				// Negative values are rejected here, so the field never holds one.
				if (value < 0)
					throw new ArgumentOutOfRangeException (nameof (value));

				maxIssuesPerViolation = value;
			}
		}

		/// <summary>
		/// Create a copy of the options.
		/// </summary>
		/// <remarks>
		/// Creates a copy of the options.
		/// </remarks>
		/// <returns>A copy of the options.</returns>
		public HtmlComplianceOptions Clone ()
		{
			// The field is copied directly rather than through the setter, which is fine because
			// the value was already validated when it was set. Default is a single shared
			// instance, so changing its limit affects every user of Default, and a Clone avoids
			// that.
			return new HtmlComplianceOptions {
				maxIssuesPerViolation = maxIssuesPerViolation
			};
		}
	}
}
