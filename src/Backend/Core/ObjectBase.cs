/*
 * Base class for game objects that a universe registers. Each object carries an ID, a soft-delete
 * flag, and empty virtual hooks for turns, initialization, cleanup and post-deserialization.
 */
using System;
using UnityEngine;

namespace Backend.Core
{
	[GameData]
	public class ObjectBase
	{
		[NonSerialized]
		static public bool bSerializingGame = false; // this can also be used in other scenarios
		[NonSerialized]
		static private bool bErrorOnce = false;

		/// <summary>
		/// Stays -1 until AssignID gives the object an ID.
		/// </summary>
		public int id = -1;
		public bool deleted = false;

		public Universe universe;

		public ObjectBase() {}

		public ObjectBase(Universe universe)
		{
			if (universe == null)
			{
				Debug.LogException(new ArgumentNullException("localUniverse", "An ObjectBase instanciation was attempted without a universe!" ) );
			}

			this.universe = universe;
			universe.Register(this);
		}

		public void AssignID(int newId)
		{
			id = newId;
		}

		public int ID
		{
			get { return id; }
		}

		/// <summary>
		/// The seed is the object's ID plus the offset, so each object gets its own random stream
		/// that can be reproduced.
		/// </summary>
		public GameRandom GetRandom(int seedOffset = 0)
		{
			return universe.GetRandom(ID + seedOffset);
		}

		public float GetRandomFloat(float from, float to, int seedOffset = 0)
		{
			return universe.GetRandomFloat(from, to, ID + seedOffset);
		}

		public bool IsDeleted()
		{
			return deleted;
		}

		/// <summary>
		/// Only sets the flag; the object stays registered, and callers check IsDeleted.
		/// </summary>
		public virtual void Delete()
		{
			deleted = true;
		}

		public virtual void Cleanup()
		{

		}

		internal virtual void OnPreTurn()
		{

		}

		internal virtual void OnTurn()
		{

		}

		internal virtual void PostInit()
		{

		}

		public virtual string DebugShortName()
		{
			return GetType().Name;
		}

		public virtual void UniversePostDeserialize()
		{
		}
	}
}
