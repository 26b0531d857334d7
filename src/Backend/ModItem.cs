/*
 * Holds one mod's identifiers, folder, display text, activation state and priority as public
 * fields, with no behavior of its own.
 */
using Newtonsoft.Json;
namespace Backend
{
	namespace Core
	{
		public class ModItem
		{
			public ulong publishedID;
			public ulong ownerID;
			public string folder;
			public string title;
			public string description;
			public bool active;
			public int priority;
			public string id;
			public string configName;
		}
	}
}
