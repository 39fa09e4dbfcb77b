using System;

namespace MimeKit.Utils {
	/// <summary>
	/// A decoder and/or encoder for punycode sequences as defined in
	/// [RFC-3492](https://datatracker.ietf.org/doc/html/rfc3492).
	/// </summary>
	/// <remarks>
	/// Use <see cref="TryDecode"/> to decode a punycode sequence into an array of code points and
	/// <see cref="Encode"/>, along with <see cref="GetEncodedLength"/> to encode an array of code
	/// points into a punycode sequence.
	/// </remarks>
	static class Rfc3492
	{
		const int Base = 36;
		const int TMin = 1;
		const int TMax = 26;
		const int Skew = 38;
		const int Damp = 700;
		const int InitialBias = 72;
		const int InitialN = 0x80;
		const int MaxCodePoint = 0x10FFFF;

		static int DecodeDigit (char c)
		{
			// a-z = 0 .. 25
			if (c >= 'a' && c <= 'z')
				return c - 'a';

			// A-Z = 0 .. 25
			if (c >= 'A' && c <= 'Z')
				return c - 'A';

			// 0-9 = 26 .. 35
			if (c >= '0' && c <= '9')
				return c - '0' + TMax;

			return -1;
		}

		static char EncodeDigit (int digit)
		{
			// a-z = 0 .. 25
			if (digit < TMax)
				return (char) ('a' + digit);

			// 0-9 = 26 .. 35
			return (char) ('0' + digit - TMax);
		}

		static int Adapt (long delta, int numPoints, bool firstTime)
		{
			int k;

			// Scales delta down before bias is derived; the first adaptation divides by 700 and
			// every later one by 2.
			delta = firstTime ? delta / Damp : delta / 2;
			delta += delta / numPoints;

			// Each pass divides delta by 35 and raises k by 36 until delta is at most 455.
			for (k = 0; delta > ((Base - TMin) * TMax) / 2; k += Base)
				delta /= Base - TMin;

			return (int) (k + ((Base - TMin + 1) * delta) / (delta + Skew));
		}

		/// <summary>
		/// Tries to decode a punycode sequence into an array of unicode code points.
		/// </summary>
		/// <remarks>
		/// If there is not enough space in <paramref name="output"/> to decode the entire
		/// punycode sequence, <c>false</c> is returned.
		/// </remarks>
		/// <returns><c>true</c> if the punycode sequence is decoded successfully; otherwise false.</returns>
		/// <param name="input">The punycode sequence.</param>
		/// <param name="output">The output buffer.</param>
		/// <param name="count">The number of unicode code points decoded.</param>
		public static bool TryDecode (ReadOnlySpan<char> input, Span<int> output, out int count)
		{
			int basicLen, n;
			int bias, outidx;

			basicLen = count = 0;

			// Find the "-" that serves as a delimiter between the basic code points
			// and the extended (non-basic) code points.
			int delimiter = input.LastIndexOf ('-');

			if (delimiter > 0) {
				// A sequence starting with '-' has delimiter 0 and is treated as all extended
				// digits, so its leading '-' must then fail digit decoding. Basic code points are
				// copied one per char, so the delimiter position is also the space they need.
				if (delimiter > output.Length)
					return false;

				// copy over any basic code points...
				while (basicLen < delimiter) {
					// Only code points below 0x80 may appear before the delimiter; anything else
					// makes the sequence invalid.
					if (input[basicLen] >= InitialN)
						return false;

					output[count++] = input[basicLen++];
				}

				// Skips the delimiter itself so decoding of the variable-length integers starts
				// right after it.
				basicLen++;
			}

			bias = InitialBias;
			n = InitialN;
			outidx = 0;

			// main decoding loop (starts after the last '-')
			while (basicLen < input.Length) {
				int oldidx = outidx;
				int digit, w = 1;

				for (int k = Base; ; k += Base) {
					// decode a generalized variable length integer into digit (aka delta)
					if (basicLen >= input.Length)
						return false;

					digit = DecodeDigit (input[basicLen++]);
					if (digit == -1)
						return false;

					// Guards the int addition below; a digit that would push outidx past
					// int.MaxValue rejects the input instead of wrapping.
					if (digit > (int.MaxValue - outidx) / w)
						return false;

					outidx += digit * w;

					// Threshold clamped to [TMin, TMax]: with bias 72 and k 36 it is 1, and with k
					// 108 or more it is 26.
					int t = k <= bias ? TMin : (k >= bias + TMax ? TMax : k - bias);
					if (digit < t)
						break;

					// Keeps the weight from overflowing before it is multiplied for the next
					// digit.
					if (w > int.MaxValue / (Base - t))
						return false;

					w *= Base - t;
				}

				// The first delta after the basic run is damped by 700 rather than halved, so
				// oldidx == 0 marks the first time.
				bias = Adapt (outidx - oldidx, count + 1, oldidx == 0);

				// Rejects a step that would push n beyond the last Unicode code point, which also
				// keeps n from overflowing.
				if (outidx / (count + 1) > MaxCodePoint - n)
					return false;

				n += outidx / (count + 1);
				// outidx wraps within count + 1 slots: with 3 code points decoded and outidx 7, n
				// advances by 7 / 4 = 1 and the insertion slot becomes 3.
				outidx %= count + 1;

				// UTF-16 surrogates are not valid Unicode code points
				if (n >= 0xD800 && n <= 0xDFFF)
					return false;

				if (count == output.Length)
					return false;

				// Shifts the tail right by one slot to make room; an index equal to count appends
				// with no shift.
				if (outidx < count)
					output.Slice (outidx, count - outidx).CopyTo (output[(outidx + 1)..]);

				output[outidx++] = n;
				count++;
			}

			return true;
		}

		/// <summary>
		/// Counting mode never writes, so an empty output span is enough when only the length is
		/// wanted.
		/// </summary>
		static bool Append (Span<char> output, bool countOnly, ref int length, char c)
		{
			if (!countOnly) {
				if (length == output.Length)
					return false;

				output[length] = c;
			}

			length++;

			return true;
		}

		static int Encode (ReadOnlySpan<int> input, Span<char> output, bool countOnly)
		{
			int basicLen = 0, encodedLen = 0;
			int n, bias, handled;
			long delta;

			// Process the input; copy over any basic code points...
			for (int i = 0; i < input.Length; i++) {
				if (input[i] < InitialN) {
					if (!Append (output, countOnly, ref encodedLen, (char) input[i]))
						return -1;

					basicLen++;
				}
			}

			// Add a delimiter ('-'), if there are any basic code points...
			if (basicLen > 0) {
				// add a delimiter ("-")
				if (!Append (output, countOnly, ref encodedLen, '-'))
					return -1;
			}

			bias = InitialBias;
			n = InitialN;
			delta = 0;
			handled = basicLen;

			// Encoding loop:
			//
			//     All non-basic code points < n have been handled already.  Find the next
			//     larger one:
			while (handled < input.Length) {
				int m = int.MaxValue;

				for (int j = 0; j < input.Length; j++) {
					if (input[j] >= n && input[j] < m)
						m = input[j];
				}

				// Increase delta enough to advance the decoder's <n,i> state to <m,0>, but guard
				// against overflow...
				delta += (long) (m - n) * (handled + 1);
				n = m;

				for (int j = 0; j < input.Length; j++) {
					// Every smaller code point, basic ones included, moves the insertion position
					// one step past it.
					if (input[j] < n) {
						delta++;
						continue;
					}

					if (input[j] == n) {
						long q = delta;

						for (int k = Base; ; k += Base) {
							int t = k <= bias ? TMin : (k >= bias + TMax ? TMax : k - bias);
							if (q < t)
								break;

							// Emits the low digit of q in the mixed-radix form whose threshold t
							// the decoder rederives from bias.
							if (!Append (output, countOnly, ref encodedLen, EncodeDigit ((int) (t + ((q - t) % (Base - t))))))
								return -1;

							q = (q - t) / (Base - t);
						}

						if (!Append (output, countOnly, ref encodedLen, EncodeDigit ((int) q)))
							return -1;

						bias = Adapt (delta, handled + 1, handled == basicLen);
						delta = 0;

						handled++;
					}
				}

				// After each round the decoder's state must advance past n, so both are bumped
				// before the next smallest code point is sought.
				delta++;
				n++;
			}

			return encodedLen;
		}

		/// <summary>
		/// Encodes an array of unicode code points as a punycode sequence.
		/// </summary>
		/// <remarks>
		/// Use <see cref="GetEncodedLength"/> to get the length needed to store the
		/// resulting punycode sequence.
		/// </remarks>
		/// <returns>The length of the punycode sequence; -1 if the input is invalid.</returns>
		/// <param name="input">The input.</param>
		/// <param name="output">The output.</param>
		public static int Encode (ReadOnlySpan<int> input, Span<char> output)
			=> Encode (input, output, false);

		/// <summary>
		/// Gets the length of the encoding of an array of unicode code points in punycode.
		/// </summary>
		/// <returns>The length of the encoding; -1 if the input is invalid.</returns>
		/// <param name="input">The input.</param>
		public static int GetEncodedLength (ReadOnlySpan<int> input)
			=> Encode (input, Span<char>.Empty, true);
	}
}
