/*
 * Runs the colony-assault combat screen: it serialises both sides' forces and the enabled state of
 * each attack row into FlashString and pushes them to the Flash UI through CallSWFMethod. Each
 * attack the player queues is appended to colonyAttackSequence, and the whole list is re-simulated
 * locally with AttackColony(isTest: true), which rewrites combatResult. While attackingWith is
 * set, OnStepTick re-queues that weapon whenever no steps remain, until it runs out, the combat
 * ends or the player stops. OnBackClick sends the sequence to the server once, and OnPopped clears
 * this shared state. Diplomatic checks put bombing, invasion, planet destruction and mind control
 * behind warning popups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using Backend.Core;
using Backend.Diplomacy;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;
using UnityEngine;

public class SWFCombatColony : SWFCombat
{
	public int lastSequenceIndex;

	/// <summary>
	/// Weapon that OnStepTick keeps queuing; None stops the repetition. AttackColony resets it to
	/// None once that weapon is exhausted.
	/// </summary>
	public ColonyAttackType attackingWith;

	/// <summary>
	/// When true, each attacker step lasts baseStepTime / dropAllSpeedMultiplier and the abort
	/// option is hidden.
	/// </summary>
	public bool droppingAll;

	/// <summary>
	/// Whether the defender's shield is still up. It is set on setup and after every simulated
	/// attack, and it disables the invade and mind-control rows when the colony's shield blocks
	/// invasion.
	/// </summary>
	public bool hasShield;

	/// <summary>
	/// While true, OnUpdate skips the base update, so playback waits until OnViewResultsClick.
	/// </summary>
	private bool isPreViewingResults;

	/// <summary>
	/// Ordered list of queued attacks. It is re-simulated in full on every push and sent only once,
	/// when the screen is left.
	/// </summary>
	public List<ColonyAttackType> colonyAttackSequence = new List<ColonyAttackType>();
	/// <summary>
	/// Indexed by population unit in PushCombatData, so it needs at least as many entries as the
	/// population quantity.
	/// </summary>
	public List<string> citizenRacePaths = new List<string>();

	/// <summary>
	/// Example: attacker step 0.3 / 8 = 0.0375 seconds while dropping all.
	/// </summary>
	public float dropAllSpeedMultiplier = 8f;

	public SWFCombatColony(string swfPath)
		: base(swfPath)
	{
	}

	/// <summary>
	/// Clears the queue and weapon state so that reopening the screen does not carry over earlier
	/// attacks.
	/// </summary>
	public override void OnPopped(UIState byState)
	{
		base.OnPopped(byState);
		droppingAll = false;
		attackingWith = ColonyAttackType.None;
		lastSequenceIndex = 0;
		colonyAttackSequence.Clear();
	}

	public override void OnAdded(UIState byState)
	{
		AudioManager.Ref.Play("MUSIC_COLONY_COMBAT");
	}

	/// <summary>
	/// Rebuilds the screen only before combat or when the player is defending; during the
	/// attacker's own simulated run, combatResult is rewritten directly by AttackColony instead.
	/// </summary>
	public override void SetCombatResult(MessageOnCombat combatResult)
	{
		base.SetCombatResult(combatResult);
		if (IsPreCombat || !IsPlayerAttacker)
		{
			// Only a defender viewing a combat that has already happened is held in preview until
			// they ask to see the results.
			isPreViewingResults = !IsPlayerAttacker && !IsPreCombat;
			hasShield = IsPlayerAttacker && Colony != null && Colony.GetCurrentShield() > 0;
			citizenRacePaths.Clear();
			if (combatResult.attackColonyResult.citizenRacePaths != null)
			{
				citizenRacePaths.AddRange(combatResult.attackColonyResult.citizenRacePaths);
			}
			// Payload order is node name, attacker flag, then the attacker struct followed by the
			// defender struct.
			FlashString.Clear();
			FlashString.Append(NavigationNode.Name);
			FlashString.Append(IsPlayerAttacker);
			PushCombatData(combatResult.attacker);
			PushCombatData(combatResult.defender);
			CallSWFMethod("SetCombatData", FlashString.ToString());
			SendRowsState();
			// In multiplayer a defender skips the preview, and playback starts at once.
			if (!Backend.Core.Client.Get().IsSinglePlayer() && !IsPlayerAttacker)
			{
				OnViewResultsClick();
			}
		}
		Owner.ApplyKeyboardSchemeEx();
	}

	/// <summary>
	/// Collects every ship blueprint across all attacker fleets and asks FleetHelper; with no
	/// fleets the result is false.
	/// </summary>
	private bool CanAttackerDestroyPlanets()
	{
		if (AttackerFleets == null || AttackerFleets.Count == 0)
		{
			return false;
		}
		IEnumerable<Ship> ships = AttackerFleets.SelectMany((Fleet f) => f.Ships);
		IEnumerable<ShipBlueprint> shipBlueprints = ships.Select((Ship s) => s.blueprint);
		return FleetHelper.HasActionDestroyPlanet(AttackerCiv, NavigationNode, shipBlueprints.ToList());
	}

	private bool CanMindControl()
	{
		if (AttackerFleets == null || AttackerFleets.Count == 0)
		{
			return false;
		}
		IEnumerable<Ship> ships = AttackerFleets.SelectMany((Fleet f) => f.Ships);
		IEnumerable<ShipBlueprint> shipBlueprints = ships.Select((Ship s) => s.blueprint);
		return FleetHelper.HasActionMindControl(AttackerCiv, NavigationNode, shipBlueprints.ToList());
	}

	/// <summary>
	/// Defender playback speeds up with length. With 100 steps, 100 / 20 = 5, so the step is 0.3 /
	/// 5 = 0.06. With 10 steps the divisor is clamped up to 1, giving 0.3. With 200 steps it is
	/// capped at 8, giving 0.0375.
	/// </summary>
	public override float GetStepTime()
	{
		float baseStepTime = 0.3f;
		if (!IsPlayerAttacker && GetStepsTotal() > 0)
		{
			return baseStepTime / Mathf.Max(1f, Mathf.Min(GetStepsTotal() / 20f, dropAllSpeedMultiplier));
		}
		return baseStepTime / (droppingAll ? dropAllSpeedMultiplier : 1f);
	}

	public string GetImageURL(string identifier)
	{
		return "assets/combat/" + identifier + ".png";
	}

	/// <summary>
	/// Returns a suffix appended to the item's upper-case label. Marines and armor get the attacker
	/// or defender template filled with the rating and hit points; the shield gets its name;
	/// anything else gets an empty string.
	/// </summary>
	public string GetEnhancedLabel(bool IsAttacker, CombatItemContainer container, CombatItem ci)
	{
		string headerId;
		string hitPoints;
		if (ci.identifier == "COMBAT_RESULT_MARINES")
		{
			headerId = container.GetExtraInfo("MARINE_RATING");
			hitPoints = container.GetExtraInfo("MARINE_HIT_POINTS");
		}
		else if (ci.identifier == "COMBAT_RESULT_ARMOR")
		{
			headerId = container.GetExtraInfo("ARMOR_RATING");
			hitPoints = container.GetExtraInfo("ARMOR_HIT_POINTS");
		}
		else
		{
			if (ci.identifier == "COMBAT_RESULT_SHIELD")
			{
				return container.GetExtraInfo("SHIELD_NAME");
			}
			return "";
		}
		string key;
		if (IsAttacker)
		{
			key = "UCP_COLONY_COMBAT_ATTACKER";
		}
		else
		{
			key = "UCP_COLONY_COMBAT_DEFENDER";
		}
		return string.Format(Localization.Get().GetText(key), headerId, hitPoints);
	}

	/// <summary>
	/// Writes one civilization struct: name, logo, colour, then a list of item structs (identifier,
	/// label, image, quantity, plus item-specific extras). For the attacker it also writes
	/// planet-destroy and mind-control pseudo-items. The list is closed by an empty string.
	/// </summary>
	public void PushCombatData(CombatItemContainer container)
	{
		Civilization objectInCurrentArea = GetObject<Civilization>(container.civilizationID);
		FlashString.PushStruct();
		FlashString.Append(objectInCurrentArea.race.Name);
		FlashString.Append(objectInCurrentArea.race.logo);
		FlashString.Append(objectInCurrentArea.race.color);
		FlashString.PushStruct();
		for (int i = 0; i < container.items.Count; i++)
		{
			FlashString.PushStruct();
			CombatItem combatItem = container.items[i];
			FlashString.Append(combatItem.identifier);
			FlashString.Append(Localization.Get().GetText("UPPER:" + combatItem.identifier) + GetEnhancedLabel(container.isAttacker, container, combatItem));
			FlashString.Append(GetImageURL(combatItem.identifier));
			FlashString.Append(combatItem.quantity);
			if (combatItem.identifier == "COMBAT_RESULT_POPULATION")
			{
				FlashString.PushStruct();
				// One worker image per population unit, followed by an empty-string terminator.
				for (int j = 0; j < combatItem.quantity; j++)
				{
					FlashString.Append("assets/planet/worker/" + citizenRacePaths[j] + "/civilian.png");
				}
				FlashString.Append(string.Empty);
				FlashString.PopStruct();
			}
			if (combatItem.identifier == "COMBAT_RESULT_SHIELD")
			{
				FlashString.Append(combatItem.health);
			}
			if (container.isAttacker)
			{
				if (combatItem.identifier == "COMBAT_RESULT_MARINES")
				{
					string value = string.Empty;
					if (objectInCurrentArea.HasUpgradedInfantry)
					{
						value = "_UPGRADED";
					}
					// Attacker marines also carry the transport infantry capacity and the
					// drop-ship label.
					FlashString.Append(GetImageURL(combatItem.identifier + value + "_UNIT"));
					FlashString.Append(AttackerCiv.GetTransportInfantryCapacity());
					FlashString.Append(Localization.Get().GetText("UPPER:FE_DROP_SHIPS"));
				}
			}
			else if (combatItem.identifier == "COMBAT_RESULT_MARINES" || combatItem.identifier == "COMBAT_RESULT_ARMOR")
			{
				string value2 = string.Empty;
				if ((combatItem.identifier == "COMBAT_RESULT_MARINES" && objectInCurrentArea.HasUpgradedInfantry) || (combatItem.identifier == "COMBAT_RESULT_ARMOR" && objectInCurrentArea.HasUpgradedArmor))
				{
					value2 = "_UPGRADED";
				}
				FlashString.Append(GetImageURL(combatItem.identifier + value2 + "_UNIT"));
			}
			FlashString.PopStruct();
		}
		// Reference comparison; the extra action rows appear only inside the attacker's struct.
		if (objectInCurrentArea == AttackerCiv)
		{
			// A planet already destroyed keeps the row even if the fleet can no longer destroy
			// planets. The trailing IsPlayerAttacker is the row's interactive flag.
			if (combatResult.attackColonyResult.planetDestroyed || CanAttackerDestroyPlanets())
			{
				FlashString.PushStruct();
				FlashString.Append("COMBAT_PLANET_DESTROY");
				FlashString.Append(Localization.Get().GetText("FE_STELLAR_CONVERTER"));
				FlashString.Append(GetImageURL("COMBAT_STELLAR_CONVERTER"));
				FlashString.Append(1);
				FlashString.Append(IsPlayerAttacker);
				FlashString.PopStruct();
			}
			if (CanMindControl())
			{
				FlashString.PushStruct();
				FlashString.Append("COMBAT_MIND_CONTROL");
				FlashString.Append(Localization.Get().GetText("FE_MIND_CONTROL"));
				FlashString.Append(GetImageURL("COMBAT_MIND_CONTROL"));
				FlashString.Append(1);
				FlashString.Append(IsPlayerAttacker);
				FlashString.PopStruct();
			}
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		FlashString.PopStruct();
	}

	/// <summary>
	/// Stops any repeating weapon first, then commits the queued sequence before the base class
	/// handles leaving.
	/// </summary>
	public override void OnBackClick()
	{
		OnBombardStopClick();
		if (IsPlayerAttacker)
		{
			SendColonyAttackSequence();
		}
		base.OnBackClick();
	}

	public override void OnUpdate()
	{
		if (!isPreViewingResults)
		{
			base.OnUpdate();
		}
	}

	/// <summary>
	/// When playback of earlier steps has drained, one more shot of the current weapon is queued.
	/// This produces continuous bombing until AttackColony or the player stops it.
	/// </summary>
	public override void OnStepTick()
	{
		if (attackingWith != ColonyAttackType.None && GetStepsRemaining() == 0)
		{
			PushAttackStep(attackingWith);
		}
		base.OnStepTick();
	}

	/// <summary>
	/// During an active bomb run the rows stay as they are; they are refreshed when the run is
	/// stopped through OnBombardStopClick.
	/// </summary>
	public override void OnCombatStepsDone()
	{
		CallSWFMethod("SetAbortOption", true);
		base.OnCombatStepsDone();
		if ((ColonyAttackType.AnyBomb & attackingWith) == 0)
		{
			SendRowsState();
		}
	}

	/// <summary>
	/// Builds a key from outcome parts. For example, an invaded colony with the player attacking
	/// and the attacker winning gives FE_COMBAT_RESULT_INVADE_PLAYER_ATTACKING_WON. A defending
	/// player whose attacker won gets LOST, because attackerWon differs from IsPlayerAttacker.
	/// </summary>
	public override void OnCombatEnded()
	{
		FlashString.Clear();
		string id = "FE_COMBAT_RESULT_";
		// A troop drop as the last queued attack counts as an invasion even when the colony was
		// not invaded.
		if (combatResult.attackColonyResult.colonyInvaded || (colonyAttackSequence.Count > 0 && colonyAttackSequence[colonyAttackSequence.Count - 1] == ColonyAttackType.TroopTransport))
		{
			id += "INVADE_";
		}
		else
		{
			id += "BOMBARD_";
		}
		id += ((!IsPlayerAttacker) ? "PLAYER_DEFENDING_" : "PLAYER_ATTACKING_");
		id += ((combatResult.attackerWon != IsPlayerAttacker) ? "LOST" : "WON");
		string param = string.Format(Localization.Get().GetText(id), PlayerCiv.Name, RivalCiv.Name, AttackerCiv.Name, DefenderCiv.Name);
		FlashString.Append(param);
		CallSWFMethod("OnCombatEnded", FlashString.ToString());
	}

	/// <summary>
	/// Refuses the action when another civ blockades the colony, or when a truce or non-aggression
	/// pact exists, and otherwise asks for confirmation. On OK, OnBackClick commits any queued
	/// attacks before DestroyPlanet is sent with the first fleet able to destroy planets.
	/// </summary>
	public void OnDestroyClicked()
	{
		if (Colony != null && Colony.IsBlockaded && Colony.blockader != AttackerCiv)
		{
			ShowColonyblockadedWarningPopup();
			return;
		}
		Civilization civilization = DefenderCiv;
		Relationship relationship = civilization.GetRelationshipWith(AttackerCiv);
		if (relationship != null && (relationship.HasTruce() || relationship.HasNonAggressionPact()))
		{
			ShowInvalidBombardSWFPopup(relationship, SendRowsState);
			return;
		}
		Action onActionOK = delegate
		{
			OnBackClick();
			Fleet fleet = AttackerFleets.First((Fleet f) => f.CanDestroyPlanets());
			Client.Send(new DestroyPlanet(fleet));
		};
		ShowSWFRepulsiveActionWarningPopup(onActionOK, SendRowsState);
	}

	/// <summary>
	/// Uses the same blockade and treaty checks as planet destruction. The mind attack is only
	/// queued and simulated, so it reaches the server with the rest of the sequence on leaving.
	/// </summary>
	public void OnMindControlClicked()
	{
		if (Colony != null && Colony.IsBlockaded && Colony.blockader != AttackerCiv)
		{
			ShowColonyblockadedWarningPopup();
			return;
		}
		Civilization civilization = DefenderCiv;
		Relationship relationship = civilization.GetRelationshipWith(AttackerCiv);
		if (relationship != null && (relationship.HasTruce() || relationship.HasNonAggressionPact()))
		{
			ShowInvalidBombardSWFPopup(relationship, SendRowsState);
			return;
		}
		Action onActionOK = delegate
		{
			PushAttackStep(ColonyAttackType.MindAttack);
		};
		ShowSWFPopup(onActionOK, SendRowsState);
	}

	/// <summary>
	/// Example: count 3 with TroopTransport appends three entries, and then the whole list is
	/// re-simulated.
	/// </summary>
	public void PushAttackStep(ColonyAttackType attackType, int count = 1)
	{
		for (int i = 0; i < count; i++)
		{
			colonyAttackSequence.Add(attackType);
		}
		AttackColony(colonyAttackSequence, isTest: true);
	}

	/// <summary>
	/// Checks apply only when the player is the attacker in a major-versus-major fight over a
	/// settlement the local player doesn't own; otherwise bombing starts at once. A colony in
	/// revolt owned by the attacker is bombed directly. If no relationship exists, nothing starts.
	/// </summary>
	public void OnBombardStartClick(bool isBiological, bool dropAll)
	{
		SetAttackLabel("FE_BOMBARDING");
		if (AttackerCiv.IsMajorCivilization() && DefenderCiv.IsMajorCivilization() && PlayerCiv.ID == AttackerCiv.ID && (Settlement == null || Settlement.Owner != Client.GetLocalPlayerCivilization()))
		{
			if (Settlement is Colony)
			{
				if (Colony.IsInRevolt && Settlement.Owner.ID == AttackerCiv.ID)
				{
					BombardAction(isBiological, dropAll);
					return;
				}
				if (Colony.IsBlockaded && Colony.blockader != AttackerCiv)
				{
					ShowColonyblockadedWarningPopup();
					return;
				}
			}
			if (DefenderCiv.IsMajorCivilization())
			{
				Relationship relationship = AttackerCiv.GetRelationshipWith(DefenderCiv);
				if (relationship != null)
				{
					// Under a truce or non-aggression pact, bombing is refused. At war, only
					// biological bombs need confirmation. At peace, biological bombs need
					// confirmation, and attacks that imply a declaration of war show the
					// hostile-action warning.
					if (relationship.HasTruce() || relationship.HasNonAggressionPact())
					{
						ShowInvalidBombardSWFPopup(relationship, SendRowsState);
					}
					else if (relationship.IsAtWar)
					{
						if (isBiological)
						{
							ShowSWFRepulsiveActionWarningPopup(delegate
							{
								BombardAction(isBiological, dropAll);
							}, SendRowsState);
						}
						else
						{
							BombardAction(isBiological, dropAll);
						}
					}
					else if (isBiological)
					{
						ShowSWFRepulsiveActionWarningPopup(delegate
						{
							BombardAction(isBiological, dropAll);
						}, SendRowsState);
					}
					else if (relationship.AttackImpliesWarDeclaration(Settlement))
					{
						ShowWarningBombardSWFPopup(relationship, delegate
						{
							BombardAction(isBiological, dropAll);
						}, SendRowsState);
					}
					else
					{
						BombardAction(isBiological, dropAll);
					}
				}
			}
			else if (isBiological)
			{
				ShowSWFRepulsiveActionWarningPopup(delegate
				{
					BombardAction(isBiological, dropAll);
				}, SendRowsState);
			}
			else
			{
				BombardAction(isBiological, dropAll);
			}
		}
		else
		{
			BombardAction(isBiological, dropAll);
		}
	}

	/// <summary>
	/// Has a single Back button, which refreshes the rows.
	/// </summary>
	private void ShowColonyblockadedWarningPopup()
	{
		UIManager.Get().ShowPopup("FE_INVALID_ATTACK_COLONY_BLOCKADED_TITLE", "FE_INVALID_ATTACK_COLONY_BLOCKADED_DESC", new ButtonData(Localization.Get().GetText("FE_BACK"), "Back", OnSWFPopupButton, (Action)SendRowsState, escapeDefault: true));
	}

	/// <summary>
	/// Drops nothing by itself: setting attackingWith lets the next OnStepTick with no remaining
	/// steps queue the first bomb.
	/// </summary>
	private void BombardAction(bool isBiological, bool dropAll)
	{
		attackingWith = (isBiological ? ColonyAttackType.BiologicalBomb : ColonyAttackType.NuclearBomb);
		droppingAll = dropAll;
		CallSWFMethod("SetAbortOption", !dropAll);
	}

	public void OnViewResultsClick()
	{
		isPreViewingResults = false;
	}

	/// <summary>
	/// Also called by AttackColony when the weapon runs out or the combat ends, so the rows are
	/// re-sent after every bombing run.
	/// </summary>
	public void OnBombardStopClick()
	{
		attackingWith = ColonyAttackType.None;
		droppingAll = false;
		SendRowsState();
	}

	public override void OnStep(CombatItem step)
	{
		if (step.attackType == 1)
		{
			SetAttackLabel("FE_INVADING");
		}
		else
		{
			SetAttackLabel("FE_BOMBARDING");
		}
		base.OnStep(step);
		PlayCombatSound("BOMBARD", step.identifier, step.isAttacker);
		if (NavigationNode is Planet)
		{
			// Bomb type comes from the author's identifier. A step identifier containing MISS is
			// drawn as a miss, and one containing SHIELD as blocked by shields. Steps without an
			// author are drawn as nuclear hits.
			if (step.author != null)
			{
				ColonyAttackType type = step.author.identifier.Contains("BIOLOGICAL") ? ColonyAttackType.BiologicalBomb : ColonyAttackType.NuclearBomb;
				bool miss = step.identifier.Contains("MISS");
				bool shieldsBlocked = step.identifier.Contains("SHIELD");
				state.GalaxyView.combatVisualization.DropBomb(state.GalaxyView.planets[NavigationNode.ID], type, !miss, shieldsBlocked, false);
			}
			else
			{
				state.GalaxyView.combatVisualization.DropBomb(state.GalaxyView.planets[NavigationNode.ID], ColonyAttackType.NuclearBomb, true, false, false);
			}
		}
	}

	/// <summary>
	/// Sends one struct per attack row (identifier and enabled flag); it is only delivered to the
	/// UI when the player is the attacker.
	/// </summary>
	public void SendRowsState()
	{
		FlashString.Clear();
		FlashString.PushStruct();
		FlashString.Append("COMBAT_RESULT_NUCLEAR_BOMBS");
		FlashString.Append(combatResult.attackColonyResult.nuclearBombs.Count > 0);
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append("COMBAT_RESULT_BIOLOGICAL_BOMBS");
		// Biological bombs stay enabled only while there is at least one population unit or marine
		// left.
		FlashString.Append(combatResult.attackColonyResult.biologicalBombs.Count > 0 && Colony != null && (Colony.Population >= 1 || Colony.MarinesCount >= 1f));
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append("COMBAT_RESULT_MARINES");
		bool invadeEnabled;
		if (IsPlayerAttacker && Colony != null && Colony.IsShieldBlockingInvasion() && hasShield)
		{
			invadeEnabled = false;
		}
		else if (combatResult.attackColonyResult.troopTransports > 0 && Colony != null && !(Colony.Owner is PirateCivilization) && !(Colony.Owner is IndependentCivilization) && GetStepsRemaining() == 0)
		{
			// Example: with 3 troop transports in the result and 2 transport entries queued, the
			// row is enabled; with 3 queued, it is disabled.
			invadeEnabled = colonyAttackSequence.Count((ColonyAttackType s) => (ColonyAttackType.TroopTransport & s) != 0) < combatResult.attackColonyResult.troopTransports;
		}
		else
		{
			invadeEnabled = false;
		}
		FlashString.Append(invadeEnabled);
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append("COMBAT_PLANET_DESTROY");
		FlashString.Append(IsPlayerAttacker && CanAttackerDestroyPlanets() && (combatResult.attackColonyResult == null || !combatResult.attackColonyResult.colonyInvaded));
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append("COMBAT_MIND_CONTROL");
		bool mindControlEnabled;
		if (IsPlayerAttacker && Colony != null && Colony.IsShieldBlockingInvasion() && hasShield)
		{
			mindControlEnabled = false;
		}
		else if (IsPlayerAttacker && CanMindControl())
		{
			mindControlEnabled = Colony != null && !(Colony.Owner is PirateCivilization) && !(Colony.Owner is IndependentCivilization);
		}
		else
		{
			mindControlEnabled = false;
		}
		FlashString.Append(mindControlEnabled);
		FlashString.PopStruct();
		if (IsPlayerAttacker)
		{
			CallSWFMethod("OnBombardmentStop", FlashString.ToString());
		}
	}

	private void SetAttackLabel(string txtLabel)
	{
		FlashString.Clear();
		FlashString.Append(txtLabel);
		CallSWFMethod("setAttackLabel", FlashString.ToString());
	}

	/// <summary>
	/// The invading label is set before the blockade check. On confirmation, bombing stops, the
	/// transports are queued and simulated, the rows refresh, and the abort option is hidden.
	/// </summary>
	public void OnInvadeClick(int transportCount)
	{
		SetAttackLabel("FE_INVADING");
		if (Colony != null && Colony.IsBlockaded && Colony.blockader != AttackerCiv)
		{
			ShowColonyblockadedWarningPopup();
			return;
		}
		ShowSWFPopup(delegate
		{
			OnBombardStopClick();
			PushAttackStep(ColonyAttackType.TroopTransport, transportCount);
			SendRowsState();
			CallSWFMethod("SetAbortOption", false);
		}, SendRowsState);
	}

	/// <summary>
	/// Clears the queue only after sending it; an empty queue sends nothing.
	/// </summary>
	public void SendColonyAttackSequence()
	{
		attackingWith = ColonyAttackType.None;
		droppingAll = false;
		if (colonyAttackSequence.Count != 0)
		{
			AttackColony(colonyAttackSequence, isTest: false);
			colonyAttackSequence.Clear();
		}
	}

	/// <summary>
	/// In test mode the fleet's whole sequence is simulated locally, and combatResult is replaced
	/// with its events and outcome. Otherwise the sequence is sent to the server as a settlement
	/// attack.
	/// </summary>
	public void AttackColony(List<ColonyAttackType> attackSequence, bool isTest)
	{
		if (isTest)
		{
			ColonyAttackResult colonyAttackResult = new ColonyAttackResult(AttackerFleet, attackSequence);
			combatResult.attackColonyResult = colonyAttackResult;
			combatResult.events = colonyAttackResult.destroyedSequence;
			combatResult.attackerWon = colonyAttackResult.colonyDestroyed || colonyAttackResult.colonyInvaded;
			// Combat also ends when no nuclear or biological bombs, troop transports or mind
			// attack remain.
			combatResult.combatEnded = colonyAttackResult.colonyDestroyed || colonyAttackResult.colonyInvaded || (colonyAttackResult.nuclearBombs.Count == 0 && colonyAttackResult.biologicalBombs.Count == 0 && colonyAttackResult.troopTransports == 0 && !colonyAttackResult.canMindAttack);
			bool weaponExhausted = false;
			hasShield = combatResult.attackColonyResult.finalShieldPoints > 0;
			// Stops repetition once the weapon being repeated has nothing left in the simulated
			// result.
			weaponExhausted |= attackingWith == ColonyAttackType.NuclearBomb && colonyAttackResult.nuclearBombs.Count == 0;
			weaponExhausted |= attackingWith == ColonyAttackType.BiologicalBomb && colonyAttackResult.biologicalBombs.Count == 0;
			weaponExhausted |= attackingWith == ColonyAttackType.TroopTransport && colonyAttackResult.troopTransports == 0;
			weaponExhausted |= attackingWith == ColonyAttackType.MindAttack && !colonyAttackResult.canMindAttack;
			if (weaponExhausted || combatResult.combatEnded)
			{
				OnBombardStopClick();
			}
		}
		else if (attackSequence.Count > 0)
		{
			Client.Send(new ActionAttackSettlement(AttackerFleet, attackSequence));
		}
	}

	private void ShowSWFRepulsiveActionWarningPopup(Action onActionOK, Action onActionBack = null)
	{
		string title = Localization.Get().GetText("FE_WARNING_REPULSIVE_ACTION_TITLE");
		string message = Localization.Format("FE_WARNING_REPULSIVE_ACTION_MESSAGE", DefenderCiv.Name);
		string text = Localization.Get().GetText("FE_OK");
		string backLabel = Localization.Get().GetText("FE_BACK");
		List<ButtonData> list = new List<ButtonData>();
		list.Add(new ButtonData(text, "Ok", OnSWFPopupButton, onActionOK));
		list.Add(new ButtonData(backLabel, "Back", OnSWFPopupButton, onActionBack, escapeDefault: true));
		UIManager.Get().ShowPopup(title, message, list.ToArray());
	}

	/// <summary>
	/// With a null relationship it only logs, and neither callback runs, so the action is dropped.
	/// A defensive pact switches to its specific warning text.
	/// </summary>
	private void ShowWarningBombardSWFPopup(Relationship relationship, Action actionOk, Action actionBack)
	{
		if (relationship == null)
		{
			string text = "[SWFCombatColony] Relationship between Attacker Civilization {0} and Defender Civilization {1} is null! Return!";
			text = StringEnrichment.Format(text, AttackerCiv.Name, DefenderCiv.Name);
			Client.LogError(text);
			return;
		}
		string title = Localization.Get().GetText("FE_POPUP_TITLE_HOSTILE_ACTION");
		string message = Localization.Format("FE_ATTACK_WARNING", DefenderCiv.Name);
		if (relationship.HasDefensivePact())
		{
			message = Localization.Format("FE_ATTACK_WARNING_DEFENSIVE_PACT", DefenderCiv.Name);
		}
		string okLabel = Localization.Get().GetText("FE_OK");
		string backLabel = Localization.Get().GetText("FE_BACK");
		List<ButtonData> list = new List<ButtonData>();
		list.Add(new ButtonData(okLabel, "Ok", OnSWFPopupButton, actionOk));
		list.Add(new ButtonData(backLabel, "Back", OnSWFPopupButton, actionBack, escapeDefault: true));
		UIManager.Get().ShowPopup(title, message, list.ToArray());
	}

	private void ShowInvalidBombardSWFPopup(Relationship relationship, Action onActionBack)
	{
		if (relationship == null)
		{
			string text = "[SWFCombatColony] Relationship between Attacker Civilization {0} and Defender Civilization {1} is null! Return!";
			text = StringEnrichment.Format(text, AttackerCiv.Name, DefenderCiv.Name);
			Client.LogError(text);
			return;
		}
		string title = Localization.Get().GetText("FE_POPUP_TITLE_HOSTILE_ACTION");
		string warningMessage = Localization.Format("FE_ATTACK_WARNING", DefenderCiv.Name);
		if (relationship.HasTruce())
		{
			warningMessage = Localization.Get().GetText("FE_POPUP_TITLE_ATTACK_ON_TRUCE_MESSAGE");
		}
		else if (relationship.HasNonAggressionPact())
		{
			title = Localization.Get().GetText("FE_POPUP_TITLE_ATTACK_NON_AGGRESSION_TITLE");
			warningMessage = Localization.Get().GetText("FE_POPUP_TITLE_ATTACK_NON_AGGRESSION_MESSAGE");
		}
		ButtonData button = new ButtonData(Localization.Get().GetText("FE_BACK"), "Back", OnSWFPopupButton, onActionBack, escapeDefault: true);
		UIManager.Get().ShowPopup(title, warningMessage, button);
	}

	/// <summary>
	/// Shares the gate of OnBombardStartClick: outside a player-attacker major-versus-major case,
	/// or for the attacker's own revolting colony, onActionOK runs immediately. Here the
	/// relationship is read from the defender's side.
	/// </summary>
	private void ShowSWFPopup(Action onActionOK, Action onActionBack = null)
	{
		if (!AttackerCiv.IsMajorCivilization() || !DefenderCiv.IsMajorCivilization() || PlayerCiv.ID != AttackerCiv.ID || (Settlement != null && Settlement.Owner == Client.GetLocalPlayerCivilization()))
		{
			onActionOK();
			return;
		}
		if (Settlement is Colony && Colony.IsInRevolt && Settlement.Owner.ID == AttackerCiv.ID)
		{
			onActionOK();
			return;
		}
		Relationship relationship = DefenderCiv.GetRelationshipWith(AttackerCiv);
		if (relationship == null)
		{
			string text = "[SWFCombatColony] Relationship between Attacker Civilization {0} and Defender Civilization {1} is null! Return!";
			text = StringEnrichment.Format(text, AttackerCiv.Name, DefenderCiv.Name);
			Client.LogError(text);
			return;
		}
		if (relationship.IsAtWar)
		{
			onActionOK();
			return;
		}
		// A truce or non-aggression pact offers only Back; otherwise OK is offered as well.
		List<ButtonData> list = new List<ButtonData>();
		string title = Localization.Get().GetText("FE_POPUP_TITLE_HOSTILE_ACTION");
		string warningMessage = Localization.Format("FE_ATTACK_WARNING", DefenderCiv.Name);
		if (relationship.HasTruce())
		{
			warningMessage = Localization.Get().GetText("FE_POPUP_TITLE_ATTACK_ON_TRUCE_MESSAGE");
		}
		else if (relationship.HasNonAggressionPact())
		{
			title = Localization.Get().GetText("FE_POPUP_TITLE_ATTACK_NON_AGGRESSION_TITLE");
			warningMessage = Localization.Get().GetText("FE_POPUP_TITLE_ATTACK_NON_AGGRESSION_MESSAGE");
		}
		else
		{
			if (relationship.HasDefensivePact())
			{
				warningMessage = Localization.Format("FE_ATTACK_WARNING_DEFENSIVE_PACT", DefenderCiv.Name);
			}
			list.Add(new ButtonData(Localization.Get().GetText("FE_OK"), "Ok", OnSWFPopupButton, onActionOK));
		}
		list.Add(new ButtonData(Localization.Get().GetText("FE_BACK"), "Back", OnSWFPopupButton, onActionBack, escapeDefault: true));
		// The popup appears only when the attacker-side relationship says this attack declares
		// war; otherwise onActionOK runs at once.
		if (relationship.GetInverseRelationship().AttackImpliesWarDeclaration(Settlement))
		{
			UIManager.Get().ShowPopup(title, warningMessage, list.ToArray());
		}
		else
		{
			onActionOK();
		}
	}

	/// <summary>
	/// Runs the callback only when its runtime type is exactly Action; null and any other delegate
	/// type are ignored.
	/// </summary>
	private void OnSWFPopupButton(object param)
	{
		if (param != null && param.GetType() == typeof(Action))
		{
			Action action = param as Action;
			if (action != null)
			{
				action();
			}
		}
	}
}
