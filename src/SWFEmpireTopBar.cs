/*
 * Drives the empire top bar movie. It packs the local player's credits, research, identity, turn,
 * tradeable resources and fleet support into one grouped string for the SWF method LoadEmpireData,
 * and refreshes all sections or one of them on messages, turns and when the bar is added. Clicks,
 * hotkeys and quick shortcuts all go to On...Click handlers, which check that it is the player's
 * turn, unwind UI states toward UIStateGalaxy and then push or launch the target screen.
 * Visibility combines a gameplay flag with a tutorial flag, and input is blocked by separate
 * tutorial and turn flags. The public getters return credit figures cached by the last refresh.
 */
using Backend;
using Backend.Core;
using Backend.Civilizations;
using Backend.Galaxy;
using Backend.Research;
using System;
using UnityEngine;
using UnityEngine.UI;
using Rewired;

public class SWFEmpireTopBar : SWFMovie
{
    public delegate void ChangeToScreenFunc();

    /// <summary>
    /// Credit figures cached by the credits section of SendEmpireData for the getters below; they
    /// stay zero until the first CREDITS or ALL refresh.
    /// </summary>
    private float income; 
    private float upkeepC; // colonies
    private float upkeepF; // fleets
    private float upkeepD; // diplomacy
    private float upkeepN; // developments
    private float upkeepE; // Espionage
    private float supportF; // fleets
    /// <summary>
    /// Holds CeilToInt of the leaders upkeep, so it is a whole number stored as a float.
    /// </summary>
    private float upkeepL; //Leaders
    /// <summary>
    /// Net fleet upkeep rounded up with CeilToInt; this value, not upkeepF, feeds the displayed
    /// upkeep and the total.
    /// </summary>
    private float netUpkeepF;
    /// <summary>
    /// Truncated sum of income and the upkeep parts, refreshed with the credits section; the int
    /// cast drops the fraction toward zero, so 12.7 becomes 12 and -12.7 becomes -12.
    /// </summary>
    private int total;
    /// <summary>
    /// Recomputed by RefreshInputStatus; while it is set, OnUpdate skips every screen hotkey.
    /// </summary>
    private bool disableHotKeys;
    /// <summary>
    /// Set through SetGuidedTutorialState and read by GetVisibility and OnOptions;
    /// RefreshInputStatus reads the client's own tutorial flag instead.
    /// </summary>
    private bool isGuidedTutorial = false;
    private bool inputDisabledByTutorial = false;
    public bool InputDisabledByTutorial
    {
        get
        {
            return inputDisabledByTutorial;
        }
        set
        {
            inputDisabledByTutorial = value;
            // Each setter recomputes the combined input flags, so inputDisabled and disableHotKeys
            // always reflect both sources.
            RefreshInputStatus();
        }
    }

    private bool inputDisabledByTurn = false;
    public bool InputDisabledByTurn
    {
        get
        {
            return inputDisabledByTurn;
        }
        set
        {
            inputDisabledByTurn = value;
            RefreshInputStatus();
        }
    }

    /// <summary>
    /// Both flags start true, so the bar stays visible until a caller hides it; GetVisibility shows
    /// how they combine.
    /// </summary>
    private bool visibleByGameplay = true;
    private bool visibleByTutorial = true;

    /// <summary>
    /// These values are not bit flags: each section of SendEmpireData tests for equality with its
    /// own value or ALL, so one request refreshes exactly one section or all of them.
    /// </summary>
    public enum DataToUpdate
    {
        CREDITS = 1,
        RESEARCH = 2,
        STAGE = 3,
        TURN = 4,
        RESOURCES = 5,
        FLEET_SUPPORT = 6,
        ALL = 7
    }

    /// <summary>
    /// Exact-fit scaling stretches the movie to fill its target area.
    /// </summary>
    public SWFEmpireTopBar(string swfPath) : base(swfPath, Scaleform.ScaleModeType.SM_ExactFit)
    {
    }

    /// <summary>
    /// inputDisabled, inherited from the base movie, is set when either the tutorial flag or the
    /// turn flag blocks input. Hotkeys follow a different rule: they are blocked by the client's
    /// running guided tutorial or by the turn flag. The tutorial state is read fresh here rather
    /// than from the field, so inputDisabledByTutorial alone leaves hotkeys enabled.
    /// </summary>
    private void RefreshInputStatus()
    {
        bool isGuidedTutorial = Client.Get().IsRunningGuidedTutorial;
        inputDisabled = inputDisabledByTutorial || inputDisabledByTurn;       
        disableHotKeys = isGuidedTutorial || inputDisabledByTurn;
    }

    public override Scaleform.SWFMouseButton InterceptsMouseEvents()
    {
        return Scaleform.SWFMouseButton.LEFT;
    }

    /// <summary>
    /// OnUpdate compares this value with NONE before it handles hotkeys, so returning LEFT keeps
    /// that test passing.
    /// </summary>
    public override Scaleform.SWFMouseButton AcceptMouseEvents()
    {
        return Scaleform.SWFMouseButton.LEFT;
    }

    /// <summary>
    /// Sends a full data refresh and the ship-design config flag to the movie, then fills four
    /// quick-shortcut slots with four actions each. Slots three and four register fleet order
    /// action names with null callbacks. Init runs only after every slot is set up, and OnRemoved
    /// clears the slots again.
    /// </summary>
    public override void OnAdded(UIState byState)
    {
        SendEmpireData(DataToUpdate.ALL);
        CallSWFMethod("HasShipDesign", Client.Config.allowShipDesign);

        GameInput.Get().quickShortcuts.SetupShortcut(QuickShortcuts.Shortcut.One,
                                                     "GALAXY SCREENS ONE",
                                                     new QuickShortcuts.ShortCutAction(OnEmpireClick, GameInput.StrategyActions.EMPIRE_SCREEN.ToString()),
                                                     new QuickShortcuts.ShortCutAction(OnResearchClick, GameInput.StrategyActions.RESEARCH_SCREEN.ToString()),
                                                     new QuickShortcuts.ShortCutAction(OnRacesClick, GameInput.StrategyActions.RACES_SCREEN.ToString()),
                                                     new QuickShortcuts.ShortCutAction(OnEspionageClick, "ESPIONAGE_SCREEN"));

        GameInput.Get().quickShortcuts.SetupShortcut(QuickShortcuts.Shortcut.Two,
                                                     "GALAXY SCREENS TWO",
                                                     new QuickShortcuts.ShortCutAction(OnShipDesignClicked, "BLUEPRINTS_SCREEN"),
                                                     new QuickShortcuts.ShortCutAction(OnPlanetsClick, GameInput.StrategyActions.PLANETS_SCREEN.ToString()),
                                                     new QuickShortcuts.ShortCutAction(OnFleetsClick, GameInput.StrategyActions.FLEET_SCREEN.ToString()),
                                                     new QuickShortcuts.ShortCutAction(OnPathToVictoryClick, GameInput.StrategyActions.PATH_TO_VICTORY_SCREEN.ToString()));
        
        GameInput.Get().quickShortcuts.SetupShortcut(QuickShortcuts.Shortcut.Three,
                                                     "FLEETS ORDERS",
                                                     new QuickShortcuts.ShortCutAction(null, GameInput.StrategyActions.FLEET_ACTION_ATTACK.ToString()),
                                                     new QuickShortcuts.ShortCutAction(null, GameInput.StrategyActions.FLEET_ACTION_GUARD.ToString()),
                                                     new QuickShortcuts.ShortCutAction(null, GameInput.StrategyActions.FLEET_ACTION_EXPLORE.ToString()),
                                                     new QuickShortcuts.ShortCutAction(null, GameInput.StrategyActions.FLEET_ACTION_COLONIZE.ToString()));

        GameInput.Get().quickShortcuts.SetupShortcut(QuickShortcuts.Shortcut.Four,
                                                    "FLEETS ORDERS",
                                                    new QuickShortcuts.ShortCutAction(null, GameInput.StrategyActions.FLEET_ACTION_UPGRADE.ToString()),
                                                    new QuickShortcuts.ShortCutAction(null, GameInput.StrategyActions.FLEET_ACTION_SLEEP.ToString()),
                                                    new QuickShortcuts.ShortCutAction(null, GameInput.StrategyActions.FLEET_ACTION_SKIP.ToString()),
                                                    new QuickShortcuts.ShortCutAction(null, GameInput.StrategyActions.FLEET_ACTION_SCRAP.ToString()));                                                  
        GameInput.Get().quickShortcuts.Init();
    }

    /// <summary>
    /// Clears the shortcuts installed in OnAdded so they are gone once the bar is removed.
    /// </summary>
    public override void OnRemoved(UIState byState)
    {
        base.OnRemoved(byState);
        GameInput.Get().quickShortcuts.CleanAll();
    }

    /// <summary>
    /// Changes only the field used for visibility and by OnOptions; the input flags are not
    /// recomputed here.
    /// </summary>
    public void SetGuidedTutorialState(bool newState)
    {
        isGuidedTutorial = newState;
        RefreshVisibility();
    }

    /// <summary>
    /// Exact, case-sensitive match against the eight widget keys; any other string, including null,
    /// returns false.
    /// </summary>
    public bool IsValidKeyToFocus(string key)
    {
        return key == "Empire" ||
               key == "Research" ||
               key == "Espionage" ||
               key == "ShipDesign" ||
               key == "Races" ||
               key == "PathToVictory" ||
               key == "Planets" ||
               key == "Fleets";       
    }

    /// <summary>
    /// Sends the focus key, then a struct that repeats the key with the value 1 and the localized
    /// help title and description, to the SWF method SetTutorialState. FlashString is shared across
    /// calls, so it is cleared first.
    /// </summary>
    public void StartGuidedTutorial(MessageGuidedTutorial msgGuidedTutorial)
    {
        FlashString.Clear();
        FlashString.Append(msgGuidedTutorial.widgetToFocusKey);
        FlashString.PushStruct();
        FlashString.Append(msgGuidedTutorial.widgetToFocusKey);
        FlashString.Append(1);
        FlashString.Append(Localization.Get().GetText(msgGuidedTutorial.keyHelpTitle));
        FlashString.Append(Localization.Get().GetText(msgGuidedTutorial.keyHelpDescription));
        FlashString.PopStruct();
        CallSWFMethod("SetTutorialState", FlashString.ToString());
    }

    public void DisableGuidedTutorial()
    {
        CallSWFMethod("DisabledTutorial");
    }

    public void SetVisibleByGameplay(bool newState)
    {
        visibleByGameplay = newState;
        RefreshVisibility();
    }

    public void SetVisibleByTutorial(bool newState)
    {
        visibleByTutorial = newState;
        RefreshVisibility();
    }

    /// <summary>
    /// Gameplay must allow the bar, and the tutorial flag counts only while a guided tutorial runs.
    /// Example: gameplay true, tutorial running and visibleByTutorial false gives hidden; with no
    /// tutorial running the result is visible whatever visibleByTutorial holds.
    /// </summary>
    private bool GetVisibility()
    {
        return visibleByGameplay && (!isGuidedTutorial || visibleByTutorial);
    }

    /// <summary>
    /// Writes base.Visible directly, because the overridden setter would route back into
    /// SetVisibleByGameplay. The SWF OnAdded method is called only on a change from hidden to
    /// visible, so the movie reinitializes once each time the bar reappears.
    /// </summary>
    private void RefreshVisibility()
    {
        bool oldVisibility = Visible;
        base.Visible = GetVisibility();
        if (!oldVisibility && Visible)
            CallSWFMethod("OnAdded");
    }

    /// <summary>
    /// Maps each update identifier to one section of SendEmpireData; any other identifier is
    /// ignored.
    /// </summary>
    public override void OnMessage(Message message)
    {
        if (message.identifier == "UpdateEmpireData")
        {
            SendEmpireData(DataToUpdate.ALL);
        }
        else if (message.identifier == "UpdateEmpireCredits")
        {
            SendEmpireData(DataToUpdate.CREDITS);
        }
        else if (message.identifier == "UpdateEmpireResearch")
        {
            SendEmpireData(DataToUpdate.RESEARCH);
        }
        else if (message.identifier == "UpdateEmpireStage")
        {
            SendEmpireData(DataToUpdate.STAGE);
        }
        else if (message.identifier == "UpdateEmpireTurn")
        {
            SendEmpireData(DataToUpdate.TURN);
        }
        else if (message.identifier == "UpdateResources")
        {
            SendEmpireData(DataToUpdate.RESOURCES);
        }
    }

    /// <summary>
    /// Builds one FlashString for LoadEmpireData: a leading tutorial flag, then six structs in a
    /// fixed order (credits, research, stage, turn, resources, fleet support), then sandbox mode
    /// and the security level. Every struct is pushed and popped even when its section is skipped,
    /// so the movie receives six groups in the same positions, and a skipped section arrives empty.
    /// </summary>
    public void SendEmpireData(DataToUpdate toUpdate)
    {
        MajorCivilization player = Client.GetUniverse().GetLocalPlayerCivilization() as MajorCivilization;
        // Only a MajorCivilization can feed the bar; a missing local civilization or one of
        // another type throws here before anything is sent.
        if (player == null)
        { 
            throw new System.InvalidOperationException("There is no local player civilization!");
        }

        FlashString.Clear();
        FlashString.Append(Client.Get().IsRunningGuidedTutorial);
        FlashString.PushStruct();


        if (toUpdate == DataToUpdate.CREDITS || toUpdate == DataToUpdate.ALL)
        {
            this.income = player.CalculateTotalIncome();
            this.upkeepC = player.CalculateColonyUpKeep() + player.CalculateColonyLogisticsCost();
            this.upkeepF = player.CalculateTotalFleetSupportCost();
            this.upkeepD = player.diplomacy.GetCreditsUpkeep();
            this.upkeepN = player.CalculateNodeDevelopmentUpKeep(true) + player.CalculateStarbaseLogisticsCost(0);
            this.upkeepE = player.CalculateAgentUpkeep();
            this.supportF = player.CalculateFleetSupport(true);
            this.upkeepL = Mathf.CeilToInt(player.CalculateTotalLeadersUpkeep());

            this.netUpkeepF = Mathf.CeilToInt(player.CalculateNetFleetUpkeep(0f));

            // upkeepF is stored for GetFleetUpkeep but left out of this sum; the net fleet upkeep
            // stands in for fleet costs in both the total and the displayed upkeep.
            total = (int)(this.income + this.upkeepC + this.netUpkeepF + this.upkeepN + this.upkeepD + this.upkeepE + this.upkeepL);

            // Credits struct: whole credits, raw income, then all upkeep parts summed and rounded
            // up, so a sum of 12.3 shows as 13 and -12.3 as -12.
            FlashString.Append((int)(player.billionCredits));
            FlashString.Append(income);
            FlashString.Append(Mathf.CeilToInt(this.upkeepC + this.netUpkeepF + this.upkeepD + this.upkeepN + this.upkeepE + this.upkeepL));
        }

        FlashString.PopStruct();
        FlashString.PushStruct();
        
        if (toUpdate == DataToUpdate.RESEARCH || toUpdate == DataToUpdate.ALL)
        {
            float research = player.CalculateResearchPoints() + player.diplomacy.GetResearchTreatyIncome();

            float investigationProgress = 0f;
            float investigationPredictionProgress = 0f;
            string tech_icon = string.Empty;
            string tech_full_name = string.Empty;
            string tech_key = String.Empty;
            // 10000 is the ETA sent when nothing is being researched or when the current tech's
            // node is already complete.
            int eta = 10000;

            // Tech data is filled in only for an active, unfinished tech; otherwise the research
            // rate goes out with zero progress and empty strings.
            if (player.HasActiveResearch && !player.research.FindTreeNode(player.research.CurrentResearch).IsComplete(player.universe))
            {
                Technology tech = player.research.CurrentResearch;
                if (tech != null)
                {
                    eta = player.GetTechResearchETA(tech);
                    investigationProgress = player.GetTechCurrentProgress(tech);
                    investigationPredictionProgress = player.GetTechProjectedProgress(tech);

                    // A future tech reports an ETA of -1 and full progress in place of its
                    // computed values.
                    if (tech.isFutureTech)
                    {
                        eta = -1;
                        investigationProgress = 1;
                        investigationPredictionProgress = 1;
                    }

                    tech_icon = tech.icon;
                    tech_full_name = "UPPER:" + player.research.GetCurrentResearchName();
                    tech_key = tech.key;
                }
            }

            FlashString.Append(research);
            FlashString.Append(investigationProgress);
            FlashString.Append(investigationPredictionProgress);
            FlashString.Append(tech_icon); // tech icon
            FlashString.Append(eta); // tech ETA
            FlashString.Append(tech_full_name); // tech name
            FlashString.Append(tech_key); // techKey

            // Sent as a separate SWF call while FlashString is still being built; the button is
            // enabled once at least one blueprint is known.
            CallSWFMethod("SetShipDesignButtonEnabled", player.knownBlueprints.Count > 0);
        }

        FlashString.PopStruct();
        FlashString.PushStruct();
        
        if (toUpdate == DataToUpdate.STAGE || toUpdate == DataToUpdate.ALL)
        {
            FlashString.Append(player.race.iconIndexInUI);
            FlashString.Append(player.Name);
            FlashString.Append(player.Government.name);
            FlashString.Append(String.Empty);
        }

        FlashString.PopStruct();
        FlashString.PushStruct();

        if (toUpdate == DataToUpdate.TURN || toUpdate == DataToUpdate.ALL)
        {
            FlashString.Append(player.universe.turn);
            FlashString.Append(player.universe.CurrentYear);
        }
        FlashString.PopStruct();
        FlashString.PushStruct();

        if (toUpdate == DataToUpdate.RESOURCES || toUpdate == DataToUpdate.ALL)
        {
            // All tradeable resources the player has
            PlanetaryResourceType[] all;
            SerializedData<PlanetaryResourceType>.ToArray(out all);

            // Reads the base Civilization from Client rather than using the cast player above.
            Civilization local = Client.GetLocalPlayerCivilization ();

            // Sums counts over tradeable types only. Example: tradeable counts of 3 and 0 plus one
            // untradeable type give 3. Skipping zero counts leaves the sum unchanged.
            int total_resources = 0;
            for(int i = 0; i < all.Length; ++i) 
            {
                if (all[i].isTradeable == false)
                    continue; // skipping untradeable resources

                int amount = local.GetTradeableResourceCount(all[i]);
                if (amount == 0)
                    continue; // skipping resources of amount 0

                total_resources += amount;
            }
                
            FlashString.Append(total_resources);
        }
        FlashString.PopStruct();
        FlashString.PushStruct();

        if (toUpdate == DataToUpdate.FLEET_SUPPORT || toUpdate == DataToUpdate.ALL)
        {
            // Fleet support struct: support capacity, then total support cost. It is filled only
            // for FLEET_SUPPORT or ALL.
            Civilization player1 = Client.GetLocalPlayerCivilization();
            FlashString.Append(player1.CalculateFleetSupport(true));
            FlashString.Append(player1.CalculateTotalFleetSupportCost());
        }

        FlashString.PopStruct();

        // Trailing values outside any struct: the sandbox flag and the security rating, which
        // GetSecurityLevel maps to a level from 0 to 5.
        FlashString.Append(Client.GetUniverse().IsSandboxMode);
        FlashString.Append(GetSecurityLevel(player.GetEmpireSecurity()));
        CallSWFMethod("LoadEmpireData", FlashString.ToString());
    }

    /// <summary>
    /// Notifies UIManager of the screen change before running the handler.
    /// </summary>
    public void ChangeToScreen(ChangeToScreenFunc func)
    {
        UIManager.Get().OnScreenChanged();
        func();
    }

    /// <summary>
    /// Shortcuts are updated on every frame the bar is visible, whether or not the hotkey gate
    /// below passes.
    /// </summary>
    public override void OnUpdate()
    {
        base.OnUpdate();

        if (Visible)
            GameInput.Get().quickShortcuts.ManualUpdate();

        // Hotkeys need a screen that can change, a visible bar, mouse acceptance and no hotkey
        // block. The else-if chain opens at most one screen per frame and checks from top to
        // bottom, so Empire wins if two actions fire together. START opens options only when the
        // last controller was a joystick. The espionage, leaders and ship-design keys are raw key
        // codes from user settings, defaulting to F4, F5 and F6.
        if (UIManager.Get().CanChangeScreen() && Visible && AcceptMouseEvents() != Scaleform.SWFMouseButton.NONE && !disableHotKeys)
        {
            if (GameInput.Get().GetActionDown(GameInput.StrategyActions.EMPIRE_SCREEN))
                ChangeToScreen(OnEmpireClick);
            else if (GameInput.Get().GetActionDown(GameInput.StrategyActions.FLEET_SCREEN))
                ChangeToScreen(OnFleetsClick);
            else if (GameInput.Get().GetActionDown(GameInput.StrategyActions.RESEARCH_SCREEN))
                ChangeToScreen(OnResearchClick);
            else if (GameInput.Get().GetActionDown(GameInput.StrategyActions.RACES_SCREEN))
                ChangeToScreen(OnRacesClick);
            else if (GameInput.Get().GetActionDown(GameInput.StrategyActions.PLANETS_SCREEN))
                ChangeToScreen(OnPlanetsClick);
			else if (GameInput.Get().GetActionDown(GameInput.StrategyActions.PATH_TO_VICTORY_SCREEN))
				ChangeToScreen(OnPathToVictoryClick);
            else if (GameInput.Get().GetActionDown(GameInput.StrategyActions.OPTIONS_SCREEN))
                ChangeToScreen(() => { OnOptions(true); });
            else if (GameInput.Get().lastControllerType == ControllerType.Joystick &&
                     GameInput.Get().GetActionDown("START"))
                ChangeToScreen(() => { OnOptions(true); });
            else if (GameInput.Get().GetActionDown("QUICK_SAVE"))
                ChangeToScreen(OnSaveClicked);
            else if (Input.GetKeyDown((KeyCode)UserSettings.GetSettings(UserSettings.Type.UCP).GetInt("ESPIONAGE_SCREEN", (int)KeyCode.F4)))
                ChangeToScreen(OnEspionageClick);
            else if (Input.GetKeyDown((KeyCode)UserSettings.GetSettings(UserSettings.Type.UCP).GetInt("LEADERS_SCREEN", (int)KeyCode.F5)))
                ChangeToScreen(OnLeadersClick);
            else if (Input.GetKeyDown((KeyCode)UserSettings.GetSettings(UserSettings.Type.UCP).GetInt("SHIP_DESIGN_SCREEN", (int)KeyCode.F6)))
                ChangeToScreen(OnShipDesignClicked);            
        }
    }

    /// <summary>
    /// Works as a toggle. Whether empire management was current is recorded before unwinding,
    /// because OnEscape changes the current state. Every state above the galaxy is escaped and
    /// fleets are deselected; the screen is pushed only if it was not already open, so a second
    /// press just returns to the galaxy.
    /// </summary>
    public void OnEmpireClick()
    {
        if (!IsPlayerTurn())
            return;
        
        AudioManager.Ref.Play("EMPIRE_BAR");
        UIState startedUIState = UIManager.Get().GetCurrentState();
        bool is_in_management_scr = startedUIState.GetType() == typeof(UIStateEmpireManagement);
        while (UIManager.Get().GetCurrentState().GetType() != typeof(UIStateGalaxy))
            UIManager.Get().GetCurrentState().OnEscape();

        VisualFleet.RequestUnselectAllVisualFleets();
        if (!is_in_management_scr)
            UIManager.Get().PushState<UIStateEmpireManagement>();
    }

    /// <summary>
    /// Does nothing in combat, in the audience UI or in the audience stage, though the sound has
    /// already played. Unlike the empire handler it escapes only one state, then launches the
    /// diplomacy stage unless diplomacy was already current.
    /// </summary>
    public void OnRacesClick()
    {
        if (!IsPlayerTurn())
            return;
        
        AudioManager.Ref.Play("EMPIRE_BAR");

        if (UIManager.Get().GetCurrentState() is UIStateCombat)
            return;

        if (UIManager.Get().GetCurrentState() is UIStateAudience)
            return;

        if (GameStage.Ref.CurrentStage is StageAudienceView)
            return;


        UIState startedUIState = UIManager.Get().GetCurrentState();
        bool is_diplomacy_scr = startedUIState.GetType() == typeof(UIStateDiplomacy);
        if (UIManager.Get().GetCurrentState().GetType() != typeof(UIStateGalaxy))
            UIManager.Get().GetCurrentState().OnEscape();

        VisualFleet.RequestUnselectAllVisualFleets();
        if (!is_diplomacy_scr)
        {
            GameStage.Ref.SetCurrent<StageDiplomacyView>();
            GameStage.Ref.GetStage<StageDiplomacyView>().Launch();
        }
    }

	/// <summary>
	/// If espionage is already current, nothing happens, not even the sound. Otherwise every state
	/// above the galaxy is escaped and espionage is pushed. Fleets are not deselected here.
	/// </summary>
	public void OnEspionageClick()
	{
        if (!IsPlayerTurn())
            return;
        
        if (UIManager.Get().GetCurrentState() is UIStateCombat)
            return;

        UIState startedUIState = UIManager.Get().GetCurrentState();
		bool is_espionage_scr = startedUIState.GetType() == typeof(UIStateEspionage);
		if (!is_espionage_scr) 
		{
			AudioManager.Ref.Play("EMPIRE_BAR");
			while(UIManager.Get().GetCurrentState().GetType() != typeof(UIStateGalaxy))
				UIManager.Get().GetCurrentState().OnEscape();

			UIManager.Get().PushState<UIStateEspionage>();
		}
	}

	/// <summary>
	/// Same flow as espionage, for the leaders screen: no toggle, no fleet deselection, and blocked
	/// during combat.
	/// </summary>
	public void OnLeadersClick()
	{
        if (!IsPlayerTurn())
            return;
        
        if (UIManager.Get().GetCurrentState() is UIStateCombat)
            return;

        UIState startedUIState = UIManager.Get().GetCurrentState();
		bool is_leaders_scr = startedUIState.GetType() == typeof(UIStateLeaders);
		if (!is_leaders_scr) 
		{
			AudioManager.Ref.Play("EMPIRE_BAR");
			while(UIManager.Get().GetCurrentState().GetType() != typeof(UIStateGalaxy))
				UIManager.Get().GetCurrentState().OnEscape();
			
			UIManager.Get().PushState<UIStateLeaders>();
		}
	}

    /// <summary>
    /// Escapes one state and deselects fleets, then launches the research stage unless research was
    /// already current.
    /// </summary>
    public void OnResearchClick()
    {
        if (!IsPlayerTurn())
            return;

        AudioManager.Ref.Play("EMPIRE_BAR");

        if (UIManager.Get().GetCurrentState() is UIStateCombat)
            return;

        UIState startedUIState = UIManager.Get().GetCurrentState();
        bool is_research_scr = startedUIState.GetType() == typeof(UIStateResearch);
        if (UIManager.Get().GetCurrentState().GetType() != typeof(UIStateGalaxy))
            UIManager.Get().GetCurrentState().OnEscape();

        VisualFleet.RequestUnselectAllVisualFleets();
        if (!is_research_scr)
        {

            GameStage.Ref.SetCurrent<StageResearchView>();

            Civilization local_civ = Client.GetUniverse().GetLocalPlayerCivilization();
            Technology current_tech = local_civ.research.CurrentResearch;
            // Picks the mode: with no current tech or an unfinished one, investigation opens. A
            // finished tech with available branches opens branch selection for that tech's key. A
            // finished tech without branches falls back to investigation.
            if (current_tech == null || !local_civ.research.FindTreeNode(current_tech).IsComplete(local_civ.universe))
            {
                GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_INVESTIGATION, string.Empty, -1);
            }
            else if (Client.GetLocalPlayerCivilization().research.GetAvailableBranches(current_tech).Count > 0)
            {
                GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_SELECT_BRANCH, current_tech.key, -1);
            }
            else
            {
                GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_INVESTIGATION, string.Empty, -1);                
            }
        }
    }

    /// <summary>
    /// Toggle in the same way as OnEmpireClick, for fleet management.
    /// </summary>
    public void OnFleetsClick()
    {
        if (!IsPlayerTurn())
            return;
        
        AudioManager.Ref.Play("EMPIRE_BAR");
        UIState startedUIState = UIManager.Get().GetCurrentState();
        bool is_fleet_management_scr = startedUIState.GetType() == typeof(UIStateFleetManagement);
        while (UIManager.Get().GetCurrentState().GetType() != typeof(UIStateGalaxy))
            UIManager.Get().GetCurrentState().OnEscape();

        VisualFleet.RequestUnselectAllVisualFleets();
        if (!is_fleet_management_scr)
            UIManager.Get().PushState<UIStateFleetManagement>();
    }

    public void OnColoniesClick()
    {
        if (!IsPlayerTurn())
            return;
    }

    /// <summary>
    /// Toggle in the same way as OnEmpireClick, for the known planets screen.
    /// </summary>
    public void OnPlanetsClick()
    {
        if (!IsPlayerTurn())
            return;
        
        AudioManager.Ref.Play("EMPIRE_BAR");
        UIState startedUIState = UIManager.Get().GetCurrentState();
        bool is_known_planets_scr = startedUIState.GetType() == typeof(UIStateKnownPlanets);
        while (UIManager.Get().GetCurrentState().GetType() != typeof(UIStateGalaxy))
            UIManager.Get().GetCurrentState().OnEscape();

        VisualFleet.RequestUnselectAllVisualFleets();
        if (!is_known_planets_scr)
            UIManager.Get().PushState<UIStateKnownPlanets>();
    }

	public void OnPathToVictoryClick()
	{
        if (!IsPlayerTurn())
            return;

		AudioManager.Ref.Play("EMPIRE_BAR");
		DoOpenPathToVictoryScreen();
	}

    /// <summary>
    /// Static, so callers without a bar instance can open the screen; it skips the turn check and
    /// the sound. When the screen is already current it returns before unwinding anything.
    /// </summary>
    public static void DoOpenPathToVictoryScreen()
    {
        bool is_path_to_victory_scr = UIManager.Get().GetCurrentState().GetType() == typeof(UIStatePathToVictory);
        if (is_path_to_victory_scr)
            return;

        while (UIManager.Get().GetCurrentState().GetType() != typeof(UIStateGalaxy))
            UIManager.Get().GetCurrentState().OnEscape();

        VisualFleet.RequestUnselectAllVisualFleets();
        UIManager.Get().PushState<UIStatePathToVictory>();
    }


    /// <summary>
    /// Escapes one state and pushes the time-lapse state without checking whether it is already
    /// open.
    /// </summary>
    public void OnTimelineClicked()
    {
        if (!IsPlayerTurn())
            return;

        AudioManager.Ref.Play("EMPIRE_BAR");
        if (UIManager.Get().GetCurrentState().GetType() != typeof(UIStateGalaxy))
            UIManager.Get().GetCurrentState().OnEscape();

        VisualFleet.RequestUnselectAllVisualFleets();
        UIManager.Get().PushState<UIStateTimeLapse>();
    }

    /// <summary>
    /// Escapes one state, then launches the blueprint stage unless blueprint management was already
    /// current.
    /// </summary>
    public void OnShipDesignClicked()
    {
        if (!IsPlayerTurn())
            return;
        
        AudioManager.Ref.Play("EMPIRE_BAR");
        UIState startedUIState = UIManager.Get().GetCurrentState();
        bool is_ship_design_scr = startedUIState.GetType() == typeof(UIStateShipBlueprintManagement);
        if (UIManager.Get().GetCurrentState().GetType() != typeof(UIStateGalaxy))
            UIManager.Get().GetCurrentState().OnEscape();

        VisualFleet.RequestUnselectAllVisualFleets();
        if (!is_ship_design_scr)
        {
            GameStage.Ref.SetCurrent<StageShipBlueprintView>();
            GameStage.Ref.GetStage<StageShipBlueprintView>().Launch();
        }
    }

    public void OnNotificationHistoryClicked()
    {
    }

    /// <summary>
    /// OnOptions runs first and does its own turn check; it unwinds to the galaxy and normally
    /// pushes options. openSaveScr therefore checks the state left after that, not the one active
    /// when the click arrived. The inGameSave state is pushed before ClearUntil is called on it,
    /// and the real save state goes on top afterwards.
    /// </summary>
    public void OnSaveClicked()
    {
        OnOptions(true);
        if (!IsPlayerTurn())
            return;
        
        AudioManager.Ref.Play("EMPIRE_BAR");
        bool openSaveScr = !(UIManager.Get().GetCurrentState().GetType() == typeof(UIStateInGameSave));

        if (openSaveScr)
        {
            UIManager.Get().PushState(new UIState("inGameSave"));
            // Clean all the stack, except for the options screen
            UIManager.Get().GetCurrentState().ClearUntil<UIStateInGameOptions>(true);
            UIManager.Get().PushState<UIStateInGameSave>();
        }
    }

    /// <summary>
    /// Toggle for in-game options: every state above the galaxy is escaped, and options are pushed
    /// only if they were not already current. Fleet selection is kept while the guided tutorial
    /// field is set.
    /// </summary>
    public void OnOptions(bool options)
    {
        if(!IsPlayerTurn())
            return;

        AudioManager.Ref.Play("EMPIRE_BAR");
        UIState startedUIState = UIManager.Get().GetCurrentState();
        bool is_options_scr = startedUIState.GetType() == typeof(UIStateInGameOptions);

        // Return to UIStateGalaxy
        while (UIManager.Get().GetCurrentState().GetType() != typeof(UIStateGalaxy))
            UIManager.Get().GetCurrentState().OnEscape();

        if (!isGuidedTutorial)
        {
            VisualFleet.RequestUnselectAllVisualFleets();
        }
        if (!is_options_scr)
            UIManager.Get().PushState<UIStateInGameOptions>();
    }

    public void OnResearchBarClick()
    {
        // Returns early when it is not the player's turn, so the rest only runs on the player's
        // turn.
        if (!IsPlayerTurn())
            return;
        
        AudioManager.Ref.Play("EMPIRE_BAR");
        // Reacts only from the galaxy view stage and only when research is set; it then escapes
        // one state and opens the tech tree. The sound plays even when these checks stop it.
        if (!(GameStage.Ref.CurrentStage is StageGalaxyView))
            return;

        if (Client.GetLocalPlayerCivilization().research.CurrentResearch != null)
        {
            if (UIManager.Get().GetCurrentState().GetType() != typeof(UIStateGalaxy))
                UIManager.Get().GetCurrentState().OnEscape();

            GameStage.Ref.SetCurrent<StageResearchView>();
            GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_TECHTREE, string.Empty, -1);
        }
            
    }

    public bool IsPlayerTurn()
    {
        return Client.Get().IsPlayerTurn();
    }

    public override void OnShowTooltip(string tooltip, params object[] additionalData)
    {
        // Tooltip text is generated for the local civilization with any extra data and is shown
        // against this movie.
        UIManager.Get().ShowTooltip(TooltipGenerator.Get().GetTooltip(tooltip, Client.GetUniverse().GetLocalPlayerCivilization(), additionalData), this);
    }

    /// <summary>
    /// A new turn refreshes every section.
    /// </summary>
    public void OnTurn()
    {
        SendEmpireData(DataToUpdate.ALL);
    }

    public void StageEnabled()
    {
        SendEmpireData(DataToUpdate.STAGE);
    }
	
	public bool ShowMoneyTooltip()
	{
		return false;
	}

    /// <summary>
    /// These getters return values cached by the last credits refresh, not live figures.
    /// </summary>
    public float GetIncome()
    {
        return income;
    }
    public float GetFleetUpkeep()
    {
        return upkeepF;
    }
    public float GetFleetSupport()
    {
        return supportF;
    }

    public float GetNetFleetUpkeep()
    {
        return netUpkeepF;
    }

    public float GetColoniesUpkeep()
    {
        return upkeepC;
    }

    public float GetDiplomacyUpkeep()
    {
        return upkeepD;
    }

    public float GetTotal()
    {
        return total;
    }

    public float GetDevelopmentUpkeep()
    {
        return upkeepN;
    }

    /// <summary>
    /// Sorts a rating into levels 0 to 5 using half-open ranges: exactly 0 gives 0, exactly 0.2
    /// gives 2, 0.5 gives 3, and 0.8 or more gives 5. Negative ratings fall into level 1.
    /// </summary>
    public int GetSecurityLevel(float rating)
    {
        if(rating == 0)
            return 0;
        if(rating < 0.2f)
            return 1;
        if(rating < 0.4f)
            return 2;
        if(rating < 0.6f)
            return 3;
        if(rating < 0.8f)
            return 4;
        return 5;
    }

    public float GetLeadersUpkeep()
    {
        return upkeepL;
    }

    /// <summary>
    /// Setting Visible from outside changes only the gameplay flag, so a guided tutorial can still
    /// keep the bar hidden; reading it returns the combined result.
    /// </summary>
    public override bool Visible
    {
        get
        {
            return base.Visible;
        }
        set
        {
            SetVisibleByGameplay(value);
        }
    }

}
