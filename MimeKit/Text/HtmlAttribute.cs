using System;
using System.Collections.Generic;

namespace MimeKit.Text {
	/// <summary>
	/// HTML attribute identifiers.
	/// </summary>
	/// <remarks>
	/// Each identifier but <see cref="Unknown"/> is found from its attribute name without case.
	/// </remarks>
	public enum HtmlAttributeId
	{
		/// <summary>
		/// An unknown attribute.
		/// </summary>
		Unknown,

		/// <summary>
		/// The alt attribute.
		/// </summary>
		Alt,

		/// <summary>
		/// The href attribute.
		/// </summary>
		Href
	}

	/// <summary>
	/// An attribute of an HTML tag.
	/// </summary>
	/// <remarks>
	/// An attribute of an HTML tag.
	/// </remarks>
	public class HtmlAttribute
	{
		internal HtmlAttribute (string name, string value)
		{
			Name = name;
			Value = value;

			if (HtmlTagIdExtensions.NameEquals (name, "alt"))
				Id = HtmlAttributeId.Alt;
			else if (HtmlTagIdExtensions.NameEquals (name, "href"))
				Id = HtmlAttributeId.Href;
		}

		/// <summary>
		/// Get the attribute identifier.
		/// </summary>
		/// <remarks>
		/// Gets the attribute identifier.
		/// </remarks>
		/// <value>The attribute identifier.</value>
		public HtmlAttributeId Id { get; }

		/// <summary>
		/// Get the attribute name, as written.
		/// </summary>
		/// <remarks>
		/// Gets the attribute name.
		/// </remarks>
		/// <value>The name.</value>
		public string Name { get; }

		/// <summary>
		/// Get the attribute value; an attribute written without one has the empty string.
		/// </summary>
		/// <remarks>
		/// Gets the attribute value.
		/// </remarks>
		/// <value>The value.</value>
		public string Value { get; }
	}

	/// <summary>
	/// The attributes of an HTML tag, in the order written.
	/// </summary>
	/// <remarks>
	/// Names are compared without case.
	/// </remarks>
	public class HtmlAttributeCollection
	{
		readonly List<HtmlAttribute> attributes = new List<HtmlAttribute> ();
		HashSet<string> names;

		internal HtmlAttributeCollection ()
		{
		}

		/// <summary>
		/// Get the number of attributes.
		/// </summary>
		/// <remarks>
		/// Gets the number of attributes.
		/// </remarks>
		/// <value>The number of attributes.</value>
		public int Count {
			get { return attributes.Count; }
		}

		/// <summary>
		/// Get the attribute at the specified index.
		/// </summary>
		/// <remarks>
		/// Gets the attribute at the specified index.
		/// </remarks>
		/// <value>The attribute.</value>
		/// <param name="index">The index.</param>
		/// <exception cref="System.ArgumentOutOfRangeException">
		/// <paramref name="index"/> is out of range.
		/// </exception>
		public HtmlAttribute this[int index] {
			get { return attributes[index]; }
		}

		/// <summary>
		/// Add an attribute unless one of the same name is already there: the first one is kept.
		/// Past a few attributes, a set of the lowercased names keeps this from growing quadratic.
		/// </summary>
		internal void Add (HtmlAttribute attribute)
		{
			if (names == null && attributes.Count == 8) {
				names = new HashSet<string> (StringComparer.Ordinal);
				foreach (var existing in attributes)
					names.Add (HtmlTagIdExtensions.ToAsciiLower (existing.Name));
			}

			if (names != null ? names.Add (HtmlTagIdExtensions.ToAsciiLower (attribute.Name)) : !Contains (attribute.Name))
				attributes.Add (attribute);
		}

		/// <summary>
		/// Determine whether there is an attribute of the specified name.
		/// </summary>
		/// <remarks>
		/// Determines whether there is an attribute of the specified name.
		/// </remarks>
		/// <returns><c>true</c> if there is such an attribute; otherwise, <c>false</c>.</returns>
		/// <param name="name">The attribute name.</param>
		public bool Contains (string name)
		{
			return TryGetValue (name, out _);
		}

		/// <summary>
		/// Get the attribute of the specified name.
		/// </summary>
		/// <remarks>
		/// Gets the attribute of the specified name.
		/// </remarks>
		/// <returns><c>true</c> if there is such an attribute; otherwise, <c>false</c>.</returns>
		/// <param name="name">The attribute name.</param>
		/// <param name="attribute">The attribute, if found.</param>
		public bool TryGetValue (string name, out HtmlAttribute attribute)
		{
			foreach (var candidate in attributes) {
				if (HtmlTagIdExtensions.NameEquals (candidate.Name, name)) {
					attribute = candidate;
					return true;
				}
			}

			attribute = null;
			return false;
		}

		/// <summary>
		/// Get the attribute of the specified identifier.
		/// </summary>
		/// <remarks>
		/// Gets the attribute of the specified identifier.
		/// </remarks>
		/// <returns><c>true</c> if there is such an attribute; otherwise, <c>false</c>.</returns>
		/// <param name="id">The attribute identifier.</param>
		/// <param name="attribute">The attribute, if found.</param>
		public bool TryGetValue (HtmlAttributeId id, out HtmlAttribute attribute)
		{
			foreach (var candidate in attributes) {
				if (candidate.Id == id) {
					attribute = candidate;
					return true;
				}
			}

			attribute = null;
			return false;
		}
	}
}
