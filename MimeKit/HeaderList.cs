using System.Collections;
using System.Collections.Generic;

namespace MimeKit {
	/// <summary>
	/// The header fields of a message, in order.
	/// </summary>
	public class HeaderList : IEnumerable<Header>
	{
		readonly List<Header> headers = new List<Header> ();

		/// <summary>
		/// Append a header.
		/// </summary>
		/// <param name="id">The header id.</param>
		/// <param name="value">The header value.</param>
		/// <exception cref="System.ArgumentNullException">
		/// <paramref name="value"/> is <c>null</c>.
		/// </exception>
		public void Add (HeaderId id, string value)
		{
			headers.Add (new Header (id, value));
		}

		/// <summary>
		/// Sets the value of the first header with the id, appending one if there is none.
		/// </summary>
		internal void Set (HeaderId id, string value)
		{
			var header = headers.Find (h => h.Id == id);

			if (header == null)
				Add (id, value);
			else
				header.Value = value;
		}

		/// <summary>
		/// Get an enumerator over the headers.
		/// </summary>
		/// <returns>The enumerator.</returns>
		public IEnumerator<Header> GetEnumerator ()
		{
			return headers.GetEnumerator ();
		}

		IEnumerator IEnumerable.GetEnumerator ()
		{
			return GetEnumerator ();
		}
	}
}
