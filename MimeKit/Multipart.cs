using System;
using System.Collections.Generic;

namespace MimeKit {
	/// <summary>
	/// A multipart entity: an ordered list of child entities.
	/// </summary>
	public class Multipart : MimeEntity
	{
		readonly List<MimeEntity> children = new List<MimeEntity> ();

		/// <summary>
		/// Initialize a new instance of the <see cref="Multipart"/> class.
		/// </summary>
		/// <param name="subtype">The multipart subtype, e.g. <c>mixed</c>.</param>
		public Multipart (string subtype) : base ("multipart", subtype)
		{
		}

		/// <summary>
		/// Get the number of child entities.
		/// </summary>
		/// <value>The number of children.</value>
		public int Count {
			get { return children.Count; }
		}

		/// <summary>
		/// Get the child entity at the index.
		/// </summary>
		/// <value>The child entity.</value>
		/// <param name="index">The index.</param>
		public MimeEntity this[int index] {
			get { return children[index]; }
		}

		/// <summary>
		/// Append a child entity.
		/// </summary>
		/// <param name="entity">The entity.</param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="entity"/> is <c>null</c>.
		/// </exception>
		public void Add (MimeEntity entity)
		{
			if (entity == null)
				throw new ArgumentNullException (nameof (entity));

			children.Add (entity);
		}
	}
}
