// Stand-in for the TypeReferences inspector grouping option: only the value the game names.
namespace TypeReferences
{
	public enum ClassGrouping
	{
		ByNamespaceFlat
	}
}
