using System;
using System.Collections.Generic;

namespace MimeKit {
	/// <summary>
	/// The mailboxes of an address header; the header's value follows the list.
	/// </summary>
	public class MailboxAddressList
	{
		readonly List<MailboxAddress> mailboxes = new List<MailboxAddress> ();
		readonly HeaderList headers;
		readonly HeaderId id;

		internal MailboxAddressList (HeaderList headers, HeaderId id)
		{
			this.headers = headers;
			this.id = id;
		}

		/// <summary>
		/// Add a mailbox, updating the header to list every mailbox joined by ", ".
		/// </summary>
		/// <param name="mailbox">The mailbox.</param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="mailbox"/> is <c>null</c>.
		/// </exception>
		public void Add (MailboxAddress mailbox)
		{
			if (mailbox == null)
				throw new ArgumentNullException (nameof (mailbox));

			mailboxes.Add (mailbox);
			headers.Set (id, string.Join (", ", mailboxes));
		}
	}
}
