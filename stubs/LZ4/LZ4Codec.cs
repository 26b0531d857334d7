// Stand-in for the lz4net codec (namespace LZ4s): raw LZ4 blocks through K4os.Compression.LZ4, only the calls the game makes.
using System.IO;
using K4os.Compression.LZ4;

namespace LZ4s
{
	public static class LZ4Codec
	{
		public static byte[] Encode32HC(byte[] input, int inputOffset, int inputLength)
		{
			byte[] buffer = new byte[K4os.Compression.LZ4.LZ4Codec.MaximumOutputSize(inputLength)];
			int size = K4os.Compression.LZ4.LZ4Codec.Encode(input, inputOffset, inputLength, buffer, 0, buffer.Length, LZ4Level.L09_HC);
			byte[] output = new byte[size];
			System.Buffer.BlockCopy(buffer, 0, output, 0, size);
			return output;
		}

		public static byte[] Decode32(byte[] input, int inputOffset, int inputLength, int outputLength)
		{
			byte[] output = new byte[outputLength];
			if (Decode32(input, inputOffset, inputLength, output, 0, outputLength, true) != outputLength)
				throw new InvalidDataException("LZ4 block is corrupt");
			return output;
		}

		public static int Decode32(byte[] input, int inputOffset, int inputLength, byte[] output, int outputOffset, int outputLength, bool knownOutputLength)
		{
			return K4os.Compression.LZ4.LZ4Codec.Decode(input, inputOffset, inputLength, output, outputOffset, outputLength);
		}
	}
}
