/*
 * Provides the shared base for a computer player bound to one civilization. Subclasses implement
 * Play. The actions they produce either go out at once through Send or wait in a queue that
 * FinishIteration flushes, and the flush drops any action whose target object has since vanished
 * or been deleted. Star separation lookups are memoized per parameter set until ClearCaches
 * empties the cache. Diplomacy locks taken through the universe are tracked per civilization in
 * first-in, first-out order. Most event hooks here only assert that the relevant universe is the
 * server's and leave any reaction to subclasses.
 */
using System;
using System.Linq;
using Backend.Core;
using Backend.Fleets;
using Backend.Diplomacy;
using Backend.Galaxy;
using Backend.Espionage;
using Backend.Settlements;
using System.Collections.Generic;
using Backend.Civilizations;
using AI;

namespace Backend.AI
{
	[GameData]
	public abstract class AIPlayerBase
	{
		// Game save data
		public AIState state;
		public int iterations;
		/// <summary>
		/// Incremented once by every call to Send, whether the action was sent directly or flushed
		/// from the queue.
		/// </summary>
		public int performedActionsCount;
		public long totalTime;

		// Local player data
		[NonSerialized] public int additionalIterations;
		[NonSerialized] public int additionalIterationsPerformed;
		/// <summary>
		/// Maps a civilization ID to the lock IDs taken against it, in push order; an entry exists
		/// only while its list is non-empty.
		/// </summary>
		[NonSerialized] public Dictionary<int, List<int>> locks = new Dictionary<int, List<int>>();

		// Store references
		public global::AI.Blackboard blackboard = new global::AI.Blackboard();
		public Civilizations.Civilization civilization;
		public bool bEnabled = true;

		public abstract bool Play ();

		// To avoid multithreading issues, send actions are recorded and
		// flushed at the end of each iteration, if still valid
		[NonSerialized] List<GameAction> actionQueue = new List<GameAction>();

		// To avoid stacking up too many additional iterations, we restrain the number of allowed ones
		[NonSerialized] public static int MAX_ITERATIONS = 3;

		/// <summary>
		/// Memo of separation results, keyed on all four lookup parameters; entries stay until
		/// ClearCaches runs.
		/// </summary>
		[NonSerialized]
		protected Dictionary<GetStarSeparationParams, int> starSeparationLevels = new Dictionary<GetStarSeparationParams, int>();

		public struct GetStarSeparationParams
		{
			public Star from;
			public Star target;
			public bool bAvailableConnections;
			public Civilization civ;

			public GetStarSeparationParams (Star from, Star target, Civilization civ, bool bAvailableConnections = false)
			{
				this.from = from;
				this.target = target;
				this.civ = civ;
				this.bAvailableConnections = bAvailableConnections;
			}

			public override bool Equals (object obj)
			{
				return GetHashCode () == obj.GetHashCode ();
			}

			/// <summary>
			/// Mixes the fields by multiplying by 397 and XOR-ing; a null civ and each flag value
			/// contribute fixed constants, so they still change the hash.
			/// </summary>
			public override int GetHashCode ()
			{
				int result = from.GetHashCode ();
				result = (result * 397) ^ target.GetHashCode ();
				result = (result * 397) ^ (civ != null ? civ.GetHashCode () : 104729);
				result = (result * 397) ^ (bAvailableConnections ? 7331 : 1913);

				return result;
			}
		}

		public AIPlayerBase ()
		{
		}

		/// <summary>
		/// Starts the action counter at zero for a fresh player of the given civilization.
		/// </summary>
		public AIPlayerBase (Civilizations.Civilization civ)
		{
			performedActionsCount = 0;
			civilization = civ;
		}

		/// <summary>
		/// Stamps the action with this civilization's player ID before the server runs and
		/// broadcasts it.
		/// </summary>
		public void Send (GameAction action)
		{
			action.senderPlayerID = civilization.playerID;
			Server.Get ().RunAndBroadcast (action);
			performedActionsCount++;
		}

		
		//Central place to collect actions before flushing them at the end of the iteration
		internal void EnqueueAction(GameAction action)
		{
			actionQueue.Add(action);
		}

		/// <summary>
		/// Drains the queue in insertion order; clearing afterwards ensures each queued action is
		/// considered once.
		/// </summary>
		private void FlushPendingActions()
		{
			foreach(GameAction a in actionQueue)
			{
				// A targetID of zero means no target, so the existence check is skipped and the
				// action is always sent.
				if (a.targetID != 0)
				{
					ObjectBase targetObj = civilization.universe.GetObject(a.targetID);
					if (targetObj == null || targetObj.IsDeleted())
						continue;
				}

				Send(a);
			}
			actionQueue.Clear();
		}

		public virtual void FinishIteration ()
		{
			FlushPendingActions();
		}

		/// <summary>
		/// Forces fleet movement for this civilization first, then marks the player as done.
		/// </summary>
		public virtual void Finish ()
		{
			Send (new ForceFleetMovement (civilization.ID));
			state = AIState.Done;
		}

		/// <summary>
		/// The memoized separations can go stale once travel regions are recomputed, so both are
		/// refreshed together.
		/// </summary>
		public virtual void ClearCaches ()
		{
			NavigationNode.CacheCanTravelRegions (civilization);
			starSeparationLevels.Clear ();
		}

		public int GetStarSeparationFromNodes (NavigationNode source, NavigationNode target, Civilizations.Civilization civ = null, bool bAvailableConnections = false)
		{
			// Returns -1 when either node is missing or has no star, rather than querying the
			// universe.
			if (source == null || target == null)
				return -1;

			Star from = source.GetStar ();
			Star to = target.GetStar ();
			if (from == null || to == null)
				return -1;

			return GetStarSeparationLevels (from, to, civ, bAvailableConnections);
		}

		/// <summary>
		/// On a miss, computes via the universe and stores the result, so repeated queries with the
		/// same from, target, civ and flag return the cached value.
		/// </summary>
		public int GetStarSeparationLevels (Star from, Star target, Civilization civ = null, bool bAvailableConnections = false)
		{
			var getSeparationParams = new GetStarSeparationParams (from, target, civ, bAvailableConnections);
			int res;
			if (starSeparationLevels.TryGetValue (getSeparationParams, out res))
				return res;

			res = civilization.universe.GetStarSeparationLevels (from, target, civ, bAvailableConnections);
			starSeparationLevels.Add (getSeparationParams, res);
			return res;
		}
		public void SetAdditionalIterations (int additionalIterations)
		{
			this.additionalIterations = additionalIterations;
		}

		public virtual void Start ()
		{
		}

		public virtual void PostInit ()
		{

		}

		/// <summary>
		/// This and the following default handlers do nothing beyond asserting that the given
		/// object's universe is the server's.
		/// </summary>
		public virtual void RequestAudience (Relationship caller)
		{
			Client.Get ().AssertUniverseIsInServer (caller.universe);
		}

		public virtual void EvaluateDeal (Relationship relationship, Relationship.DealProposalType dealProposalType, List<DealItem> offer, List<DealItem> demand)
		{

			Client.Get ().AssertUniverseIsInServer (relationship.universe);
		}

		public virtual void OnDealAccepted (Relationship relationship, Deal acceptedDeal)
		{
			Client.Get ().AssertUniverseIsInServer (relationship.universe);
			// Releases one lock on the target only when the server says diplomacy with that
			// civilization's player requires locking.
			if (Server.Get().ShouldLockForDiplomacy((civilization.universe.GetObject(relationship.target.ID) as MajorCivilization).player))
				PopAILock (relationship.target.ID);
		}

		public virtual void OnDealRejected (Relationship relationship, Deal rejectedDeal)
		{

			Client.Get ().AssertUniverseIsInServer (relationship.universe);
			if (Server.Get().ShouldLockForDiplomacy((civilization.universe.GetObject(relationship.target.ID) as MajorCivilization).player))
				PopAILock (relationship.target.ID);
		}

		public virtual void OnPactBroken (Relationship relationship, DealItem brokenDealItem)
		{

			Client.Get ().AssertUniverseIsInServer (relationship.universe);
		}

		public virtual void OnDealFeedbackRequested (Relationship relationship, Deal draft)
		{
			Client.Get ().AssertUniverseIsInServer (relationship.universe);
		}

		public virtual void OnNavigationConnectionsChanged ()
		{
		}

		public virtual void OnShipConstructionFinished (Ship ship, Colony colony)
		{
			Client.Get ().AssertUniverseIsInServer (ship.universe);
		}

		public virtual void OnStructureConstructionFinished (ColonyStructureType cst, Settlement colony)
		{
			Client.Get ().AssertUniverseIsInServer (colony.universe);
		}

		// Called when the major civilization decides that some foiled espionage missions
		// should be reported to this civ 
		public virtual void OnMissionFoiled (MajorCivilization alegiance, List<Mission> foiledMissions)
		{
			Client.Get ().AssertUniverseIsInServer (alegiance.universe);
		}

		public virtual void OnMissionFoiledSpiesKilled (Mission foiledMission)
		{
			Client.Get ().AssertUniverseIsInServer (foiledMission.universe);
		}

		public virtual void OnForeignClaimedSystem (MajorCivilization claimer, Star star)
		{
			Client.Get ().AssertUniverseIsInServer (claimer.universe);
		}

		public virtual void VoteForCouncil (GalacticCouncil council)
		{
			Client.Get ().AssertUniverseIsInServer (council.universe);
		}
		public virtual void OnBombardedWithBiologicalWeaponsBy (MajorCivilization majorcivilization)
		{

			Client.Get ().AssertUniverseIsInServer (majorcivilization.universe);
		}
		public virtual void ReactToKnownCivilizationUseBiologicalWeapons (MajorCivilization majorcivilization)
		{

			Client.Get ().AssertUniverseIsInServer (majorcivilization.universe);
		}
		public virtual void OnPlanetDestroyedWithStellarConverter (MajorCivilization majorcivilization)
		{

			Client.Get ().AssertUniverseIsInServer (majorcivilization.universe);
		}
		public virtual void ReactToKnownCivilizationUseStellarConverter (MajorCivilization majorcivilization)
		{

			Client.Get ().AssertUniverseIsInServer (majorcivilization.universe);
		}
		public virtual void OnKnownCivilizationsMakeDeal (Deal deal)
		{

			Client.Get ().AssertUniverseIsInServer (deal.universe);
		}
		public virtual void OnForeignCivVisitColonizablePlanetInScanner (MajorCivilization foreignCivilization, Planet planet)
		{

			Client.Get ().AssertUniverseIsInServer (foreignCivilization.universe);
		}

		public virtual void OnForeignCivColonizePlanetInScanner (MajorCivilization colonizedBy, Planet planet)
		{

			Client.Get ().AssertUniverseIsInServer (colonizedBy.universe);
		}
		public virtual void OnDispositionChanged (MajorCivilization civilization)
		{
			Client.Get ().AssertUniverseIsInServer (civilization.universe);
		}

		/// <summary>
		/// By default no war declaration reason is given.
		/// </summary>
		public virtual Relationship.WarDeclarationType GetWarDeclarationReason (MajorCivilization rival)
		{
			return Relationship.WarDeclarationType.INVALID;
		}

		/// <summary>
		/// -1 together with a null last vote means no vote has been recorded by default.
		/// </summary>
		public virtual int GetLastVoteTurn ()
		{
			return -1;
		}

		public virtual MajorCivilization GetLastVote ()
		{
			return null;
		}
		// Called when the human players start researching a ruin
		public virtual void OnStartResearchAntaranRuin (Civilization civilization, Planet planet, int researchCount)
		{
		}

		// Called at some point when the last ship of this player has been destroyed.
		//Destroy by attackers, or by the player itself (to blockade for example)
		public virtual void OnLastShipDestroyed (Civilization destroyedBy, Fleet.DestroyReason reason)
		{

		}

		// Called when the AI has lost its last colony on a set of planets. Can specify optional attacker fleets
		public virtual void OnCivilizationLostColony (Civilization civilization, Colony colony, Settlement.LostReason reason, List<Fleet> attackerFleets)
		{

		}

		/// <summary>
		/// Each push obtains a new lock ID from the universe and appends it to the list for that
		/// civilization, creating the list on first use.
		/// </summary>
		public void PushAILock(int civilizationId)
		{
			int lockId = civilization.universe.PushAILock(civilizationId);

			List<int> ids;
			if (!locks.TryGetValue(civilizationId, out ids))
				ids = new List<int>();
			ids.Add(lockId);
			locks[civilizationId] = ids;
		}

		/// <summary>
		/// Releases the oldest lock for the civilization and does nothing if none is held. For
		/// example, after two pushes for civ 5 giving [a, b], one pop releases a and leaves [b],
		/// and a second pop releases b and removes the entry.
		/// </summary>
		public void PopAILock(int civilizationId)
		{
			if (locks.ContainsKey (civilizationId)) {
				var ids = locks[civilizationId];
				int lockId = ids.First ();
				ids.RemoveAt (0);
				if (ids.Count == 0)
					locks.Remove (civilizationId);
				civilization.universe.PopAILock (lockId);
			}
		}

		/// <summary>
		/// True while at least one pushed lock for the civilization has not been popped.
		/// </summary>
		public bool HasAILock(int civilizationID)
		{
			return locks.ContainsKey(civilizationID);
		}
	}
}
