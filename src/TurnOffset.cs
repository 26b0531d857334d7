/// <summary>
/// Where a turn's TurnData snapshot sits in the save's .data file.
/// </summary>
[GameData]
public class TurnOffset
{
	public long offset;
	public int size;
	public int turn;

	public TurnOffset()
	{
	}

	public TurnOffset(long offset, int size, int turn)
	{
		this.offset = offset;
		this.size = size;
		this.turn = turn;
	}
}
