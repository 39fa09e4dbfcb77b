using System.Text;

namespace MimeKit.Utils {
	static class CharsetUtils
	{
		/// <summary>
		/// Strict UTF-8 without a byte order mark: invalid bytes throw a <see cref="DecoderFallbackException"/>.
		/// </summary>
		public static readonly Encoding UTF8 = new UTF8Encoding (false, true);
	}
}
