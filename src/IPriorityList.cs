/// <summary>
/// Generic priority list contract: push returns an int, pop and peek read items, and Update takes
/// an integer index.
/// </summary>
public interface IPriorityList<T>
{
	int Push(T item);

	T Pop();

	T Peek();

	void Update(int i);
}
