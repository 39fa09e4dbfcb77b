namespace MimeKit {
	/// <summary>
	/// The severity of a compliance issue.
	/// </summary>
	public enum MimeComplianceSeverity
	{
		/// <summary>
		/// A minor issue that most parsers cope with.
		/// </summary>
		Minor,

		/// <summary>
		/// A major issue.
		/// </summary>
		Major
	}
}
