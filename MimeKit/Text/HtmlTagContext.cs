using System.Collections.Generic;

namespace MimeKit.Text {
	/// <summary>
	/// An open element, as a converter keeps track of it.
	/// </summary>
	/// <remarks>
	/// An open element, as a converter keeps track of it.
	/// </remarks>
	public abstract class HtmlTagContext
	{
		/// <summary>
		/// Initialize a new instance of the <see cref="HtmlTagContext"/> class.
		/// </summary>
		/// <remarks>
		/// Creates a new <see cref="HtmlTagContext"/>.
		/// </remarks>
		/// <param name="tagId">The tag identifier.</param>
		protected HtmlTagContext (HtmlTagId tagId)
		{
			TagId = tagId;
		}

		/// <summary>
		/// Get the tag identifier.
		/// </summary>
		/// <remarks>
		/// Gets the tag identifier.
		/// </remarks>
		/// <value>The tag identifier.</value>
		public HtmlTagId TagId { get; }

		/// <summary>
		/// Get the tag name.
		/// </summary>
		/// <remarks>
		/// Gets the tag name.
		/// </remarks>
		/// <value>The tag name.</value>
		public abstract string TagName { get; }

		/// <summary>
		/// Get the attributes.
		/// </summary>
		/// <remarks>
		/// Gets the attributes.
		/// </remarks>
		/// <value>The attributes.</value>
		public abstract HtmlAttributeCollection Attributes { get; }

		/// <summary>
		/// Get whether the tag was written with "/&gt;".
		/// </summary>
		/// <remarks>
		/// Gets whether the tag was written with "/&gt;".
		/// </remarks>
		/// <value><c>true</c> if the tag was written with "/&gt;"; otherwise, <c>false</c>.</value>
		public abstract bool IsEmptyElementTag { get; }

		/// <summary>
		/// Get whether the tag is an end tag.
		/// </summary>
		/// <remarks>
		/// Gets whether the tag is an end tag.
		/// </remarks>
		/// <value><c>true</c> if the tag is an end tag; otherwise, <c>false</c>.</value>
		public abstract bool IsEndTag { get; }

		/// <summary>
		/// Get or set whether the content of the element is suppressed.
		/// </summary>
		/// <remarks>
		/// Gets or sets whether the content of the element is suppressed.
		/// </remarks>
		/// <value><c>true</c> if the inner content is suppressed; otherwise, <c>false</c>.</value>
		public bool SuppressInnerContent { get; set; }
	}

	/// <summary>
	/// A stack of open elements.
	/// </summary>
	/// <remarks>
	/// Names are compared without case.
	/// </remarks>
	/// <typeparam name="T">The type of the element contexts.</typeparam>
	public class HtmlTagContextStack<T> where T : HtmlTagContext
	{
		readonly List<T> contexts = new List<T> ();

		/// <summary>
		/// Whether each context suppressed its inner content when it was pushed.
		/// </summary>
		readonly List<bool> suppressing = new List<bool> ();
		int suppressed;

		/// <summary>
		/// Initialize a new instance of the <see cref="HtmlTagContextStack{T}"/> class.
		/// </summary>
		/// <remarks>
		/// Creates a new <see cref="HtmlTagContextStack{T}"/>.
		/// </remarks>
		public HtmlTagContextStack ()
		{
		}

		/// <summary>
		/// Get whether an open context suppresses its inner content.
		/// </summary>
		/// <remarks>
		/// Gets whether an open context suppresses its inner content.
		/// </remarks>
		/// <value><c>true</c> if content is suppressed; otherwise, <c>false</c>.</value>
		public bool SuppressContent {
			get { return suppressed > 0; }
		}

		/// <summary>
		/// Push a context.
		/// </summary>
		/// <remarks>
		/// Pushes a context.
		/// </remarks>
		/// <param name="context">The context.</param>
		public void Push (T context)
		{
			contexts.Add (context);
			suppressing.Add (context.SuppressInnerContent);

			if (context.SuppressInnerContent)
				suppressed++;
		}

		int IndexOf (string name)
		{
			int i = contexts.Count - 1;

			while (i >= 0 && !HtmlTagIdExtensions.NameEquals (contexts[i].TagName, name))
				i--;

			return i;
		}

		/// <summary>
		/// Pop the innermost context of the specified name, with all pushed after it.
		/// </summary>
		/// <remarks>
		/// Pops the innermost context of the specified name.
		/// </remarks>
		/// <returns>The context, or <c>null</c> if there is none of that name.</returns>
		/// <param name="name">The tag name.</param>
		public T Pop (string name)
		{
			int index = IndexOf (name);

			if (index < 0)
				return null;

			var context = contexts[index];

			for (int i = index; i < contexts.Count; i++) {
				if (suppressing[i])
					suppressed--;
			}

			contexts.RemoveRange (index, contexts.Count - index);
			suppressing.RemoveRange (index, suppressing.Count - index);

			return context;
		}

		/// <summary>
		/// Get the innermost context of the specified name.
		/// </summary>
		/// <remarks>
		/// Gets the innermost context of the specified name.
		/// </remarks>
		/// <returns>The context, or <c>null</c> if there is none of that name.</returns>
		/// <param name="name">The tag name.</param>
		public T Peek (string name)
		{
			int index = IndexOf (name);

			return index < 0 ? null : contexts[index];
		}
	}
}
