/*
 * Builds the data for a victory-progress Scaleform screen: six rankings of the major
 * civilizations, the local civilization's place in each, header values such as turns left and
 * enabled victory types, a legend of civilizations, and per-turn timeline statistics. Each Fill or
 * Populate method clears the shared FlashString, nests values with PushStruct and PopStruct, and
 * hands the text to one SWF method by name. PopulateVictories sets the six rank fields that
 * FillVictoryDetails later sends. FillCivsData writes knownCivs, which OnMatchInitialized sizes.
 * FillScreen turns mouse input off until Close turns it back on, and SelectTurn's confirmation
 * popup calls backInTime to rewind.
 */
using UnityEngine;
using System.Collections.Generic;
using Backend;
using Scaleform;
using Backend.Civilizations;
using Backend.Settlements;
using Backend.Core;
using System;
using System.Linq;

public class SWFPathToVictory : SWFMovie
{	
	/// <summary>
	/// FillCivsData sets this to true, and OnBtnViewGraphClicked overwrites it with the graph
	/// toggle; OnUpdate flips it when ADVANCE is pressed.
	/// </summary>
	public bool showKnownCivs = false;
	
	/// <summary>
	/// One slot per major civilization, in the order that FillCivsData loops over them; a slot
	/// holds the race color cast to int when that civ is shown, and -1 otherwise.
	/// </summary>
	public int[] knownCivs;
	/// <summary>
	/// These are the local civilization's 1-based places from the last PopulateVictories. Each is
	/// -1 until a pass finds the local civ, and a pass that doesn't find it leaves the old value in
	/// place.
	/// </summary>
	private int excellenceRank = -1;
	private int militaryRank = -1;
	private int technologicRank = -1;
	private int economicRank = -1;
	private int diplomaticRank = -1;
	private int antaranRank = -1;
	
	/// <summary>
	/// Runs the match setup at once so that knownCivs exists before FillCivsData indexes it.
	/// </summary>
	public SWFPathToVictory(string swfPath) : base(swfPath, ScaleModeType.SM_NoScale)
	{
		OnMatchInitialized();
	}
	
	public override void OnMatchInitialized()
	{
		// FillCivsData indexes this array by its loop position, so the length must equal the
		// major-civilization count at the time that method runs.
		knownCivs = new int[Client.GetUniverse().MajorCivilizations.Count()];
				
		var majorCivs = Client.GetUniverse().MajorCivilizations.ToList();
		
		// Every slot starts at -1, the same value FillCivsData stores for a hidden civ.
		for(int i = 0; i < majorCivs.Count; ++i)
		{	
			knownCivs[i] = -1;
		}		
	}
	
	public void SetEndGameMode(bool value)
	{
		CallSWFMethod("SetEndGameMode", value);
	}
	
	/// <summary>
	/// Sends six category lists in this order: excellence, military, technologic, economic,
	/// diplomatic and Antaran. Each list is a struct holding one struct per civ (name, color, logo,
	/// score, isLocal, isAlive, thumbnail), best first. The same civs list is re-sorted for each
	/// category, and each pass records the local civ's position as that category's rank.
	/// </summary>
	public void PopulateVictories(bool isEndGame)
	{
		Civilization local = Client.GetUniverse().GetLocalPlayerCivilization();
		List<MajorCivilization> civs = Client.GetUniverse().MajorCivilizations.ToList();
		// Cleared first because every other Fill method builds in the same FlashString; with no
		// major civs the SWF call still goes out, with nothing appended after the clear.
		FlashString.Clear();
		if (civs.Count > 0)
		{
			MajorCivilization civ = null;
			
			//Excellence
			FlashString.PushStruct();
			// Dead civs sort after living ones and compare equal among themselves, while living
			// civs sort by total score, highest first. List.Sort is unstable, so tied civs can
			// come out in either order, and the local rank among ties may vary.
			civs.Sort(
				(MajorCivilization A, MajorCivilization B) => {
					if(A.IsAlive == false && B.IsAlive == false)
						return 0;
					else if(A.IsAlive == false)
						return 1;
					else if(B.IsAlive == false)
						return -1;
					
					float scoreA = A.GetScore().GetTotalScore();
					float scoreB = B.GetScore().GetTotalScore();
		
					if (scoreA > scoreB)
						return -1;
					else if (scoreA < scoreB)
						return 1;
					
					return 0;
				}
			);
			
			for (int i = 0; i < civs.Count; ++i)
			{
				civ = civs[i];
				
				// A civ is shown if the local civ has a relationship with it, if it is the local
				// civ, or if the game has ended. Hidden civs still send their real score and alive
				// flag, but get the unknown name key, grey color and placeholder images.
				bool known = (local.HasRelationshipWith(civ) || civ.IsLocal() || isEndGame);
				// i is 0-based, so the top entry gives rank 1.
				if(civ.IsLocal() == true)
					excellenceRank = i+1;
				
				FlashString.PushStruct();
				FlashString.Append(known ? civ.Name : "RACE_TYPE_UNKNOWN");
				FlashString.Append(known ? civ.race.color.ToString() : "0x666666");
				FlashString.Append(known ? civ.race.logo : "assets/races/UNKNOWN/logo.png");
				FlashString.Append(civ.GetScore().GetTotalScore());
				FlashString.Append(civ.IsLocal());
				FlashString.Append(civ.IsAlive);
				FlashString.Append(known ? civ.race.thumbnail : "assets/races/UNKNOWN/thumbnail.png");
				FlashString.PopStruct();
			}
			// Every category list ends with an empty string after its last civ struct.
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
			
			//Military
			FlashString.PushStruct();
		
			// Same dead-last ordering as above, but by military score.
			civs.Sort(
				(MajorCivilization A, MajorCivilization B) => {
					if(A.IsAlive == false && B.IsAlive == false)
						return 0;
					else if(A.IsAlive == false)
						return 1;
					else if(B.IsAlive == false)
						return -1;
					
					float scoreA = A.GetScore().GetMilitaryScore();
					float scoreB = B.GetScore().GetMilitaryScore();
						
					if (scoreA > scoreB)
						return -1;
					else if (scoreA < scoreB)
						return 1;
					
					return 0;
				}
			);
			
			for (int i = 0; i < civs.Count; ++i)
			{
				civ = civs[i];
				
				bool known1 = (local.HasRelationshipWith(civ) || civ.IsLocal() || isEndGame);
				if(civ.IsLocal() == true)
					militaryRank = i+1;
				
				FlashString.PushStruct();
				FlashString.Append(known1 ? civ.Name : "RACE_TYPE_UNKNOWN");
				FlashString.Append(known1 ? civ.race.color.ToString() : "0x666666");
				FlashString.Append(known1 ? civ.race.logo : "assets/races/UNKNOWN/logo.png");
				FlashString.Append(civ.GetScore().GetMilitaryScore());
				FlashString.Append(civ.IsLocal());
				FlashString.Append(civ.IsAlive);
				FlashString.Append(known1 ? civ.race.thumbnail : "assets/races/UNKNOWN/thumbnail.png");
				FlashString.PopStruct();
			}
			
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
			
			//Technologic
			FlashString.PushStruct();
					
			// Same ordering, by scientific score; the technologic rank comes from this pass.
			civs.Sort(
				(MajorCivilization A, MajorCivilization B) => {
					if(A.IsAlive == false && B.IsAlive == false)
						return 0;
					else if(A.IsAlive == false)
						return 1;
					else if(B.IsAlive == false)
						return -1;
					
					float scoreA = A.GetScore().GetScientificScore();
					float scoreB = B.GetScore().GetScientificScore();
						
					if (scoreA > scoreB)
						return -1;
					else if (scoreA < scoreB)
						return 1;
					
					return 0;
				}
			);
			
			for (int i = 0; i < civs.Count; ++i)
			{
				civ = civs[i];
				
				bool known2 = (local.HasRelationshipWith(civ) || civ.IsLocal() || isEndGame);
				if(civ.IsLocal() == true)
					technologicRank = i+1;
				
				FlashString.PushStruct();
				FlashString.Append(known2 ? civ.Name : "RACE_TYPE_UNKNOWN");
				FlashString.Append(known2 ? civ.race.color.ToString() : "0x666666");
				FlashString.Append(known2 ? civ.race.logo : "assets/races/UNKNOWN/logo.png");
				FlashString.Append(civ.GetScore().GetScientificScore());
				FlashString.Append(civ.IsLocal());
				FlashString.Append(civ.IsAlive);
				FlashString.Append(known2 ? civ.race.thumbnail : "assets/races/UNKNOWN/thumbnail.png");
				FlashString.PopStruct();
			}
			
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
			
			//Economic
			FlashString.PushStruct();
					
			// Ranks by gdpShare, a fraction that is shown as a percentage below.
			civs.Sort(
				(MajorCivilization A, MajorCivilization B) => {
					if(A.IsAlive == false && B.IsAlive == false)
						return 0;
					else if(A.IsAlive == false)
						return 1;
					else if(B.IsAlive == false)
						return -1;
					
					float scoreA = A.GetScore().gdpShare;
					float scoreB = B.GetScore().gdpShare;
						
					if (scoreA > scoreB)
						return -1;
					else if (scoreA < scoreB)
						return 1;
					
					return 0;
				}
			);
			
			for (int i = 0; i < civs.Count; ++i)
			{
				civ = civs[i];
				bool known3 = (local.HasRelationshipWith(civ) || civ.IsLocal() || isEndGame);
				if(civ.IsLocal() == true)
					economicRank = i+1;
				
				FlashString.PushStruct();
				FlashString.Append(known3 ? civ.Name : "RACE_TYPE_UNKNOWN");
				FlashString.Append(known3 ? civ.race.color.ToString() : "0x666666");
				FlashString.Append(known3 ? civ.race.logo : "assets/races/UNKNOWN/logo.png");
				// Two decimals and a percent sign, so a gdpShare of 0.1234 becomes "12.34%".
				FlashString.Append((civ.GetScore().gdpShare*100).ToString("0.00")+"%");
				FlashString.Append(civ.IsLocal());
				FlashString.Append(civ.IsAlive);
				FlashString.Append(known3 ? civ.race.thumbnail : "assets/races/UNKNOWN/thumbnail.png");
				FlashString.PopStruct();
			}
			
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
			
			//Diplomatic
			FlashString.PushStruct();
					
			// Diplomatic standing adds population and minor-civ votes; for example, a population
			// of 12 plus 3 votes scores 15.
			civs.Sort(
				(MajorCivilization A, MajorCivilization B) => {
					if(A.IsAlive == false && B.IsAlive == false)
						return 0;
					else if(A.IsAlive == false)
						return 1;
					else if(B.IsAlive == false)
						return -1;
					
					float scoreA = A.GetScore().population + A.GetScore().minorCivVotes;
					float scoreB = B.GetScore().population + B.GetScore().minorCivVotes;
						
					if (scoreA > scoreB)
						return -1;
					else if (scoreA < scoreB)
						return 1;
					
					return 0;
				}
			);
			
			for (int i = 0; i < civs.Count; ++i)
			{
				civ = civs[i];
				bool known4 = (local.HasRelationshipWith(civ) || civ.IsLocal() || isEndGame);
				if(civ.IsLocal() == true)
					diplomaticRank = i+1;
				
				FlashString.PushStruct();
				FlashString.Append(known4 ? civ.Name : "RACE_TYPE_UNKNOWN");
				FlashString.Append(known4 ? civ.race.color.ToString() : "0x666666");
				FlashString.Append(known4 ? civ.race.logo : "assets/races/UNKNOWN/logo.png");
				FlashString.Append(civ.GetScore().population + civ.GetScore().minorCivVotes);
				FlashString.Append(civ.IsLocal());
				FlashString.Append(civ.IsAlive);
				FlashString.Append(known4 ? civ.race.thumbnail : "assets/races/UNKNOWN/thumbnail.png");
				FlashString.PopStruct();
			}
			
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
			
			//Antaran
			FlashString.PushStruct();
					
			// Antaran standing adds relic progress and portal progress.
			civs.Sort(
				(MajorCivilization A, MajorCivilization B) => {
					if(A.IsAlive == false && B.IsAlive == false)
						return 0;
					else if(A.IsAlive == false)
						return 1;
					else if(B.IsAlive == false)
						return -1;
					
					float scoreA = A.GetScore().antaranRelicProgress + A.GetScore().antaranPortalProgress;
					float scoreB = B.GetScore().antaranRelicProgress + B.GetScore().antaranPortalProgress;
						
					if (scoreA > scoreB)
						return -1;
					else if (scoreA < scoreB)
						return 1;
					
					return 0;
				}
			);
			
			for (int i = 0; i < civs.Count; ++i)
			{
				civ = civs[i];
				bool known5 = (local.HasRelationshipWith(civ) || civ.IsLocal() || isEndGame);
				if(civ.IsLocal() == true)
					antaranRank = i+1;
				
				FlashString.PushStruct();
				FlashString.Append(known5 ? civ.Name : "RACE_TYPE_UNKNOWN");
				FlashString.Append(known5 ? civ.race.color.ToString() : "0x666666");
				FlashString.Append(known5 ? civ.race.logo : "assets/races/UNKNOWN/logo.png");
				// Progress is scaled by 100 and truncated, then shown over
				// (RELICS_TO_BE_RESEARCHED + 1) * 100. For example, a sum of 2.257 gives 225 as
				// the left-hand number.
				FlashString.Append((int)((civ.GetScore().antaranPortalProgress + civ.GetScore().antaranRelicProgress)*100)+"/"+(AntaranCivilization.RELICS_TO_BE_RESEARCHED+1)*100);
				FlashString.Append(civ.IsLocal());
				FlashString.Append(civ.IsAlive);
				FlashString.Append(known5 ? civ.race.thumbnail : "assets/races/UNKNOWN/thumbnail.png");
				FlashString.PopStruct();
			}
			
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
		}
		
		// A single call carries all six lists.
		CallSWFMethod("FillVictories", FlashString.ToString());
	}
	
	/// <summary>
	/// Undoes the mouse and wheel lock that FillScreen sets.
	/// </summary>
	public void Close()
	{
		GameInput.Get().DisableMouseInput(false);
		GameInput.Get().DisableMouseWheel(false);
	}
	
	/// <summary>
	/// The local civilization's place in each category of the last PopulateVictories, in the order
	/// of its lists.
	/// </summary>
	public void FillVictoryDetails()
	{
		FlashString.Clear();
		// A value of -1 here means no PopulateVictories pass has found the local civ yet.
		FlashString.Append(excellenceRank);
		FlashString.Append(militaryRank);
		FlashString.Append(technologicRank);
		FlashString.Append(economicRank);
		FlashString.Append(diplomaticRank);
		FlashString.Append(antaranRank);
		CallSWFMethod("FillVictoryDetails", FlashString.ToString());
	}

	/// <summary>
	/// One entry per major civilization (name, color, logo, isLocal, isAlive); rivals stay hidden
	/// until met, except in end-game mode. knownCivs gets each shown civilization's color, -1 for
	/// the hidden ones, for the keyboard lighting.
	/// </summary>
	public void FillCivsData(bool isEndGame)
	{
		Civilization local = Client.GetUniverse().GetLocalPlayerCivilization();
		List<MajorCivilization> civs = Client.GetUniverse().MajorCivilizations.ToList();
		FlashString.Clear();
		for (int i = 0; i < civs.Count; ++i)
		{
			MajorCivilization civ = civs[i];
			bool known = local.HasRelationshipWith(civ) || civ.IsLocal() || isEndGame;
			// knownCivs gets the int cast of race.color, while the SWF gets its string form.
			knownCivs[i] = known ? (int)civ.race.color : -1;
			FlashString.PushStruct();
			FlashString.Append(known ? civ.Name : "RACE_TYPE_UNKNOWN");
			FlashString.Append(known ? civ.race.color.ToString() : "0x666666");
			FlashString.Append(known ? civ.race.logo : "assets/races/UNKNOWN/logo.png");
			FlashString.Append(civ.IsLocal());
			FlashString.Append(civ.IsAlive);
			FlashString.PopStruct();
		}
		// Marks the legend as shown; the ADVANCE handler in OnUpdate flips this flag.
		showKnownCivs = true;
		CallSWFMethod("FillCivsData", FlashString.ToString());
	}
	
	/// <summary>
	/// Locks the mouse and wheel, then sends, in order: the remaining-turns label key and count,
	/// the current turn, the two graph-button label keys, and six enabled flags. The flags run
	/// excellence, economic, diplomatic, scientific, military, Antarans, which is not the ranking
	/// order. Last comes the number of turns to the next council election.
	/// </summary>
	public void FillScreen()
	{
		GameInput.Get().DisableMouseInput(true);
		GameInput.Get().DisableMouseWheel(true);
		
		string label = "";
		
		// Turns left before the excellence limit: a limit of 300 at turn 120 gives "180", and the
		// value goes negative once the limit has passed.
		int turnsLeft = Client.GetUniverse().ExcellenceVictoryTurnLimit - Client.GetUniverse().turn;
		label = turnsLeft.ToString();
		FlashString.Clear();
		FlashString.Append("FE_REMAINING_TURNS");
		FlashString.Append(label);
		FlashString.Append(Client.GetUniverse().turn);
		FlashString.Append("FE_VIEW_GRAPH");
		FlashString.Append("FE_HIDE_GRAPH");
		
		Universe universe = Client.GetUniverse();
		FlashString.Append(universe.IsVictoryConditionEnabled(Universe.VictoryType.Excellence));
		FlashString.Append(universe.IsVictoryConditionEnabled(Universe.VictoryType.Economic));
		FlashString.Append(universe.IsVictoryConditionEnabled(Universe.VictoryType.Diplomatic));
		FlashString.Append(universe.IsVictoryConditionEnabled(Universe.VictoryType.Scientific));
		FlashString.Append(universe.IsVictoryConditionEnabled(Universe.VictoryType.Military));
		FlashString.Append(universe.IsVictoryConditionEnabled(Universe.VictoryType.Antarans));
		
		// -1 is sent when diplomatic victory isn't active, or when no council vote has happened
		// yet (lastVoteDate is -1).
		turnsLeft = -1;
		if (universe.IsVictoryConditionActive(Universe.VictoryType.Diplomatic))
		{
			// The count includes one turn beyond the frequency. For example, with a last vote on
			// turn 40, a frequency of 10 and current turn 45, the sum 40 + 10 + 1 - 45 gives 6.
			turnsLeft = universe.galacticCouncil.lastVoteDate;
			if (turnsLeft != -1)
				turnsLeft = turnsLeft + GalacticCouncil.ELECTION_FREQUENCY + 1 - universe.turn;	// calculate remaining turns for next election
		}
		FlashString.Append(turnsLeft);
		
		CallSWFMethod("FillScreen", FlashString.ToString());
	}
	
	/// <summary>
	/// Sends the timeline step, then a struct with one entry per civilization in timelineStats.
	/// Each entry holds the race key, then one struct per recorded turn with raw GDP, population,
	/// colonies, army, warfronts and score; an empty string closes the outer struct.
	/// </summary>
	public void FillTimeLineData()
	{
		FlashString.Clear();
		TimelineManager timelineManager = TimelineManager.Get();
		
		CivStats civStat = null;
		TurnStats turnStat = null;
		
		int numTurns = 0;
		
		FlashString.Append(Client.GetUniverse().timelineStep);
		
		//Iterate over player_statss
		FlashString.PushStruct();
		foreach(string key in timelineManager.current.timelineStats.Keys)
		{
			civStat = timelineManager.current.timelineStats[key];
			FlashString.PushStruct();
			// The dictionary key is resolved to a civilization, and that civilization's race key
			// is what gets sent.
			Civilization civilization = Client.GetUniverse().GetCivilizationByRaceKey(key);
			FlashString.Append(civilization.race.key);
			
			//Iterate through each players stats
			numTurns = civStat.turns.Count;
			for(int j = 0; j < numTurns; ++j)
			{
				turnStat = civStat.turns[j];
				FlashString.PushStruct();
				// gdp_raw and army are truncated to int here, which FillData does not do for army.
				FlashString.Append((int)turnStat.gdp_raw);
				FlashString.Append(turnStat.population);
				FlashString.Append(turnStat.colonies);
				FlashString.Append((int)turnStat.army);
				FlashString.Append(turnStat.warfronts);
				FlashString.Append(turnStat.score);
				FlashString.PopStruct();
			}
			FlashString.PopStruct();
		}
		
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		CallSWFMethod("FillTimeLineData", FlashString.ToString());
	}
	
	/// <summary>
	/// A popup callback: SelectTurn passes the turn to ButtonData as an object, and it is unboxed
	/// to int here. In single-player only, it rewinds the timeline and loads the returned universe;
	/// a null result shows a loading-failed popup instead.
	/// </summary>
	private void backInTime(object turn)
	{
		if(NetworkLayer.Get().IsSinglePlayer())
		{
			Universe u = TimelineManager.Get().Rewind((int)turn);
			if(u != null)
				VelnotoGame.Get().LoadTurn(u);
			else
				UIManager.Get().ShowPopup("LOAD_ERROR", Localization.Get().GetText("FE_LOADING_FAILED"), new ButtonData("POPUP_OK_BUTTON", "OnPopupOk"));
		}
	}
	
	/// <summary>
	/// Does nothing unless the game is single-player and the timeline can rewind to that turn.
	/// Otherwise it asks for confirmation: OK calls backInTime with the turn, and Cancel has no
	/// callback.
	/// </summary>
	public void SelectTurn(int turn)
	{
		if(NetworkLayer.Get().IsSinglePlayer() && TimelineManager.Get().CanRewindTo(turn))
			UIManager.Get().ShowPopup("POPUP_CONFIRMATION_TITLE", Localization.Get().GetText("FE_CONFIRMATION_TIMELINE_TURN_SELECTED"), 
				new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", backInTime, turn), 
				new ButtonData("POPUP_CANCEL_BUTTON", "OnPopupCancel"));
	}
	
	/// <summary>
	/// Same per-civ layout as FillTimeLineData, except that credits replace raw GDP and army is
	/// sent as a float. It also has no timeline step, no outer struct and no trailing empty string.
	/// </summary>
	public void FillData()
	{
		FlashString.Clear();
		TimelineManager timelineManager = TimelineManager.Get();
		
		CivStats civStat = null;
		TurnStats turnStat = null;
		
		int numTurns = 0;
		
		//Iterate over player_statss
		foreach(string key in timelineManager.current.timelineStats.Keys)
		{
			civStat = timelineManager.current.timelineStats[key];
			Civilization civilization = Client.GetUniverse().GetCivilizationByRaceKey(key);
			FlashString.PushStruct();
			FlashString.Append(civilization.race.key);
			
			//Iterate through each players stats
			numTurns = civStat.turns.Count;
			for(int j = 0; j < numTurns; ++j)
			{
				turnStat = civStat.turns[j];
				FlashString.PushStruct();
				FlashString.Append(turnStat.credits);
				FlashString.Append(turnStat.population);
				FlashString.Append(turnStat.colonies);
				FlashString.Append(turnStat.army);
				FlashString.Append(turnStat.warfronts);
				FlashString.Append(turnStat.score);
				FlashString.PopStruct();
			}
			FlashString.PopStruct();
		}
		CallSWFMethod("FillData", FlashString.ToString());
	}
	
	public void OnBtnBackClicked()
	{
		UIManager.Get().GetCurrentState().OnEscape();
	}
	
	public void OnBtnViewGraphClicked(bool value)
	{
		// The graph flag and showKnownCivs are the same field. The keyboard scheme is re-applied
		// after the field changes, and the toggle is then dispatched as a
		// MessageTimelineScreenToggle.
		showKnownCivs = value;
		Owner.ApplyKeyboardSchemeEx();
		VelnotoGame.Get().DispatchMessage(new MessageTimelineScreenToggle(value));
	}
	
	public bool IsValidWidgetKeyToFocus(string key)
	{
		// Only the timeline and exit widgets may take tutorial focus.
		return (key == "stage_view_timeline")||(key == "stage_exit");
	}
	
	public void StartGuidedTutorial(MessageGuidedTutorial msgGuidedTutorial)
	{
		FlashString.Clear();
		// The focus key goes out twice: once on its own, and once inside the struct along with the
		// interaction limit and the localized title and description.
		FlashString.Append(msgGuidedTutorial.widgetToFocusKey);
		FlashString.PushStruct();
		FlashString.Append(msgGuidedTutorial.widgetToFocusKey);
		FlashString.Append(1); // maximum interactions
		FlashString.Append(Localization.Get().GetText(msgGuidedTutorial.keyHelpTitle));
		FlashString.Append(Localization.Get().GetText(msgGuidedTutorial.keyHelpDescription));
		FlashString.PopStruct();
		CallSWFMethod("SetTutorialState", FlashString.ToString());
	}
	
	public void DisableGuidedTutorial()
	{
		CallSWFMethod("DisabledTutorial");
	}
	
	public override void OnUpdate()
	{
		base.OnUpdate();
		
		// Input is handled only when mouse events are accepted, the screen is visible and it is a
		// human player's turn.
		if(AcceptMouseEvents() != SWFMouseButton.NONE)
		{
			if(Visible && VelnotoGame.Get().IsHumanPlayersTurn)
			{
				if(GameInput.Get().OnUCPEvent("SWFPathToVictory::OnUpdate"))
				{
					// The right click leaves the screen; ADVANCE toggles the graph view.
					GameInput.Get().setUCPEventHandled();
					OnBtnBackClicked();
				}
				else if(GameInput.Get().GetNavigationActionDown("ADVANCE"))
					OnBtnViewGraphClicked(!showKnownCivs);
			}

		}
	}
}
