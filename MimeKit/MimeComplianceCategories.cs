using System;

namespace MimeKit {
	/// <summary>
	/// The categories of a compliance issue.
	/// </summary>
	[Flags]
	public enum MimeComplianceCategories
	{
		/// <summary>
		/// No category.
		/// </summary>
		None = 0,

		/// <summary>
		/// Other software may read the content differently.
		/// </summary>
		Interoperability = 1 << 0,

		/// <summary>
		/// Some of the content may be lost.
		/// </summary>
		DataLoss = 1 << 1,

		/// <summary>
		/// The issue may be used in an attack.
		/// </summary>
		Security = 1 << 2
	}
}
