// Stand-in for the TypeReferences class reference (an inspector-picked type): it holds the Type.
using System;

namespace TypeReferences
{
	[Serializable]
	public sealed class ClassTypeReference
	{
		public Type Type { get; set; }
	}
}
