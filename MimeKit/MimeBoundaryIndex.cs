/*
 * Tracks the boundary markers that are currently open, keyed by their bytes, so a parser line can
 * be matched without allocating. Add and Remove must pair in nesting order. Add pushes onto a
 * per-marker chain and bumps a shared depth, and Remove pops that chain. TryGetBoundary matches a
 * line exactly, or as closing once a trailing "--" is dropped.
 */
using System;
using System.Collections.Generic;

namespace MimeKit {
	sealed class MimeBoundaryIndex
	{
		/// <summary>
		/// Depth records the nesting level at Add time and decides between an exact match and a
		/// closing match.
		/// </summary>
		sealed class Entry
		{
			public ReadOnlyMemory<byte> Marker;
			public readonly MimeBoundary Boundary;
			public readonly Entry Previous;
			public readonly int Depth;

			public Entry (MimeBoundary boundary, Entry previous, int depth)
			{
				if (boundary is not null)
					Marker = new ReadOnlyMemory<byte> (boundary.Marker, 0, boundary.Length);
				Boundary = boundary;
				Previous = previous;
				Depth = depth;
			}
		}

		/// <summary>
		/// Comparing length first means markers of different lengths never compare equal.
		/// </summary>
		sealed class MarkerComparer : IComparer<Entry>
		{
			public int Compare (Entry x, Entry y)
			{
				int delta = x.Marker.Length.CompareTo (y.Marker.Length);

				if (delta != 0)
					return delta;

				return x.Marker.Span.SequenceCompareTo (y.Marker.Span);
			}
		}

		static readonly MarkerComparer Comparer = new MarkerComparer ();
		readonly SortedDictionary<Entry, Entry> markers = new SortedDictionary<Entry, Entry> (Comparer);
		readonly Entry lookup = new Entry (null, null, 0);
		int depth;

		public void Clear ()
		{
			markers.Clear ();
			depth = 0;
		}

		public void Add (MimeBoundary boundary)
		{
			lookup.Marker = new ReadOnlyMemory<byte> (boundary.Marker, 0, boundary.Length);
			markers.TryGetValue (lookup, out var previous);
			// A repeated marker keeps the older entry as Previous, so Remove can restore it.
			var entry = new Entry (boundary, previous, ++depth);
			markers[entry] = entry;
			lookup.Marker = default;
		}

		public void Remove (MimeBoundary boundary)
		{
			lookup.Marker = new ReadOnlyMemory<byte> (boundary.Marker, 0, boundary.Length);
			// Throws KeyNotFoundException for a marker that was never added.
			var boundaryEntry = markers[lookup];
			if (boundaryEntry.Previous is not null)
				markers[boundaryEntry] = boundaryEntry.Previous;
			else
				markers.Remove (boundaryEntry);
			lookup.Marker = default;
			depth--;
		}

		public bool TryGetBoundary (byte[] buffer, int startIndex, int length, out MimeBoundary boundary, out bool final)
		{
			lookup.Marker = new ReadOnlyMemory<byte> (buffer, startIndex, length);
			markers.TryGetValue (lookup, out var entry);

			final = false;

			if (length >= 2 && buffer[startIndex + length - 2] == (byte) '-' && buffer[startIndex + length - 1] == (byte) '-') {
				lookup.Marker = lookup.Marker.Slice (0, length - 2);
				// With "X" at depth 1 and "X--" at depth 2, the line "X--" keeps the exact depth-2
				// match and final stays false.
				if (markers.TryGetValue (lookup, out var boundaryEntry) && (entry is null || boundaryEntry.Depth > entry.Depth)) {
					// stripping the '--' from the end resulted in a boundary marker match with a higher depth
					entry = boundaryEntry;
					final = true;
				}
			}
			// Clearing drops the reference to the caller's buffer.
			lookup.Marker = default;

			boundary = entry?.Boundary;

			return entry is not null;
		}
	}
}
