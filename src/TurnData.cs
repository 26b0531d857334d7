/// <summary>
/// One turn's universe: the LZ4 block of the serialized universe and its size before compression.
/// </summary>
[GameData]
public class TurnData
{
	public byte[] compressedData;
	public int uncompressedSize;

	public TurnData()
	{
	}
}
