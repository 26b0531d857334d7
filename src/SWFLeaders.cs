/*
 * Drives the leaders screen movie. PopulateLeaders serializes each leader of the local
 * civilization into the shared FlashString buffer and sends it to FillLeaders; this covers
 * identity, rank, bonuses, action buttons and post. FillMinimap rebuilds the same buffer with star
 * markers and lanes for FillMinimap. Each pass starts with FlashString.Clear and ends with its own
 * SWF call, so the two must not interleave. The movie calls back into the On* handlers, which keep
 * the current selection in selectedLeader. The four button handlers pass that leader on to
 * callback.
 */
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Leaders;
using Backend.Settlements;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Scaleform;

public class SWFLeaders : SWFMovie
{
	/// <summary>
	/// Receives the leader actions the user asks for; this class only forwards the requests and
	/// never changes leaders itself.
	/// </summary>
	public interface ILeadersEvents
	{
		void OnLeaderAssignRequest(Leader leader);

		void OnLeaderHireRequest(Leader leader);

		void OnLeaderRecallRequest(Leader leader);

		void OnLeaderDismissRequest(Leader leader);
	}

	/// <summary>
	/// Set by SelectLeader, OnLeaderSelected and OnMiniMapStarClicked, and read by the button
	/// handlers, which do nothing while it is null.
	/// </summary>
	private Leader selectedLeader;

	/// <summary>
	/// Optional receiver of button requests; every handler checks it for null before calling it.
	/// </summary>
	public SWFLeaders.ILeadersEvents callback;

	public SWFLeaders(string swfPath) : base(swfPath, Scaleform.ScaleModeType.SM_ShowAll)
	{
	}

	/// <summary>
	/// Sends the leader list first and then the minimap, each in its own SWF call.
	/// </summary>
	public void PopulateInfo()
	{
		this.PopulateLeaders();
		this.FillMinimap();
	}

	public void PopulateLeaders()
	{
		Civilization localPlayerCivilization = Client.GetLocalPlayerCivilization();
		FlashString.Clear();
		foreach (Leader current in localPlayerCivilization.Leaders)
		{
			// Each leader becomes one struct holding ID, name, portrait, title, level, level
			// progress, post type, rank icon and rank name. These are followed by a bonus list,
			// salary, a button list, three post flags and the post details.
			Leader.RankInfo currentRankInfo = current.GetCurrentRankInfo();
			FlashString.PushStruct();
			FlashString.Append(current.ID);
			FlashString.Append(current.Name);
			FlashString.Append(current.Portrait);
			FlashString.Append(current.Title);
			FlashString.Append(current.Level);
			FlashString.Append(current.GetCurrentLevelProgress());
			// Colony leaders are sent as 0 and every other post type as 1.
			FlashString.Append((current.PostTypeAllowed == Backend.Leaders.Leader.PostType.Colony) ? 0 : 1);
			FlashString.Append(currentRankInfo.icon);
			FlashString.Append(currentRankInfo.Name);
			FlashString.PushStruct();
			foreach (string bonusKey in current.AllBonuses)
			{
				LeaderBonus ldrBonus = SerializedData<LeaderBonus>.Get(bonusKey);
				FlashString.PushStruct();
				FlashString.Append(ldrBonus.Icon);
				// The bonus description is a format string whose {0} receives this leader's value
				// for that bonus.
				FlashString.Append(string.Format(ldrBonus.Desc, current.GetBonusValue(bonusKey)));
				FlashString.Append(ldrBonus.Name);
				FlashString.PopStruct();
			}
			// An empty string closes each variable-length list, here the bonuses, as in every list
			// this class sends.
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
			FlashString.Append(current.GetSalary(localPlayerCivilization, string.Empty));
			FlashString.PushStruct();
			if (!current.Hired)
			{
				// An unhired leader always gets recall (disabled), dismiss (enabled) and hire.
				// Hire is enabled only when billionCredits is at least the cost: with a cost of 5
				// and 4 credits it shows the not-enough-money tooltip.
				this.DoPushLeaderBtnAction("recall", "OnRecallClicked", false, string.Empty);
				this.DoPushLeaderBtnAction("dismiss", "OnDismissClicked", true, string.Empty);
				this.DoPushLeaderBtnAction("hire", "OnHireClicked", localPlayerCivilization.billionCredits >= current.GetCost(localPlayerCivilization), "TOOLTIP_LEADER_NOT_ENOUGH_MONEY");
			}
			else
			{
				bool hasTargets = false;
				if (current.PostTypeAllowed == Backend.Leaders.Leader.PostType.Colony)
				{
					// A colony leader has targets only if at least one colony accepts that leader.
					// Any other leader has targets as soon as the civilization has any fleet.
					hasTargets = (localPlayerCivilization.Colonies.Where((Colony p) => p.CanLeaderBeAssigned(current) == true).ToList<Colony>().Count > 0);
				}
				else
				{
					hasTargets = (localPlayerCivilization.fleets.Count > 0);
				}
				// This tooltip is used when assign is disabled: "no targets" if nothing can take
				// the leader, otherwise the travelling message.
				string text = (!hasTargets) ? "TOOLTIP_LEADER_NO_TARGETS" : "TOOLTIP_LEADER_IS_TRAVELLING";
				// Assign needs all of these: the leader is not travelling, its current post, if
				// any, allows reassignment, and a target exists.
				bool enabled = !current.IsTravelling && (!current.HasPostAssigned || current.PostAssigned.CanLeaderBeReassigned()) && hasTargets;
				this.DoPushLeaderBtnAction("recall", "OnRecallClicked", current.HasPostAssigned && !current.IsTravelling, "TOOLTIP_HAS_NO_ASSIGNMENT");
				this.DoPushLeaderBtnAction("dismiss", "OnDismissClicked", !current.IsTravelling, "TOOLTIP_LEADER_IS_TRAVELLING");
				this.DoPushLeaderBtnAction("assign", "OnAssignClicked", enabled, text);
			}
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
			// At most one of these flags selects which details follow. An unhired leader sends
			// only its cost; a colony, ship or no post each send three values: icon, name and
			// travel turns or an empty string.
			bool isUnhired = !current.Hired;
			bool isColonyPost = current.HasPostAssigned && current.PostAssigned is Colony;
			bool isShipPost = current.HasPostAssigned && current.PostAssigned is Ship;
			FlashString.Append(isUnhired);
			FlashString.Append(isColonyPost);
			FlashString.Append(isShipPost);
			if (isUnhired)
			{
				FlashString.Append(current.GetCost(localPlayerCivilization));
			}
			else if (isColonyPost)
			{
				Colony colony = current.PostAssigned as Colony;
				FlashString.Append(colony.ColonizedPlanet.Biome.icon);
				FlashString.Append(colony.ColonizedPlanet.Name);
				if (current.IsTravelling)
				{
					FlashString.Append(current.TurnsToArrive);
				}
				else
				{
					FlashString.Append(string.Empty);
				}
			}
			else if (isShipPost)
			{
				ShipInfo shipInfo = new ShipInfo(current.PostAssigned as Ship);
				FlashString.Append(shipInfo.GetIcon());
				FlashString.Append(shipInfo.Blueprint.GetName());
				if (current.IsTravelling)
				{
					FlashString.Append(current.TurnsToArrive);
				}
				else
				{
					FlashString.Append(string.Empty);
				}
			}
			else
			{
				// A leader with no post still sends two empty placeholders, so the record keeps
				// the same length as the post branches.
				FlashString.Append(string.Empty);
				FlashString.Append(string.Empty);
				if (current.IsTravelling)
				{
					FlashString.Append(current.TurnsToArrive);
				}
				else
				{
					FlashString.Append(string.Empty);
				}
			}
			FlashString.PopStruct();
		}
		FlashString.Append(string.Empty);
		// The second argument reads as "current/maximum", for example "3/5" for three leaders
		// against a universe limit of five.
		this.CallSWFMethod("FillLeaders", new object[]
		{
			FlashString.ToString(),
			localPlayerCivilization.Leaders.ToList<Leader>().Count + "/" + Client.GetUniverse().LeadersMatchMax
		});
	}

	/// <summary>
	/// Adds one button struct: callback name, icon, label, enabled flag and tooltip. When the
	/// button is disabled the label slot carries the tooltip key instead of the action name.
	/// </summary>
	private void DoPushLeaderBtnAction(string id, string callback, bool enabled, string tooltip)
	{
		Leader.ActionInfo actionInfo = Leader.GetActionInfo(id);
		FlashString.PushStruct();
		FlashString.Append(callback);
		FlashString.Append(actionInfo.icon);
		FlashString.Append((!enabled) ? tooltip : actionInfo.Name);
		FlashString.Append(enabled);
		FlashString.Append(tooltip);
		FlashString.PopStruct();
	}

	/// <summary>
	/// Highlights the leader in the movie and also stores it as the selection; GetLeader decides
	/// what an unknown ID yields.
	/// </summary>
	public void SelectLeader(int leaderID)
	{
		this.CallSWFMethod("SelectLeader", new object[]
		{
			leaderID
		});
		Civilization localPlayerCivilization = Client.GetLocalPlayerCivilization();
		this.selectedLeader = localPlayerCivilization.GetLeader(leaderID);
	}

	/// <summary>
	/// Called by the movie, so it only updates selectedLeader. If the leader has a post on a node
	/// with a star, the minimap is moved to that star.
	/// </summary>
	public void OnLeaderSelected(int leaderID)
	{
		Civilization localPlayerCivilization = Client.GetLocalPlayerCivilization();
		this.selectedLeader = localPlayerCivilization.GetLeader(leaderID);
		if (this.selectedLeader != null && this.selectedLeader.HasPostAssigned)
		{
			NavigationNode node = this.selectedLeader.PostAssigned.GetNode();
			if (node != null)
			{
				Star star = node.GetStar();
				if (star != null)
				{
					this.SelectStar(star.ID);
				}
			}
		}
	}

	/// <summary>
	/// Sends a size struct (sizeX, sizeY), then one entry per star in the universe, then the
	/// deduplicated lanes.
	/// </summary>
	private void FillMinimap()
	{
		Star[] galaxyStars = Client.GetUniverse().Stars.ToArray<Star>();
		MajorCivilization mapViewer = Client.GetLocalPlayerCivilization() as MajorCivilization;
		// The map is always shown for the viewer's own empire.
		MajorCivilization targetEmpire = mapViewer;
		FlashString.Clear();
		FlashString.PushStruct();
		FlashString.Append(Client.GetUniverse().sizeX);
		FlashString.Append(Client.GetUniverse().sizeY);
		FlashString.PopStruct();
		FlashString.PushStruct();
		foreach (Star current in galaxyStars)
		{
			this.SerializeStarData(current, mapViewer, targetEmpire);
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		// Lanes start only from explored stars, but their other end may be any connected star.
		Star[] exploredStars = mapViewer.ExploredStars.ToArray<Star>();
		List<Star[]> list = new List<Star[]>();
		Star[] array2 = exploredStars;
		for (int i = 0; i < array2.Length; i++)
		{
			Star star = array2[i];
			Star[] connectedStars = star.GetNaturalInterstellarConnections().ToArray<Star>();
			for (int j = 0; j < connectedStars.Length; j++)
			{
				// A lane is skipped only when both of its ends are black holes.
				if (!star.IsBlackHole() || !connectedStars[j].IsBlackHole())
				{
					// A lane counts as present in either direction, so A-B and B-A are stored
					// once. The linear scan makes this quadratic in the number of lanes.
					if (!list.Any((Star[] lane) => (lane[0] == star && lane[1] == connectedStars[j]) || (lane[0] == connectedStars[j] && lane[1] == star)))
					{
						list.Add(new Star[]
						{
							star,
							connectedStars[j]
						});
					}
				}
			}
		}
		FlashString.PushStruct();
		foreach (Star[] starPair in list)
		{
			this.SerializeLaneData(starPair[0], starPair[1]);
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		this.CallSWFMethod("FillMinimap", new object[]
		{
			FlashString.ToString()
		});
	}

	/// <summary>
	/// Each star sends its position, then a struct of ID, marker colour, has-assets flag and
	/// has-leaders flag.
	/// </summary>
	private void SerializeStarData(Star star, MajorCivilization mapViewer, MajorCivilization targetEmpire)
	{
		Civilization localPlayerCivilization = Client.GetLocalPlayerCivilization();
		FlashString.PushStruct();
		FlashString.Append(star.Position.x);
		FlashString.Append(star.Position.y);
		FlashString.PushStruct();
		FlashString.Append(star.ID);
		// Stars the viewer does not know always send colour 0 and two false flags, which hides
		// ownership.
		if (mapViewer.IsStarKnown(star))
		{
			bool hasShips = false;
			bool hasColonies = false;
			bool hasColonyLeaders = Leader.HasColonyLeadersInSystem(star, localPlayerCivilization, out hasColonies);
			bool hasShipLeaders = Leader.HasShipLeadersInSystem(star, localPlayerCivilization, out hasShips);
			// Colonies take precedence over ships when choosing the marker colour.
			if (hasColonies)
			{
				FlashString.Append(Leader.MINIMAP_COLOR_COLONY);
			}
			else if (hasShips)
			{
				FlashString.Append(Leader.MINIMAP_COLOR_FLEET);
			}
			else
			{
				FlashString.Append(0);
			}
			FlashString.Append(hasShips || hasColonies);
			FlashString.Append(hasShipLeaders || hasColonyLeaders);
		}
		else
		{
			FlashString.Append(0);
			FlashString.Append(false);
			FlashString.Append(false);
		}
		FlashString.PopStruct();
		FlashString.PopStruct();
	}

	/// <summary>
	/// Sends two position pairs taken from each node's Root.
	/// </summary>
	private void SerializeLaneData(NavigationNode nodeA, NavigationNode nodeB)
	{
		FlashString.PushStruct();
		FlashString.PushStruct();
		FlashString.Append(nodeA.Root.Position.x);
		FlashString.Append(nodeA.Root.Position.y);
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append(nodeB.Root.Position.x);
		FlashString.Append(nodeB.Root.Position.y);
		FlashString.PopStruct();
		FlashString.PopStruct();
	}

	/// <summary>
	/// Picks the star system leader, falling back to a fleet leader in that system. If neither
	/// exists, selectedLeader stays null and the movie selection is left unchanged.
	/// </summary>
	public void OnMiniMapStarClicked(int starID)
	{
		Civilization localPlayerCivilization = Client.GetLocalPlayerCivilization();
		Star star = Client.GetUniverse().GetObject<Star>(starID);
		this.selectedLeader = localPlayerCivilization.GetStarSystemLeader(star);
		if (this.selectedLeader == null)
		{
			this.selectedLeader = localPlayerCivilization.GetFleetLeaderInStarSystem(star);
			if (this.selectedLeader == null)
			{
				return;
			}
		}
		this.SelectLeader(this.selectedLeader.ID);
	}

	public void OnRecallClicked()
	{
		if (this.selectedLeader != null && this.callback != null)
		{
			this.callback.OnLeaderRecallRequest(this.selectedLeader);
		}
	}

	public void OnAssignClicked()
	{
		if (this.selectedLeader != null && this.callback != null)
		{
			this.callback.OnLeaderAssignRequest(this.selectedLeader);
		}
	}

	public void OnDismissClicked()
	{
		if (this.selectedLeader != null && this.callback != null)
		{
			this.callback.OnLeaderDismissRequest(this.selectedLeader);
		}
	}

	public void OnHireClicked()
	{
		if (this.selectedLeader != null && this.callback != null)
		{
			this.callback.OnLeaderHireRequest(this.selectedLeader);
		}
	}

	public void SelectStar(int starID)
	{
		this.CallSWFMethod("SelectStar", new object[]
		{
			starID
		});
	}

	public void OnBtnBackClicked()
	{
		// Delegates to the current UI state, which for GenericUIState pops the screen.
		UIManager.Get().GetCurrentState().OnEscape();
	}

	public void DisableGuidedTutorial()
	{
		// The movie method is called by this exact name.
		this.CallSWFMethod("DisabledTutorial", new object[0]);
	}

	public override void OnUpdate()
	{
		base.OnUpdate();
		// The UCP event acts as "back" only while the screen accepts mouse events, is visible and
		// it is the human player's turn. Marking it handled stops other listeners from also acting
		// on it.
		if (this.AcceptMouseEvents() != SWFMouseButton.NONE && base.Visible && VelnotoGame.Get().IsHumanPlayersTurn && GameInput.Get().OnUCPEvent("SWFLeaders::OnUpdate"))
		{
			GameInput.Get().setUCPEventHandled();
			this.OnBtnBackClicked();
		}
	}
}
