namespace MimeKit.Text {
	/// <summary>
	/// The namespaces of HTML content.
	/// </summary>
	/// <remarks>
	/// The namespace of an element: HTML, or the MathML or SVG of foreign content.
	/// </remarks>
	public enum HtmlNamespace
	{
		/// <summary>
		/// The HTML namespace.
		/// </summary>
		Html,

		/// <summary>
		/// The MathML namespace.
		/// </summary>
		MathML,

		/// <summary>
		/// The SVG namespace.
		/// </summary>
		Svg
	}
}
