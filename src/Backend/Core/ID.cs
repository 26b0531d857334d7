/*
 * A typed handle that stores only an object's integer ID and resolves it on each access through
 * the client's or the server's universe, with -1 marking "no object".
 */
namespace Backend.Core
{
	[GameDataAttribute]
	public struct ID<T> where T : ObjectBase
	{
		public const int InvalidID = -1;

		public int id;

		/// <summary>
		/// Looked up afresh on every read. The as-cast gives null if the found object is not a T.
		/// </summary>
		public T obj => Client.GetUniverse().GetObject(id) as T;

		public T serverObject => Server.GetUniverse().GetObject(id) as T;

		/// <summary>
		/// A null object produces InvalidID instead of throwing.
		/// </summary>
		public ID(T obj)
		{
			if (obj == null)
			{
				id = InvalidID;
			}
			else
			{
				id = obj.ID;
			}
		}

		public void SetAsNull()
		{
			id = InvalidID;
		}

		public void Assign(T obj)
		{
			id = obj.ID;
		}

		public static ST Get<ST>(int id) where ST : ObjectBase
		{
			return Client.GetUniverse().GetObject(id) as ST;
		}
	}
}
