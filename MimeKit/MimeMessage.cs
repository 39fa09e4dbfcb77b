namespace MimeKit {
	/// <summary>
	/// A message: its headers and its body.
	/// </summary>
	public class MimeMessage
	{
		string subject;

		/// <summary>
		/// Initialize a new instance of the <see cref="MimeMessage"/> class.
		/// </summary>
		public MimeMessage ()
		{
			Headers = new HeaderList ();
			From = new MailboxAddressList (Headers, HeaderId.From);
			To = new MailboxAddressList (Headers, HeaderId.To);
		}

		/// <summary>
		/// Get the headers.
		/// </summary>
		/// <value>The headers.</value>
		public HeaderList Headers { get; }

		/// <summary>
		/// Get the mailboxes of the From header.
		/// </summary>
		/// <value>The sender mailboxes.</value>
		public MailboxAddressList From { get; }

		/// <summary>
		/// Get the mailboxes of the To header.
		/// </summary>
		/// <value>The recipient mailboxes.</value>
		public MailboxAddressList To { get; }

		/// <summary>
		/// Get or set the subject, kept in the Subject header.
		/// </summary>
		/// <value>The subject.</value>
		public string Subject {
			get { return subject; }
			set {
				Headers.Set (HeaderId.Subject, value);
				subject = value;
			}
		}

		/// <summary>
		/// Get or set the body.
		/// </summary>
		/// <value>The body.</value>
		public MimeEntity Body { get; set; }
	}
}
