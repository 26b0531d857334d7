/*
 * Keeps one civilization's diplomatic state: a map from other major civilizations' IDs to
 * Relationship objects, plus decaying oath-breaker and warmonger scores. Each turn, OnTurn first
 * handles queued defense requests, then opens mutual contact with newly known living major
 * civilizations, then advances every relationship. ContactCivilization writes entries into both
 * civilizations' maps, so each side holds a Relationship facing the other, and many events reach
 * the other side through GetInverseRelationship. Weapon use, sabotage and alliance calls change
 * the other side's disposition or make allies declare war, and on the server they also notify AI
 * players. Income, approval and checksum values are sums over the relationship map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using Backend.Fleets;
using UnityEngine;
using Backend.Espionage;

namespace Backend.Diplomacy
{
	[GameData]
	public class DiplomacyComponent : IChecksum
	{
		public Civilization owner;
		/// <summary>
		/// Keyed by the other civilization's ID. ContactCivilization adds an entry here and the
		/// mirror entry in the other civilization's component together.
		/// </summary>
		public Dictionary<int, Relationship> relationships = new Dictionary<int, Relationship>();
		/// <summary>
		/// -1 means not yet set; the first successful contact sets it to the universe turn plus 5,
		/// and later contacts leave it alone.
		/// </summary>
		public int diplomacyAdvisorTurn = -1;
		
		/// <summary>
		/// Raised by AddOathBreaker and decayed by ApplyDiscountRateOathBreakerScore; readers get
		/// it clamped to 0..1.
		/// </summary>
		private float currentOathBreakerScore;
		private float oathBreakDiscountRate = 0.05f;
		private float promiseKeeperThreshold_UNUSED = 1;
		private float promiseBreakerThreshold = 2;

		private bool isOathBreaker_UNUSED;

		/// <summary>
		/// Raised by AddWarmonger and decayed by ApplyDiscountRateWarmongerScore; readers get it
		/// clamped to 0..1.
		/// </summary>
		private float currentWarmongerScore;
		private float warmongerDiscountRate = 0.05f;
		private float peacemongerThreshold_UNUSED = 1;
		private float warmongerThreshold = 2f;

		private bool isWarmongerist_UNUSED;

		/// <summary>
		/// Attacker IDs queued by AddRequestDefenseFromAllies, without duplicates, handled and then
		/// cleared at the start of the next OnTurn.
		/// </summary>
		private List<int> requestDefenseFrom = new List<int>();
		/// <summary>
		/// Static, so one CheckSum object is built lazily and shared by every DiplomacyComponent.
		/// </summary>
		private static CheckSum checksum;

		/// <summary>
		/// Leaves owner unset and keeps the field-initializer rates and thresholds; methods that
		/// read owner need it assigned before they are called.
		/// </summary>
		public DiplomacyComponent()
		{

		}

		/// <summary>
		/// Copies rates and thresholds from MajorCivilization's static values, overriding the field
		/// initializers.
		/// </summary>
		public DiplomacyComponent(Civilization owner)
		{
			this.owner = owner;
			this.oathBreakDiscountRate = MajorCivilization.oathBreakDiscountRate;
			this.promiseKeeperThreshold_UNUSED = MajorCivilization.promiseKeeperThreshold;
			this.promiseBreakerThreshold = MajorCivilization.promiseBreakerThreshold;
			this.warmongerDiscountRate = MajorCivilization.warmongerDiscountRate;
			this.peacemongerThreshold_UNUSED = MajorCivilization.peacemongerThreshold;
			this.warmongerThreshold = MajorCivilization.warmongerThreshold;
		}

		public void OnTurn()
		{
			// Requests are handled before new contacts and relationship updates, and the queue is
			// cleared afterwards so each queued attacker set is reminded once.
			if (requestDefenseFrom.Count > 0)
			{
				RemindDefensivePactToAllies(requestDefenseFrom.ToArray());
				requestDefenseFrom.Clear();
			}

			// A civilization qualifies only when it is another living major civilization with no
			// entry yet and both sides know each other; one-sided knowledge adds nothing.
			var civilizationContacts = owner.universe.MajorCivilizations.
				Where(m => m.ID != owner.ID && m.IsAlive && !relationships.ContainsKey(m.ID)
				           && owner.IsCivilizationKnown(m) &&
				           m.IsCivilizationKnown(owner));
			foreach (var contact in civilizationContacts)
			{
				ContactCivilization(contact);
			}

			// Runs after contacts, so relationships created just above also get their first OnTurn
			// this turn.
			foreach (var relationship in relationships.Values)
			{
				relationship.OnTurn();
			}
		}

		/// <summary>
		/// Tells each relationship its owner is gone; the map itself is kept.
		/// </summary>
		public void Destroy()
		{
			foreach (var relationship in relationships.Values)
			{
				relationship.OnOwnerDestroyed();
			}
		}

		/// <summary>
		/// True as soon as any relationship reports war, false on an empty map; target liveness is
		/// not checked here, unlike GetEnemies.
		/// </summary>
		public bool IsAtWar
		{
			get
			{
				foreach (KeyValuePair<int, Relationship> pair in relationships)
				{
					if (pair.Value.IsAtWar)
						return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Gate for the per-target queries: owner and target must both be living major
		/// civilizations and distinct, and a null target is rejected before its members are read.
		/// </summary>
		private bool IsValidRelationship(Civilization target)
		{
			if (!owner.IsMajorCivilization())
				return false;
			if (target == null)
				return false;
			if (!target.IsAlive)
				return false;
			if (!target.IsMajorCivilization())
				return false;
			if (!owner.IsAlive)
				return false;
			if (owner.ID == target.ID)
				return false;
			return true;
		}

		public bool AtWarWith(Civilization target)
		{
			// Short-circuits: the dictionary lookup by target ID runs only after
			// IsValidRelationship and owner.HasRelationshipWith both pass, so invalid targets
			// yield false instead of a lookup. The queries below follow the same pattern.
			return IsValidRelationship(target) && owner.HasRelationshipWith(target) && relationships[target.ID].IsAtWar;
		}

		public bool NeutralTowards(Civilization target)
		{
			return IsValidRelationship(target) && owner.HasRelationshipWith(target) && relationships[target.ID].IsNeutral;
		}

		public bool AlliedWith(Civilization target)
		{
			return IsValidRelationship(target) && owner.HasRelationshipWith(target) && relationships[target.ID].IsAllied;
		}

		public bool HasCeaseFireWith(Civilization target)
		{
			return IsValidRelationship(target) && owner.HasRelationshipWith(target) &&
					relationships[target.ID].HasTruce();
		}

		public bool HasSettlementWarningFrom(Civilization target)
		{

			return IsValidRelationship(target) && owner.HasRelationshipWith(target) &&
				   relationships[target.ID].OwnerPromiseNotColonize();
		}

		/// <summary>
		/// Any-match form of HasSettlementWarningFrom over every stored relationship, with the same
		/// checks per target.
		/// </summary>
		public bool HasSettlementWarningFromAny()
		{
			foreach (var relationship in relationships.Values)
			{
				if (IsValidRelationship(relationship.target) && owner.HasRelationshipWith(relationship.target) &&
					relationships[relationship.target.ID].OwnerPromiseNotColonize())
				{
					return true;
				}
			}
			return false;
		}

		public MajorCivilization[] GetEnemies()
		{
			var enemies = new List<MajorCivilization>();
			foreach (var relationship in relationships.Values)
			{
				// Dead targets are left out even when the relationship is still at war.
				if (relationship.target.IsAlive && relationship.IsAtWar)
					enemies.Add(relationship.target);
			}
			return enemies.ToArray();
		}

		public MajorCivilization[] GetAllies()
		{
			var allies = new List<MajorCivilization>();
			foreach (var relationship in relationships.Values)
			{
				if (relationship.target.IsAlive && relationship.IsAllied)
					allies.Add(relationship.target);
			}
			return allies.ToArray();
		}

		public MajorCivilization[] GetNonEnemies()
		{
			var nonEnemies = new List<MajorCivilization>();
			foreach (var relationship in relationships.Values)
			{
				// Every living target not at war counts, so neutral and allied civilizations are
				// both included.
				if (relationship.target.IsAlive && !relationship.IsAtWar)
					nonEnemies.Add(relationship.target);
			}
			return nonEnemies.ToArray();
		}

		/// <summary>
		/// Call this method when you want to add a new civilization that this civilization
		/// will get to know.
		/// </summary>
		/// <param name="newContact">Civilization that we are getting to know.</param>
		/// <param name="trigger">What performed the action?</param>
		/// <param name="detected">What was detected by the trigger.</param>
		public void ContactCivilization(MajorCivilization newContact, IPositionScanner trigger = null, IPositionDetectable detected = null)
		{
			// Invalid or already known contacts only log a warning and return, leaving both maps
			// untouched.
			if (!IsValidRelationship(newContact))
			{
				Debug.LogWarning("Attempting to contact invalid civilization");
				return;
			}
			if (relationships.ContainsKey(newContact.ID))
			{
				Debug.LogWarning("Attempting to make contact with an already known civilization, this should be avoided");
				return;
			}
			// Both sides are written: our Relationship faces newContact, and newContact gets one
			// facing us. If newContact already has an entry for us, it is replaced rather than
			// added, since Add would throw on a duplicate key.
			relationships.Add(newContact.ID, new Relationship(owner as MajorCivilization, newContact, owner.universe));
			if(newContact.diplomacy.relationships.ContainsKey(owner.ID))
			{
				Debug.LogWarning("This should not happen: newContact.diplomacy.relationships is reset for " + newContact.Name + " -> " + owner.Name);
				newContact.diplomacy.relationships[owner.ID] = new Relationship(newContact, owner as MajorCivilization, owner.universe);
			}
			else{
				newContact.diplomacy.relationships.Add(owner.ID, new Relationship(newContact, owner as MajorCivilization, owner.universe));
			}

			// Only a Fleet trigger is notified of first contact; other scanners are not.
			if (trigger != null)
			{
				if (trigger is Fleet)
					((Fleet) trigger).OnCivilizationContact();
			}

			relationships[newContact.ID].IssueGreetings(trigger, detected);
			// The other side greets with roles swapped: what was detected acts as its scanner and
			// our trigger as what it detected, each becoming null if the cast does not fit.
			newContact.diplomacy.relationships[owner.ID].IssueGreetings(detected as IPositionScanner,
																		trigger as IPositionDetectable);
			
			if(diplomacyAdvisorTurn == -1)
			{
				diplomacyAdvisorTurn = owner.universe.turn + 5;
			}
		}

		internal void UsedBiologicalWeaponsOn(Civilization civ)
		{
			foreach (var relationship in relationships.Values)
			{
				// Every civilization we know lowers its disposition toward us through its side of
				// the relationship, whether or not it was the victim.
				relationship.GetInverseRelationship().AffectDisposition(Relationship.DispositionChangeReason.USE_BIOLOGICAL_BOMBS, 1, 0);

                // AI reactions run only on the server and for living AI targets: the civ passed in
                // is told it was bombarded, and every other known AI reacts as a witness.
                if (relationship.universe.IsServer && relationship.target.HasAIPlayer())
				{
					MajorCivilization emmitedFrom = null;

					if (owner.IsMajorCivilization())
					{
						emmitedFrom = owner as MajorCivilization;

						if (relationship.target.IsAlive)
						{
							if (relationship.target.ID == civ.ID)
							{
								relationship.universe.GetAIPlayerFor(relationship.target).OnBombardedWithBiologicalWeaponsBy(emmitedFrom);
							}
							else
							{
								relationship.universe.GetAIPlayerFor(relationship.target).ReactToKnownCivilizationUseBiologicalWeapons(emmitedFrom);
							}
						}
					}
				}
			}
		}

		internal void UseStellarConverterOn(Civilization civ)
		{
			// Mirrors UsedBiologicalWeaponsOn with the stellar converter reason: the victim gets
			// OnPlanetDestroyedWithStellarConverter and other known AIs react as witnesses.
			foreach (var relationship in relationships.Values)
			{
				relationship.GetInverseRelationship().AffectDisposition(Relationship.DispositionChangeReason.USE_STELLAR_CONVERTER, 1, 0);

				if (relationship.universe.IsServer && relationship.target.HasAIPlayer())
				{
					MajorCivilization emmitedFrom = null;

					if (owner.IsMajorCivilization())
					{
						emmitedFrom = owner as MajorCivilization;

						if (relationship.target.IsAlive)
						{
							if (relationship.target.ID == civ.ID)
							{
								relationship.universe.GetAIPlayerFor(relationship.target).OnPlanetDestroyedWithStellarConverter(emmitedFrom);
							}
							else
							{
								relationship.universe.GetAIPlayerFor(relationship.target).ReactToKnownCivilizationUseStellarConverter(emmitedFrom);
							}
						}
					}
				}
			}
		}

		public float GetTotalApproval()
		{
			// A dead owner scores 0 regardless of its relationships.
			if (!owner.IsAlive)
				return 0;

			float approval = 0;

			foreach (var relation in relationships.Values)
			{
				if (relation.GetInverseRelationship() != null)
				{
					// Each other civilization's view of us is mapped as (disposition + 1) * 100
					// and summed; dispositions 0.5 and -0.2 give 150 + 80 = 230. Relationships
					// without an inverse are skipped.
					approval += (relation.GetInverseRelationship().GetCurrentDisposition() + 1) * 100;
				}
			}
			return approval;
		}

		internal bool SendWarDeclaration(Civilization target, WarDeclarationInformation wardeclarationInformation = null)
		{

			// Dead, unmet or already-warring targets are rejected with a warning and false;
			// otherwise the result comes from the relationship's own SendWarDeclaration.
			if (!target.IsAlive)
			{
				Debug.LogWarning(owner.Name + " trying to declare war to " + target.Name + ", who are already dead!");
				return false;
			}

			if (!relationships.ContainsKey(target.ID))
			{
				Debug.LogWarning(owner.Name + " is attempting to declare war on " + target.Name +
								 " which has not yet met!");
				return false;
			}

			if (relationships[target.ID].IsAtWar)
			{
				Debug.LogWarning(owner.Name + " is attempting to declare war on " + target.Name +
								 " which is already at war with!");
				return false;
			}

			return relationships[target.ID].SendWarDeclaration(wardeclarationInformation);
		}

		internal float GetCreditsIncome()
		{
			// Income adds trade-treaty income and incoming long-term payments; upkeep comes only
			// from outgoing long-term payments.
			return GetTradeTreatyIncome() + GetLongTermPaymentIncome();
		}

		internal float GetCreditsUpkeep()
		{
			return GetLongTermPaymentUpkeep();
		}

		internal float GetTradeTreatyIncome()
		{
			var total = 0f;
			foreach (var relation in relationships.Values)
			{
				total += relation.GetTradeTreatyIncome();
			}
			return total;
		}

		internal float GetLongTermPaymentIncome()
		{
			float amount = 0;
			foreach (var rel in relationships.Values)
			{
				amount += rel.GetIncomingLongTermPayments();
			}
			return amount;
		}

		internal float GetLongTermPaymentUpkeep()
		{
			float amount = 0;
			foreach (var rel in relationships.Values)
			{
				// Subtracts each outgoing payment from zero, so the result is the negated total;
				// outgoing payments of 10 and 5 give -15.
				amount -= rel.GetOutgoingLongTermPayments();
			}
			return amount;
		}

		internal float GetResearchTreatyIncome()
		{
			float amount = 0.0f;
			foreach (var relation in relationships.Values)
			{
				
				amount += relation.GetResearchTreatyIncome();
			}
			return amount;

		}

		internal void AddRequestDefenseFromAllies(int attackerID)
		{
			// Deduplicates attacker IDs; nothing is sent until the next OnTurn drains the list.
			if (!requestDefenseFrom.Contains(attackerID))
				requestDefenseFrom.Add(attackerID);
		}

		internal void RemindDefensivePactToAllies(int[] attackersID)
		{
			// Allies are living allied targets that are not themselves among the attackers.
			Relationship[] allies = relationships.Values.Where(
				m => m.IsAllied && m.target.IsAlive && !attackersID.Contains(m.target.ID)).ToArray();

			bool allAlliesAlreadyAtWar = true;
			for (var j = 0; j < allies.Length; j++)
			{
				for (var i = 0; i < attackersID.Length; i++)
				{
					// they are trying to request assistance from an ally who has already declared war on one or more of the attackers.

					Civilization attacker = owner.universe.GetCivilizationByID(attackersID[i]);

					// Each ally is checked against every attacker; the flag is cleared when the
					// ally is not at war with one of them.
					if (!allies[j].target.diplomacy.AtWarWith(attacker))
						allAlliesAlreadyAtWar = false;
				}

				if (!allAlliesAlreadyAtWar)
				{
					// Runs on the ally's component, passing owner as the civilization asking for
					// help.
					allies[j].target.diplomacy.JointToAlliedWar(owner, attackersID);
				}
			}
		}

		public void JointToAlliedWar(Civilization attacked, int[] attackersID)
		{
			// Runs with owner as the ally being asked and attacked as the civilization asking.
			// Requests from non-allies log and return before any message or declaration.
			if (owner.GetRelationshipWith(attacked) == null || !owner.GetRelationshipWith(attacked).IsAllied)
			{
				string log = "[DiplomacyComponent] JointToAlliedWar() Civilizations: Owner [{0}] and Ally [{1}] aren't allies, bad request! Return!";
				log = StringEnrichment.Format(log, this.owner.ToString(), attacked.ToString());
				Debug.LogWarning(log);
				return;
			}


			// Audience messages are built only off the server, and only when the local player is
			// one of the two parties: the ally being asked gets a reminder, and the attacked
			// civilization gets an honour request.
			if (!owner.universe.IsServer)
			{
				AudienceEvent.TypeKey attitude = AudienceEvent.TypeKey.FRIENDLY;
				AudienceEvent.ContextKey context = AudienceEvent.ContextKey.DEFENSE;
				MessageAudienceFrontend message = null;

				// Audience Reminder Event - An ally requesting our assistance
				if (owner.ID == owner.universe.GetLocalPlayerCivilizationID())
				{
					AudienceEvent.TextContext contextual = new AudienceEvent.TextContext
					(attacked.race.filename, attacked.Name);

					Relationship.DiplomaticTone tone = attacked.GetRelationshipWith(owner).GetDiplomaticTone();
					// A threatened tone is shown as hostile; other tones map through
					// AudienceEvent.GetTypeKey.
					if (tone == Relationship.DiplomaticTone.THREATENED)
					{
						attitude = AudienceEvent.TypeKey.HOSTILE;
					}
					else
					{
						attitude = AudienceEvent.GetTypeKey(tone);
					}

					// Attacker race filenames, keys and names fill the audience text context in
					// the same order as attackersID.
					List<Civilization> attackers = new List<Civilization>();
					for (var i = 0; i < attackersID.Length; i++)
					{
						attackers.Add(owner.universe.GetCivilizationByID(attackersID[i]));
					}

					string[] othersRaceFilename = attackers.Select(m => m.race.filename).ToArray();
					contextual.SetOthersRacesFileName(othersRaceFilename);

					string[] othersRaceKeys = attackers.Select(m => m.race.key).ToArray();
					contextual.SetOthersRacesKey(othersRaceKeys);

					string[] othersRaceNames = attackers.Select(m => m.race.Name).ToArray();
					contextual.SetOthersRacesLocalizatedName(othersRaceNames);

					var data = new AudienceEvent.AudienceEventData(AudienceEvent.EventKey.AUDIENCE_REMINDER, attitude,
						context, contextual);
					message = new MessageAudienceFrontend(attacked, owner, data, null, null);
				}
				else if (attacked.ID == owner.universe.GetLocalPlayerCivilizationID())
				{
					// Audience Reminder Event - We should honour our alliance
					AudienceEvent.TextContext contextual = new AudienceEvent.TextContext
														   (owner.race.filename, owner.Name);

					Relationship.DiplomaticTone tone = owner.GetRelationshipWith(attacked).GetDiplomaticTone();
					if (tone == Relationship.DiplomaticTone.THREATENED)
					{
						attitude = AudienceEvent.TypeKey.HOSTILE;
					}
					else
					{
						attitude = AudienceEvent.GetTypeKey(tone);
					}

					var data = new AudienceEvent.AudienceEventData(AudienceEvent.EventKey.AUDIENCE_HONOR, attitude, context, contextual);
					message = new MessageAudienceFrontend(owner, attacked, data, null, null);
				}

				owner.universe.DispatchMessage(message);
			}

			// Declarations run on server and client alike, one per attacker, as PACT declarations
			// carrying the attacked civilization's ID and ours; SendWarDeclaration drops any
			// attacker that is dead, unmet or already at war with us.
			for (var j = 0; j < attackersID.Length; j++)
			{

				var target = owner.universe.GetCivilizationByID(attackersID[j]) as MajorCivilization;
				var wardeclarationInformation = new WarDeclarationInformation(
																			  Relationship.WarDeclarationType.PACT,
																			  true,
																			  attacked.ID,
																			  owner.ID, true, false, true);
				SendWarDeclaration(target, wardeclarationInformation);
			}

		}

		/// <summary>
		/// Add oath breaker score.
		/// </summary>
		/// <param name="value">Amount to be added</param>
		public void AddOathBreaker(float value)
		{
			currentOathBreakerScore += value;
		}

		/// <summary>
		/// Apply discount rate over the oath breaker's score.
		/// </summary>
		public void ApplyDiscountRateOathBreakerScore()
		{
			// Removes a fixed fraction on each call, so the score decays geometrically: 0.8 with
			// rate 0.05 becomes 0.76.
			currentOathBreakerScore -= (currentOathBreakerScore*oathBreakDiscountRate);
		}

		/// <summary>
		/// Retrieves the oath breaker's score.
		/// </summary>
		/// <returns>Oath breaker score.</returns>
		public float GetOathBreakerScore()
		{
			// Clamped to 0..1, while the raw score can go outside that range.
			if (currentOathBreakerScore <= 0)
				return 0;
			if (currentOathBreakerScore >= 1)
				return 1;
			return currentOathBreakerScore;
		}

		/// <summary>
		/// Retrieves if it's an oath breaker.
		/// </summary>
		/// <returns>True if is, false otherwise.</returns>
		public bool IsOathBreaker()
		{
			// Compares the clamped 0..1 score, not the raw one.
			return GetOathBreakerScore() > promiseBreakerThreshold;
		}

		/// <summary>
		/// Adds warmonger value.
		/// </summary>
		/// <param name="value">Value of the warmonger.</param>
		public void AddWarmonger(float value)
		{
			currentWarmongerScore += value;
		}

		/// <summary>
		/// Discounts the warmonger score with a discount rate.
		/// </summary>
		public void ApplyDiscountRateWarmongerScore()
		{
			// Same geometric decay as the oath-breaker score: 1.2 with rate 0.05 becomes 1.14.
			currentWarmongerScore -= (currentWarmongerScore*warmongerDiscountRate);
		}

		/// <summary>
		/// Retrieves warmonger's score.
		/// </summary>
		/// <returns>Warmonger's score.</returns>
		public float GetWarmongerScore()
		{
			if (currentWarmongerScore <= 0)
				return 0;
			if (currentWarmongerScore >= 1)
				return 1;
			return currentWarmongerScore;
		}

		/// <summary>
		/// Retrieves if it's a warmonger.
		/// </summary>
		/// <returns>True if it is, false otherwise.</returns>
		public bool IsWarmonger()
		{
			// Compares the clamped 0..1 score, not the raw one.
			return GetWarmongerScore() > warmongerThreshold;
		}

		/// <summary>
		/// Applies diplomatic sabotage. The living civilization towards which this civilization has the
		/// highest disposition receives a disposition penalty towards this civilization.
		/// </summary>
		/// <param name="missionType">Type of espionage mission we are applying.</param>
		public void ApplyDiplomaticSabotage(MissionType missionType)
		{
			// Whatever the variable name suggests, the loop keeps the living relationship with the
			// highest disposition, with ties going to the first one seen.
			Relationship worstRelationship = null;
			foreach (var relationship in relationships.Values)
			{
				if (!relationship.target.IsAlive)
					continue;

				if (worstRelationship == null)
					worstRelationship = relationship;
				else if (worstRelationship.GetCurrentDisposition() < relationship.GetCurrentDisposition())
					worstRelationship = relationship;
			}
			// The penalty lands on that civilization's view of us, not on ours of it.
			worstRelationship.GetInverseRelationship().AffectDisposition(Relationship.DispositionChangeReason.DIPLOMATIC_SABOTAGE, 1, 0);

            // The victim notice is shown only on a client whose local civilization is the owner.
            if (!owner.universe.IsServer && owner.IsLocal(true))
			{
				owner.universe.DispatchMessage(new MessageEnemyMissionVictim(owner as MajorCivilization, missionType,
				new object[] { worstRelationship.target.Name }));
			}
		}

		/// <summary>
		/// Check if I have a No-Spies Agreement with Target.
		/// </summary>
		/// <param name="target">Target Civilization to Check.</param>
		/// <returns>True if we have a No-Spies Agreement, False otherwise.</returns>
		public bool HasNoSpiesAgreement(MajorCivilization target)
		{
			// Unknown targets yield false without a lookup.
			return relationships.ContainsKey(target.ID) && relationships[target.ID].HasPromisedNoEspionage();
		}

		/// <summary>
		/// Iterates all known civilizations to find deal items of the desired type.
		/// </summary>
		/// <typeparam name="T">Type of the DealItem.</typeparam>
		/// <returns>An DealItem (cast as type T) array wich is empty if the type isn't traded (nobody has that DealItem).</returns>
		public T[] GetActiveDealItems<T>() where T : DealItem
		{
			// Flattens each relationship's active items of type T; an empty map or no matches give
			// an empty array.
			return relationships.Values.SelectMany(m => m.GetActiveDealItems<T>()).ToArray();
		}

		public CheckSum GetChecksumObject()
		{
			// Built on first use and cached in the static field, with CS_Relationships registered
			// by name.
			if(checksum == null)
			{
				checksum = new CheckSum();
				checksum.AddMethod(this, "CS_Relationships");
			}
			return checksum;
		}
		public int CS_Relationships()
		{
			int resultado = 0;
			foreach(var id in relationships.Keys)
			{
				// Adds 11 times each known ID, so entry order does not matter: IDs 2 and 5 give 22
				// + 55 = 77.
				resultado += id * 11;
			}
			return resultado;
		}
		public List<IChecksum> GetSubChecksums()
		{
			List<IChecksum> list = new List<IChecksum>();
			// Each relationship becomes its own sub-checksum.
			foreach(var rel in relationships.Values)
			{
				list.Add(rel);
			}
			return list;
		}
		public string GetChecksumName()
		{
			return owner.Name + " DiplomacyComponent";
		}
	}
}
