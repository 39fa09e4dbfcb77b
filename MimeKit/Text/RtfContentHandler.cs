/*
 * Defines the callbacks for events in an RTF document as empty virtual methods that take the
 * RtfInterpreter, so a subclass overrides only the events it needs and ignores the rest.
 */
namespace MimeKit.Text {
    internal abstract class RtfContentHandler
    {
        public virtual void OnBegin (RtfInterpreter rtf) { }

        /// <summary>
        /// The text is the count characters of buffer starting at index.
        /// </summary>
        public virtual void OnText (RtfInterpreter rtf, char[] buffer, int index, int count) { }

        public virtual void OnParagraph (RtfInterpreter rtf) { }

        public virtual void OnLineBreak (RtfInterpreter rtf) { }

        public virtual void OnCell (RtfInterpreter rtf) { }

        public virtual void OnRow (RtfInterpreter rtf) { }

        public virtual void OnHtmlTag (RtfInterpreter rtf, char[] buffer, int index, int count) { }

        public virtual void OnObjectPlaceholder (RtfInterpreter rtf) { }
    }
}
