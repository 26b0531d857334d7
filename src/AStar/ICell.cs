namespace AStar
{
	/// <summary>
	/// A place the path finder can walk through (a node of an IGraph).
	/// </summary>
	public interface ICell
	{
	}
}
