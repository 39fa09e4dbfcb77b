using System;

namespace MimeKit.Encodings {
	/// <summary>
	/// An incremental encoder for the data lines of a yEnc block.
	/// </summary>
	/// <remarks>
	/// <para>Each byte is written as (byte + 42) mod 256. The results NUL, LF, CR and '=' are
	/// always escaped as '=' followed by (value + 64) mod 256; TAB and SPACE are escaped as the
	/// first or last character of a line, and '.' as the first. A line ends as soon as it holds
	/// the line length in characters, so an escape may take it one character past.</para>
	/// </remarks>
	public class YEncEncoder
	{
		static readonly uint[] CrcTable = CreateCrcTable ();

		readonly byte[] newLine;
		readonly int lineLength;
		uint checksum = 0xFFFFFFFF;
		bool hasPending;
		byte pending;
		int column;

		/// <summary>
		/// Initializes a new instance of the <see cref="YEncEncoder"/> class.
		/// </summary>
		/// <param name="format">The newline format that ends each line.</param>
		/// <param name="lineLength">The number of characters per line.</param>
		/// <exception cref="System.ArgumentOutOfRangeException">
		/// <paramref name="lineLength"/> is less than 1.
		/// </exception>
		public YEncEncoder (NewLineFormat format, int lineLength)
		{
			if (lineLength < 1)
				throw new ArgumentOutOfRangeException (nameof (lineLength));

			newLine = format == NewLineFormat.Dos ? new [] { (byte) '\r', (byte) '\n' } : new [] { (byte) '\n' };
			this.lineLength = lineLength;
		}

		/// <summary>
		/// Gets the running CRC-32 of all input so far, not yet inverted.
		/// </summary>
		public uint Checksum {
			get { return checksum; }
		}

		static uint[] CreateCrcTable ()
		{
			var table = new uint[256];

			for (uint i = 0; i < 256; i++) {
				uint crc = i;

				for (int bit = 0; bit < 8; bit++)
					crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;

				table[i] = crc;
			}

			return table;
		}

		/// <summary>
		/// Gets an output length large enough for one <see cref="Encode"/> or <see cref="Flush"/>
		/// call with the given input length.
		/// </summary>
		/// <returns>The output length.</returns>
		/// <param name="inputLength">The input length.</param>
		public int EstimateOutputLength (int inputLength)
		{
			// A byte held back from the previous call may come first and each byte takes at most two
			// characters; besides the full lines, a line begun by an earlier call may end here and
			// Flush may end a partial one.
			int chars = (inputLength + 1) * 2;

			return chars + (chars / lineLength + 2) * newLine.Length;
		}

		/// <summary>
		/// Encodes the input, holding back its last byte until it is known whether that byte
		/// ends the data.
		/// </summary>
		/// <returns>The number of bytes written to the output.</returns>
		/// <param name="input">The input buffer.</param>
		/// <param name="startIndex">The start index of the input.</param>
		/// <param name="length">The number of input bytes.</param>
		/// <param name="output">The output buffer.</param>
		public int Encode (byte[] input, int startIndex, int length, byte[] output)
		{
			int outputIndex = 0;

			for (int i = startIndex; i < startIndex + length; i++) {
				checksum = CrcTable[(checksum ^ input[i]) & 0xFF] ^ (checksum >> 8);

				if (hasPending)
					EncodeByte (pending, false, output, ref outputIndex);

				pending = input[i];
				hasPending = true;
			}

			return outputIndex;
		}

		/// <summary>
		/// Encodes the input as the end of the data and ends a partial last line with the newline.
		/// </summary>
		/// <returns>The number of bytes written to the output.</returns>
		/// <param name="input">The input buffer.</param>
		/// <param name="startIndex">The start index of the input.</param>
		/// <param name="length">The number of input bytes.</param>
		/// <param name="output">The output buffer.</param>
		public int Flush (byte[] input, int startIndex, int length, byte[] output)
		{
			int outputIndex = Encode (input, startIndex, length, output);

			if (hasPending) {
				EncodeByte (pending, true, output, ref outputIndex);
				hasPending = false;
			}

			if (column > 0)
				EndLine (output, ref outputIndex);

			return outputIndex;
		}

		void EndLine (byte[] output, ref int outputIndex)
		{
			Buffer.BlockCopy (newLine, 0, output, outputIndex, newLine.Length);
			outputIndex += newLine.Length;
			column = 0;
		}

		void EncodeByte (byte value, bool last, byte[] output, ref int outputIndex)
		{
			byte c = (byte) (value + 42);
			bool escape;

			switch (c) {
			case 0: case (byte) '\n': case (byte) '\r': case (byte) '=':
				escape = true;
				break;
			case (byte) '\t': case (byte) ' ':
				escape = column == 0 || column == lineLength - 1 || last;
				break;
			case (byte) '.':
				escape = column == 0;
				break;
			default:
				escape = false;
				break;
			}

			if (escape) {
				output[outputIndex++] = (byte) '=';
				c = (byte) (c + 64);
				column++;
			}

			output[outputIndex++] = c;
			column++;

			if (column >= lineLength)
				EndLine (output, ref outputIndex);
		}
	}
}
