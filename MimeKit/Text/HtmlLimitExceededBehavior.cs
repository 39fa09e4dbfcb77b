namespace MimeKit.Text {
	/// <summary>
	/// What the <see cref="HtmlTokenizer"/> does once a limit is exceeded.
	/// </summary>
	/// <remarks>
	/// What the <see cref="HtmlTokenizer"/> does once a limit is exceeded.
	/// </remarks>
	public enum HtmlLimitExceededBehavior
	{
		/// <summary>
		/// Give back the rest of the input as text.
		/// </summary>
		TreatAsText,

		/// <summary>
		/// Throw a <see cref="System.FormatException"/>.
		/// </summary>
		Throw
	}
}
