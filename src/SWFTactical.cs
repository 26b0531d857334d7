/*
 * Drives the tactical battle HUD shown in a Scaleform movie. Outgoing data (battle summary,
 * selected squadron, weapon and special buttons, formations, notifications, cinematic target
 * panel) is serialized into the shared FlashString buffer and pushed with CallSWFMethod. Incoming
 * button and shortcut callbacks become either controller calls on stv.tacticalController or
 * ActionTacticalUserOrder messages sent through Client. initialize must run first to send static
 * lists and bind shortcuts. After that, OnUpdate polls every frame, and RefreshUCP rebuilds the
 * selection panel only after Refresh has raised a flag. The weaponsData and specialsData
 * dictionaries keep the last values sent, so per-frame updates resend only the buttons that
 * changed.
 */
using Backend;
using Backend.Core;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Tactical;
using Scaleform;
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

/// <summary>
/// Button and update handlers dereference stv without checking it, so stv must be assigned before
/// the movie can call into this object. Only OnUpdate guards against a null stv.
/// </summary>
public class SWFTactical : SWFMovie
{
    /// <summary>
    /// Holds the cached display state of one weapon slot or special module button. Change detection
    /// compares only autocast, cooldown, currentCooldown and currentQty.
    /// </summary>
    public class WeaponData
    {
        public string key;
        public string icon;
        public int currentQty, maxQty;
        public float cooldown, currentCooldown;
        public bool autocast;
        public bool enabled;
        public string description;
        public bool singular;
        public string specialType;
        public bool isUsable;

        /// <summary>
        /// The constructor does not call Clear, so a new instance starts with C# defaults: null
        /// strings, false flags (enabled and isUsable included) and zero numbers. Clear sets
        /// different values.
        /// </summary>
        public WeaponData()
        {
        }

        /// <summary>
        /// Resets the instance to an empty but enabled and usable button, with currentCooldown set
        /// to float.MaxValue instead of zero.
        /// </summary>
        public void Clear()
        {
            this.key = string.Empty;
            this.icon = string.Empty;
            this.currentQty = this.maxQty = 0;
            this.cooldown = 0f;
            this.currentCooldown = float.MaxValue;
            this.autocast = false;
            this.enabled = true;
            this.singular = false;
            this.specialType = string.Empty;
            this.isUsable = true;
        }
    }

    /// <summary>
    /// Snapshot of one selected ship for the multi-squadron HUD list. It is a struct, so the copies
    /// stored in selectedShips do not follow later changes to the ship.
    /// </summary>
    public struct ShipData
    {
        public int ID;
        public string icon;
        public float shieldHp, hullHp;
        public string blueprintName;
        public string hullName;
        public string flagType;

        /// <summary>
        /// Uses -1 for the ID and both integrity values to mark an empty entry.
        /// </summary>
        public void Clear()
        {
            this.ID = -1;
            this.icon = string.Empty;
            this.shieldHp = -1;
            this.hullHp = -1;
            this.blueprintName = string.Empty;
            this.hullName = string.Empty;
            this.flagType = string.Empty;
        }
    }

    /// <summary>
    /// Keyed by the weapon's position in the first selected ship's weapons list.
    /// FillWeaponDictionary rebuilds it and WeaponsUpdate diffs against it.
    /// </summary>
    private Dictionary<int, WeaponData> weaponsData = new Dictionary<int, WeaponData>();
    /// <summary>
    /// Keyed by module key, so the same special on several selected ships shares one button entry.
    /// </summary>
    private Dictionary<string, WeaponData> specialsData = new Dictionary<string, WeaponData>();
    /// <summary>
    /// Maps squadron ID to the selected ships of that squadron. FillSelectedSquadronInfo fills it
    /// and the multi-squadron branch of FillSquadronInfo serializes it.
    /// </summary>
    private Dictionary<int, List<ShipData>> selectedShips = new Dictionary<int, List<ShipData>>();

    public StageTacticalView stv;
    /// <summary>
    /// Last range slider values, stored as fractions of the lead ship's weaponsMaxRange. null means
    /// nothing has been sent since the last refresh, so the next slider value always produces an
    /// order.
    /// </summary>
    public float? currentMinRange = null, currentMaxRange = null;
    private List<MessageTacticalNotification> notifications = new List<MessageTacticalNotification>();
    /// <summary>
    /// Pre-incremented before each assignment, so after initialize the first notification gets id
    /// 1.
    /// </summary>
    private int notificationID;
    /// <summary>
    /// Set by RefreshUCP and cleared at the end of OnUpdate. It stays set through frames where
    /// OnUpdate returns early, so the first frame that reaches the weapon update resends every
    /// enabled button.
    /// </summary>
    private bool forceUpdate;
    /// <summary>
    /// Last formation key reported to the movie. UpdateFormation compares the squadron's automatic
    /// choice against it.
    /// </summary>
    private string currentFormation = string.Empty;
    /// <summary>
    /// Combined hash of the status effects last sent. -1 makes the next StatusEffectsUpdate resend
    /// unless the computed hash happens to equal -1.
    /// </summary>
    private int lastHash = -1;
    /// <summary>
    /// Time compression index saved when the options screen opens, restored by OnReturnFromOptions.
    /// </summary>
    private int savedTimeCompressionIdx = 0;
    /// <summary>
    /// Mirrors whether battlefield.turnOffCaptainIniciativeCivID is -1. OnUpdate resyncs it and the
    /// checkbox whenever the two disagree.
    /// </summary>
    public bool aiEnable = false;
    /// <summary>
    /// Together with cinematicTargetLastValue, lets SendCinematicData skip resending while the same
    /// ship keeps the same integrity value.
    /// </summary>
    private TacticalShipVisual cinematicTarget = null;
    private float cinematicTargetLastValue = 0f;
    /// <summary>
    /// Set by Refresh and consumed by RefreshUCP, so several Refresh calls before the next
    /// RefreshUCP collapse into a single rebuild.
    /// </summary>
    private bool needRefresh = false;

    /// <summary>
    /// The movie is created with ScaleModeType.SM_ShowAll.
    /// </summary>
    public SWFTactical(string swfPath) : base(swfPath, ScaleModeType.SM_ShowAll) { }

    /// <summary>
    /// Resets per-battle state, sends the formation and profile lists once, and binds four shortcut
    /// groups. quickShortcuts.Init runs only after all four groups are set up.
    /// </summary>
    public void initialize()
    {
        currentMinRange = null;
        currentMaxRange = null;
        cinematicTarget = null;
        cinematicTargetLastValue = 0f;
        notifications = new List<MessageTacticalNotification>();
        notificationID = 0;
        FillFormations();
        FillProfiles();

        // The stored EnableAI setting (default false) seeds the checkbox. OnUpdate later
        // overwrites it from the battlefield flag.
        aiEnable = UserSettings.GetSettings(UserSettings.Type.Gameplay).GetBool("EnableAI", false);
        CallSWFMethod("SetAICheckboxState", aiEnable);

        // Each ShortCutAction pairs a handler with the name of a GameInput.TacticalActions value.
        GameInput.Get().quickShortcuts.SetupShortcut(QuickShortcuts.Shortcut.One, "CAMERA",
            new QuickShortcuts.ShortCutAction(OnPauseClicked, GameInput.TacticalActions.PAUSE.ToString()),
            new QuickShortcuts.ShortCutAction(OnDecreaseClicked, GameInput.TacticalActions.SLOW_DOWN.ToString()),
            new QuickShortcuts.ShortCutAction(OnIncreaseClicked, GameInput.TacticalActions.SPEED_UP.ToString()),
            new QuickShortcuts.ShortCutAction(OnCameraViewClicked, GameInput.TacticalActions.CHANGE_CAMERA.ToString()));

        GameInput.Get().quickShortcuts.SetupShortcut(QuickShortcuts.Shortcut.Two, "FLEETS ORDERS",
            new QuickShortcuts.ShortCutAction(CeaseFire, GameInput.TacticalActions.CEASE_FIRE.ToString()),
            new QuickShortcuts.ShortCutAction(OnHoldClicked, GameInput.TacticalActions.HOLD_POSITION.ToString()),
            new QuickShortcuts.ShortCutAction(MatchSpeed, GameInput.TacticalActions.MATCH_SPEED.ToString()),
            new QuickShortcuts.ShortCutAction(OnRetreatClicked, GameInput.TacticalActions.RETREAT.ToString()));

        // Formation hotkeys send no order themselves; they only forward the formation key to the
        // movie through HotkeyChangeformation.
        GameInput.Get().quickShortcuts.SetupShortcut(QuickShortcuts.Shortcut.Three, "FORMATIONS",
            new QuickShortcuts.ShortCutAction(() => { HotkeyChangeformation("formation_circle"); }, GameInput.TacticalActions.FORMATION_1.ToString()),
            new QuickShortcuts.ShortCutAction(() => { HotkeyChangeformation("formation_square"); }, GameInput.TacticalActions.FORMATION_2.ToString()),
            new QuickShortcuts.ShortCutAction(() => { HotkeyChangeformation("formation_arrow"); }, GameInput.TacticalActions.FORMATION_3.ToString()),
            new QuickShortcuts.ShortCutAction(() => { HotkeyChangeformation("formation_line"); }, GameInput.TacticalActions.FORMATION_4.ToString()));

        // The values 0 to 3 are positions that OnSpecialClicked resolves against the lead ship's
        // non-passive special modules.
        GameInput.Get().quickShortcuts.SetupShortcut(QuickShortcuts.Shortcut.Four, "SPECIALS",
            new QuickShortcuts.ShortCutAction(() => { OnSpecialClicked(0); }, GameInput.TacticalActions.SPECIAL_1.ToString()),
            new QuickShortcuts.ShortCutAction(() => { OnSpecialClicked(1); }, GameInput.TacticalActions.SPECIAL_2.ToString()),
            new QuickShortcuts.ShortCutAction(() => { OnSpecialClicked(2); }, GameInput.TacticalActions.SPECIAL_3.ToString()),
            new QuickShortcuts.ShortCutAction(() => { OnSpecialClicked(3); }, GameInput.TacticalActions.SPECIAL_4.ToString()));
        
        GameInput.Get().quickShortcuts.Init();
    }

    /// <summary>
    /// Registers for MessageOnShipBlueprintUpgraded with -1. OnRemoved unregisters with the same
    /// arguments.
    /// </summary>
    public override void OnAdded(UIState byState)
    {
        Client.Get().RegisterMessageObserver<MessageOnShipBlueprintUpgraded>(this, -1);
    }

    public override void OnRemoved(UIState byState)
    {
        // Empties the notification list and pushes the empty list to the movie before the observer
        // is removed.
        ClearAllNotification();
        Client.Get().UnregisterMessageObserver<MessageOnShipBlueprintUpgraded>(this, -1);
    }

    public void Deinit()
    {
        // Removes every shortcut that initialize bound.
        GameInput.Get().quickShortcuts.CleanAll();
    }

    /// <summary>
    /// Acts only in the Intro or Game state. The state is sent as bool.ToString(), so the movie
    /// receives "True" for the intro and "False" for the game.
    /// </summary>
    public void UpdateGameState()
    {
        if (stv.State == StageTacticalView.GameState.Intro || stv.State == StageTacticalView.GameState.Game)
        {
            bool isIntro = stv.State == StageTacticalView.GameState.Intro;
            CallSWFMethod("SetGameState", isIntro.ToString());
            if (isIntro)
            {
                FlashString.Clear();
                // Antaran portal stars replace their node name with the localized Antares name.
                string starTitle = stv.Battlefield.battleNode.Name;
                if (stv.Battlefield.battleNode is Star && (stv.Battlefield.battleNode as Star).IsAntaranPortal())
                    starTitle = Localization.Get().GetText(AntaranCivilization.ANTARES_KEY_NAME);

                FlashString.Append(string.Format(Localization.Get().GetText("fe_TACTICAL_BATTLE_AT"), starTitle));
                // Side 0 is reported as the attacker and side 1 as the defender, each identified
                // by its first ship's owner. Both ship lists must be non-empty or the [0] index
                // throws.
                string empire1 = Localization.Get().GetText(stv.Battlefield.ships[0][0].owner.race.empireName);
                string empire2 = Localization.Get().GetText(stv.Battlefield.ships[1][0].owner.race.empireName);
                FlashString.Append(StringEnrichment.Format(Localization.Get().GetText("fe_TACTICAL_FLEET_VS_FLEET"), empire1, empire2));

                // The payload order is title, versus line, attacker line, attacker ship count,
                // defender line, defender ship count.
                FlashString.Append(StringEnrichment.Format(Localization.Get().GetText("fe_TACTICAL_ATTACKER_FLEET"), stv.Battlefield.ships[0][0].owner.race.Name));
                FlashString.Append(stv.Battlefield.ships[0].Count);
                FlashString.Append(string.Format(Localization.Get().GetText("fe_TACTICAL_DEFENDER_FLEET"), stv.Battlefield.ships[1][0].owner.race.Name));
                FlashString.Append(stv.Battlefield.ships[1].Count);
                CallSWFMethod("PlayIntro", FlashString.ToString());
            }
        }
    }

    /// <summary>
    /// Runs every frame. Shortcuts update even before stv is assigned; everything else needs stv.
    /// </summary>
    public override void OnUpdate()
    {
        GameInput.Get().quickShortcuts.ManualUpdate();

        if (stv == null)
            return;

        switch (stv.State)
        {
            case StageTacticalView.GameState.Intro:
                // During the intro, a secondary click skips it.
                if (GameInput.Get().OnSecondaryClick())
                    OnSkipIntroClicked();
                break;
        }

        // Pushes the checkbox only when the battlefield flag disagrees with the cached value, not
        // every frame.
        if (aiEnable != (stv.Battlefield.turnOffCaptainIniciativeCivID == -1))
        {
            aiEnable = stv.Battlefield.turnOffCaptainIniciativeCivID == -1;
            CallSWFMethod("SetAICheckboxState", aiEnable);
        }

        UpdateAutoPause();

        // The cinematic panel is only maintained in cinematic camera mode. SendCinematicData
        // itself throttles the calls.
        if (stv.tacticalController.cameraMode == TacticalController.CameraMode.Cinematic)
            SendCinematicData();
        
        TacticalSquadronVisual squad = stv.tacticalController.SelectedSquadron;

        // The retreat button, status, specials, weapons and formation sections are updated only
        // for a valid squadron owned by the player; an enemy selection stops here.
        if (squad == null ||
            squad.invalidated ||
            !stv.IsPlayerObject(squad))
            return;

        FlashString.Clear();
        // Retreat payload is enabled flag, cooldown length, then the battle time. The time is sent
        // as 0 when no ship in the squadron can retreat. The flag also needs the battlefield
        // retreat cooldown to have expired.
        FlashString.Append(!stv.Battlefield.IsRetreatOnCooldown() && squad.TacticalSquadron.ships.Any(s => s.CanRetreat()));
        FlashString.Append(Battlefield.COOLDOWN_RETREAT);
        FlashString.Append(squad.TacticalSquadron.ships.Any(s => s.CanRetreat()) ? stv.Battlefield.time : 0f);
        CallSWFMethod("UpdateRetreatButton", FlashString.ToString());

        // Several squadrons can be selected at once, so only the selected ships of the primary
        // squadron feed the button updates.
        List<TacticalShipVisual> vShips = new List<TacticalShipVisual>();
        foreach (TacticalShipVisual s in stv.tacticalController.selectedShips)
            if (s.Ship.ownerSquadron.ID == stv.tacticalController.SelectedSquadron.TacticalSquadron.ID)
                vShips.Add(s);

        if (vShips.Count == 0)
            return;

        // forceUpdate is cleared only after all four updates have used it for this frame.
        StatusEffectsUpdate(vShips);
        SpecialsUpdate(vShips);
        WeaponsUpdate(vShips);
        UpdateFormation(vShips);
        forceUpdate = false;
    }

    /// <summary>
    /// Sent every frame. The pause interval at CurrentPauseIdx fills two consecutive fields,
    /// followed by the running timer and a tooltip key.
    /// </summary>
    private void UpdateAutoPause()
    {
        FlashString.Clear();
        float time = stv.tacticalController.autoPauseTimes[stv.tacticalController.CurrentPauseIdx];
        FlashString.Append(stv.tacticalController.autoPauseEnabled);
        FlashString.Append(time);
        FlashString.Append(time);
        FlashString.Append(stv.tacticalController.autoPauseTimer);
        FlashString.Append("ID_AUTO_PAUSE");

        CallSWFMethod("UpdateAutoPause", FlashString.ToString());
    }

    public void OnAutoPauseToggle()
    {
        stv.tacticalController.OnAutoPauseToggle();
    }

    public void OnAutoPauseCycle()
    {
        stv.tacticalController.OnAutoPauseCycle();
    }

    /// <summary>
    /// Reads only the first ship's status effects. The hash is the product of (effect hash XOR 397)
    /// over all effects, so it does not depend on effect order. For example, effect hashes 5 and 7
    /// give 392 × 394 = 154448. An empty list gives 1.
    /// </summary>
    private void StatusEffectsUpdate(List<TacticalShipVisual> vShips)
    {
        if (vShips.Count <= 0)
            return;

        List<TacticalShip.StatusData> effects = vShips.ElementAt(0).Ship.GetStatusEffects();
        int hash = 1;
        foreach (TacticalShip.StatusData s in effects)
            hash *= s.GetHashCode() ^ 397;

        // Nothing is sent while the set of effects is unchanged. RefreshUCP resets lastHash to
        // force a resend.
        if (hash == lastHash)
            return;

        lastHash = hash;
        FlashString.Clear();
        // Each effect entry is 0, icon, tooltip key, weapon key, max damage. The empty string
        // appended after the loop terminates the array.
        FlashString.PushStruct(); //StatusEffect
        foreach (TacticalShip.StatusData e in effects)
        {
            FlashString.PushStruct();
            FlashString.Append(0);
            FlashString.Append(e.weaponType.statusIcon);
            FlashString.Append("ID_STATUS_EFFECT");
            FlashString.Append(e.weaponType.key);
            FlashString.Append(e.weaponType.maxDamage);
            FlashString.PopStruct();
        }
        FlashString.Append(string.Empty);
        FlashString.PopStruct(); //StatusEffect

        CallSWFMethod("FillStatusEffects", FlashString.ToString());
    }


    /// <summary>
    /// Only squadrons in automatic formation are tracked here. When their automatic choice changes,
    /// the new key is sent once and remembered in currentFormation.
    /// </summary>
    public void UpdateFormation(List<TacticalShipVisual> vShips)
    {
        FlashString.Clear();

        if (vShips.Count > 0 && vShips.ElementAt(0).Ship.ownerSquadron.automaticFormation &&
            vShips.ElementAt(0).Ship.ownerSquadron.CurrentFormationFrontend.key != currentFormation)
        {
            currentFormation = vShips.ElementAt(0).Ship.ownerSquadron.CurrentFormationFrontend.key;
            CallSWFMethod("AIUpdateFormation", currentFormation);
        }
    }

    /// <summary>
    /// For each enabled special, gathers that module from every selected ship. The quantity is the
    /// count that ReadyToFire, the cooldown is the longest remaining one clamped at 0, and autocast
    /// and total cooldown come from the last ship. For example, three ships with remaining
    /// cooldowns 2.5, 0 and -1, two of them ready, give qty 2 and currentCooldown 2.5.
    /// </summary>
    private void SpecialsUpdate(List<TacticalShipVisual> vShips)
    {
        FlashString.Clear();

        Dictionary<string, WeaponData>.KeyCollection keys = specialsData.Keys;
        foreach (string specialKey in keys)
        {
            WeaponData weaponData = specialsData[specialKey];
            // Passive specials are stored with enabled false and never produce updates.
            if (!weaponData.enabled)
                continue;

            List<TacticalShip.WeaponState> specialWeapons = new List<TacticalShip.WeaponState>();
            foreach (TacticalShipVisual ship in vShips)
            {
                TacticalShip.WeaponState special = ship.Ship.specialModules.Find(s => s.Module.key == specialKey);
                if (special != null)
                    specialWeapons.Add(special);
            }

            // Skipping here keeps Max from running on an empty list when none of the selected
            // ships carry this special.
            if (specialWeapons.Count == 0)
                continue;

            TacticalShip.WeaponState lastWeapon = specialWeapons.LastOrDefault();
            int qty = specialWeapons.Count(w => w.ReadyToFire());
            float maxCD = Mathf.Max(specialWeapons.Max(s => s.cooldown), 0f);


            WeaponData newData = new WeaponData();
            newData.autocast = lastWeapon.SpecialAutoCastFrontend;
            newData.currentCooldown = maxCD;
            newData.cooldown = lastWeapon.Cooldown;
            newData.currentQty = qty;


            // Only currentCooldown, currentQty and autocast are copied back into the cache. Each
            // changed special becomes one struct of key, cooldown, quantity and autocast. If
            // nothing changed, the empty result is not sent.
            if (forceUpdate || !SpecialDataIsEqual(weaponData, newData))
            {
                weaponData.currentCooldown = newData.currentCooldown;
                weaponData.currentQty = newData.currentQty;
                weaponData.autocast = newData.autocast;

                FlashString.PushStruct(); //Weapon
                FlashString.Append(weaponData.key);
                FlashString.Append(weaponData.currentCooldown);
                FlashString.Append(weaponData.currentQty);
                FlashString.Append(weaponData.autocast);
                FlashString.PopStruct(); //Weapon
            }
        }

        string result = FlashString.ToString();

        if (result.Length > 0)
            CallSWFMethod("UpdateSpecialButtons", result);
    }

    private void WeaponsUpdate(List<TacticalShipVisual> vShips)
    {
        FlashString.Clear();

        Dictionary<int, WeaponData>.KeyCollection keys = weaponsData.Keys;
        //considera se temos outra frota com mais armas, nao podemos atualizar
        if (vShips.Count > 0 && keys.Count > vShips.ElementAt(0).Ship.weapons.Count)
            return;

        // The early return above guarantees the first ship has at least as many weapons as there
        // are keys, so every key collects at least that ship's entry and LastOrDefault and Max
        // never see an empty list.
        foreach (int key in keys)
        {
            WeaponData weaponData = weaponsData[key];
            if (!weaponData.enabled)
                continue;

            List<TacticalShip.WeaponState> weapons = new List<TacticalShip.WeaponState>();
            foreach (TacticalShipVisual ship in vShips)
            {
                // Selected ships with fewer weapons than this index simply contribute nothing for
                // it.
                if(key < ship.Ship.weapons.Count)
                    weapons.Add(ship.Ship.weapons.ElementAt(key));
            }

            TacticalShip.WeaponState lastWeapon = weapons.LastOrDefault();
            int qty = weapons.Count(w => w.ReadyToFire());
            float maxCD = Mathf.Max(weapons.Max(s => s.cooldown), 0f);

            WeaponData newData = new WeaponData();
            // For weapons, the autocast flag carries the last ship's WeaponEnabledFrontend state.
            newData.autocast = lastWeapon.WeaponEnabledFrontend;
            newData.currentCooldown = maxCD;
            newData.cooldown = lastWeapon.Cooldown;
            newData.currentQty = qty;

            if (forceUpdate || !WeaponDataIsEqual(weaponData, newData))
            {
                weaponData.currentCooldown = newData.currentCooldown;
                weaponData.currentQty = newData.currentQty;
                weaponData.autocast = newData.autocast;

                FlashString.PushStruct(); //Weapon
                // Weapon updates are identified by slot index, unlike specials, which use their
                // module key.
                FlashString.Append(key);
                FlashString.Append(weaponData.currentCooldown);
                FlashString.Append(weaponData.currentQty);
                FlashString.Append(weaponData.autocast);
                FlashString.PopStruct(); //Weapon
            }
        }

        string result = FlashString.ToString();

        if (result.Length > 0)
            CallSWFMethod("UpdateWeaponButtons", result);
    }

    /// <summary>
    /// Rebuilds weaponsData from the first selected ship of the primary squadron. When no ship of
    /// that squadron is selected it returns before clearing, so the old entries remain.
    /// </summary>
    private void FillWeaponDictionary()
    {
        List<TacticalShipVisual> selectedFrigates = stv.tacticalController.selectedShips.Where(s => s.Ship.ownerSquadron.ID == stv.tacticalController.SelectedSquadron.TacticalSquadron.ID).ToList();

        if (selectedFrigates.Count <= 0)
            return;

        TacticalShipVisual firstShip = selectedFrigates.ElementAt(0);

        weaponsData.Clear();

        for (int i = 0; i < firstShip.Ship.weapons.Count; ++i)
        {
            TacticalShip.WeaponState weapon = firstShip.Ship.weapons.ElementAt(i);
            WeaponData data;
            // After Clear each index is new, so every slot gets a fresh entry.
            if (!weaponsData.TryGetValue(i, out data))
            {
                data = new WeaponData();
                data.key = weapon.Module.key;
                data.autocast = weapon.WeaponEnabledFrontend;
                data.icon = weapon.Module.GetIcon();
                data.cooldown = weapon.Cooldown;
                data.currentCooldown = Mathf.Max(weapon.cooldown, 0f);
                data.description = weapon.Module.GetName() + ": " + weapon.Module.GetDescription();
                data.singular = false;
                data.specialType = weapon.Module.specialType.ToString();
                data.enabled = weapon.CanUse();
                // Point defense, special point defense and bombard-capable modules are marked not
                // usable.
                data.isUsable = !weapon.IsPointDefense() && !weapon.Module.isSpecialPointDefense && !weapon.Module.CanBombard(ColonyAttackType.AnyBomb);
                weaponsData.Add(i, data);
            }
            // Quantities come from the first ship's slot count and are not multiplied by the
            // number of selected ships.
            data.maxQty = weapon.weaponSlot.count;
            data.currentQty = weapon.weaponSlot.count;
        }
    }

    /// <summary>
    /// Merges the specials of every currently selected ship in the squadron into one entry per
    /// module key. The first ship found with a module supplies its data. isUsable is not assigned
    /// here, so it keeps the constructor default of false.
    /// </summary>
    private void FillSpecialDictionary()
    {
        TacticalSquadronVisual squad = stv.tacticalController.SelectedSquadron;

        if (squad == null)
            return;

        specialsData.Clear();
        foreach (TacticalShip ts in squad.TacticalSquadron.ships)
        {
            // Ships of the squadron that are not currently selected are ignored.
            if (!stv.tacticalController.selectedShips.Any<TacticalShipVisual>(t => t.TacticalObject.ID == ts.ID))
                continue;

            List<TacticalShip.WeaponState> specials = ts.specialModules;
            foreach (TacticalShip.WeaponState e in specials)
            {
                WeaponData data;
                if (!specialsData.TryGetValue(e.Module.key, out data))
                {
                    data = new WeaponData();
                    data.key = e.Module.key;
                    data.autocast = e.SpecialAutoCastFrontend;
                    data.icon = e.Module.GetIcon();
                    data.cooldown = e.Cooldown;
                    data.currentCooldown = Mathf.Max(e.cooldown, 0f);
                    data.description = e.Module.GetName() + ": " + e.Module.GetDescription();
                    data.singular = e.Module.singularShip;
                    data.specialType = e.Module.specialType.ToString();
                    // Passive specials get enabled false, which makes SpecialsUpdate skip them.
                    data.enabled = !e.Module.IsPassiveSpecial();
                    specialsData.Add(e.Module.key, data);
                }
                // Every special shows a quantity of 1 regardless of how many ships carry it.
                // SpecialsUpdate later overwrites currentQty with the ready count.
                data.maxQty = 1;
                data.currentQty = 1;
            }
        }
    }

    /// <summary>
    /// Sends seven unnamed structs in a fixed order: attack, guard, move, hold, engage, support
    /// fire, split. Position is the only thing that tells them apart. The engage and support
    /// structs add a literal "key" and an icon path before their texts.
    /// </summary>
    public void SetButtonsInfo()
    {
        FlashString.Clear();

        FlashString.PushStruct(); //Attack
        FlashString.Append(Localization.Get().GetText("ID_FOCUS_FIRE"));
        FlashString.Append(Localization.Get().GetText("ID_FOCUS_FIRE_DESCRIPTION"));
        FlashString.PopStruct();//Attack

        FlashString.PushStruct();//Guard
        FlashString.Append(Localization.Get().GetText("ID_PROTECT"));
        FlashString.Append(Localization.Get().GetText("ID_PROTECT_DESCRIPTION"));
        FlashString.PopStruct();//Guard

        FlashString.PushStruct();//Move
        FlashString.Append(Localization.Get().GetText("ID_MOVE"));
        FlashString.Append(Localization.Get().GetText("ID_MOVE_DESCRIPTION"));
        FlashString.PopStruct();//Move

        FlashString.PushStruct();//Hold
        FlashString.Append(Localization.Get().GetText("ID_HOLD_POSITION"));
        FlashString.Append(Localization.Get().GetText("ID_HOLD_POSITION_DESCRIPTION"));
        FlashString.PopStruct();//Hold

        FlashString.PushStruct();//Engage
        FlashString.Append("key");
        FlashString.Append("../assets/tactical/engage.png");
        FlashString.Append(Localization.Get().GetText("ID_PROFILE_ENGAGE"));
        FlashString.Append(Localization.Get().GetText("ID_PROFILE_ENGAGE_DESCRIPTION"));
        FlashString.PopStruct();//Engage
        FlashString.PushStruct();//Support FIre
        FlashString.Append("key");
        FlashString.Append("../assets/tactical/supportfire.png");
        FlashString.Append(Localization.Get().GetText("ID_PROFILE_SUPPORT"));
        FlashString.Append(Localization.Get().GetText("ID_PROFILE_SUPPORT_DESCRIPTION"));
        FlashString.PopStruct();//Support FIre

        FlashString.PushStruct();
        FlashString.Append(Localization.Get().GetText("ID_SPLIT"));
        FlashString.Append(Localization.Get().GetText("ID_SPLIT_DESCRIPTION"));
        FlashString.PopStruct();


        CallSWFMethod("SetButtonsInfo", FlashString.ToString());
    }

    /// <summary>
    /// Serializes every cached weapon in dictionary enumeration order. The running icount becomes
    /// each button's idx, and the lead ship's blueprint ID closes each struct.
    /// </summary>
    public void FillWeaponsButtons()
    {        
        TacticalSquadronVisual squad = stv.tacticalController.SelectedSquadron;

        if (squad == null)
            return;

        FlashString.Clear();

        int icount = 0;
        foreach (WeaponData d in weaponsData.Values)
        {
            FlashString.PushStruct(); //Weapons
            FlashString.Append(d.key);           //key
            FlashString.Append(d.icon);          //icon
            FlashString.Append(d.cooldown);      //cooldown
            FlashString.Append(d.currentCooldown); //currentCooldown
            FlashString.Append(d.currentQty);    //currentQty
            FlashString.Append(d.maxQty);        //maxQty
            FlashString.Append(d.autocast);      //autocast
            FlashString.Append(d.description);   //description
            FlashString.Append(true);            //isWeapon
            FlashString.Append(d.specialType);   //specialType
            FlashString.Append(d.enabled);       //enabled
            FlashString.Append(false);           //isPassive
            FlashString.Append(icount);          //idx
            FlashString.Append(d.isUsable);      //isUsable
            FlashString.Append(stv.tacticalController.SelectedSquadron.TacticalSquadron.leadShip.blueprint.ID);

            FlashString.PopStruct(); //Weapons

            icount++;
        }
        
        CallSWFMethod("SetWeaponButtons", FlashString.ToString());
    }

    /// <summary>
    /// Uses the same field layout as the weapon buttons, except the ninth field carries singular
    /// where weapons carry isWeapon.
    /// </summary>
    public void FillSpecialsButtons()
    {
        TacticalSquadronVisual squad = stv.tacticalController.SelectedSquadron;

        if (squad == null)
            return;

        FlashString.Clear();

        int idx = 0;
        foreach (WeaponData d in specialsData.Values)
        {
            FlashString.PushStruct(); //Specials
            FlashString.Append(d.key);           //key
            FlashString.Append(d.icon);          //icon
            FlashString.Append(d.cooldown);      //cooldown
            FlashString.Append(d.currentCooldown); //currentCooldown
            FlashString.Append(d.currentQty);    //currentQty
            FlashString.Append(d.maxQty);        //maxQty
            FlashString.Append(d.autocast);      //autocast
            FlashString.Append(d.description);   //description
            FlashString.Append(d.singular);      //singular
            FlashString.Append(d.specialType);   //specialType
            FlashString.Append(d.enabled);       //enabled
            FlashString.Append(true);           //isPassive
            FlashString.Append(idx);             //idx
            FlashString.Append(d.isUsable);      //isUsable
            FlashString.Append(squad.TacticalSquadron.leadShip.blueprint.ID);

            FlashString.PopStruct(); //Specials

            idx++;
        }

        CallSWFMethod("SetSpecialButtons", FlashString.ToString());
    }

    /// <summary>
    /// Only raises the flag. The rebuild happens on the next RefreshUCP call.
    /// </summary>
    public void Refresh()
    {
        needRefresh = true;
    }

    /// <summary>
    /// Rebuilds the selection panel once per Refresh. Resetting lastHash, forceUpdate and the range
    /// caches makes the next status, weapon, special and slider updates send unconditionally.
    /// </summary>
    public void RefreshUCP()
    {
        if (needRefresh)
        {
            needRefresh = false;
            lastHash = -1;
            forceUpdate = true;
            
            TacticalSquadronVisual squadron = stv.tacticalController.SelectedSquadron;
            
            if (squadron != null)
            {
                currentMinRange = null;
                currentMaxRange = null;
                // Buttons are disabled before the panels are refilled and enabled again
                // afterwards.
                SetButtonsDisabled();
                FillSquadronInfo(stv.tacticalController.selectedSquadrons);
                // Formation, weapon, special, range, speed and profile details are sent only when
                // exactly one squadron is selected. With several squadrons only the squadron list
                // is filled.
                if (stv.tacticalController.selectedSquadrons.Count == 1) {
                    FillFormationsAndSpecials(stv.tacticalController.SelectedSquadron.TacticalSquadron);                    
                    SetWeaponsRangeSliderInfo(stv.tacticalController.SelectedSquadron.TacticalSquadron);
                    SetSpeedSliderInfo(stv.tacticalController.SelectedSquadron.TacticalSquadron);
                    SetSelectedProfile(stv.tacticalController.SelectedSquadron.TacticalSquadron);
                }

                SetButtonsEnabled();
                // An enemy squadron still gets its panel filled, then the movie is told to show it
                // as an enemy.
                if (!stv.IsPlayerObject(squadron))
                    CallSWFMethod("SetAsEnemy");
            }
            else
            {
                SetButtonsDisabled();
            }
        }
    }

    private void FillFormationsAndSpecials(TacticalSquadron squadron)
    {
        // The dictionaries must be refilled before the Fill*Buttons calls, which serialize their
        // contents.
        FillWeaponDictionary();
        FillSpecialDictionary();

        FillWeaponsButtons();
        FillSpecialsButtons();
        SetSelectedFormation(squadron);
        SetSelectedProfile(squadron);
    }

    /// <summary>
    /// Sends the key and icon of every available formation type; initialize calls this once.
    /// </summary>
    private void FillFormations()
    {
        FlashString.Clear();
        for (int i = 0; i < TacticalFormationType.availableFormationTypes.Count; ++i)
        {
            TacticalFormationType f = TacticalFormationType.availableFormationTypes[i];

            FlashString.PushStruct();
            FlashString.Append(f.key);
            FlashString.Append(f.icon);
            FlashString.PopStruct();
        }

        CallSWFMethod("FillFormations", FlashString.ToString());
    }

    /// <summary>
    /// Casts the integers 0 to 3 to Profile. Each enum name serves as both the id and the icon file
    /// name, for example "../assets/tactical/&lt;name&gt;.png".
    /// </summary>
    private void FillProfiles()
    {
        FlashString.Clear();
        for (int i = 0; i <= 3; ++i)
        {
            TacticalSquadron.Profile profile = (TacticalSquadron.Profile)i;
            string profileStr = profile.ToString();

            FlashString.PushStruct();
            FlashString.Append(profileStr);
            FlashString.Append("../assets/tactical/" + profileStr + ".png");
            FlashString.PopStruct();
        }

        CallSWFMethod("FillRoles", FlashString.ToString());
    }

    /// <summary>
    /// The none, engage and supportFire profiles are all reported as "none". The second field tells
    /// the movie whether the lead ship has any weapons.
    /// </summary>
    public void SetSelectedProfile(TacticalSquadron squadron)
    {
        FlashString.Clear();

        string profile;
        TacticalSquadron.Profile p = squadron.CurrentProfileFrontend;
        profile = p.ToString();
        if (p == TacticalSquadron.Profile.none || p == TacticalSquadron.Profile.engage || p == TacticalSquadron.Profile.supportFire)
            profile = TacticalSquadron.Profile.none.ToString();

        FlashString.Append(profile);
        FlashString.Append(squadron.leadShip.weapons.Count > 0);

        CallSWFMethod("SetRoleInfo", FlashString.ToString());
    }

    public void SetSelectedFormation(TacticalSquadron squadron)
    {
        FlashString.Clear();

        // Automatic squadrons report "formation_automatic". A squadron with no ship of positive
        // combat speed reports an empty key, which disables every formation button below.
        if (squadron.automaticFormation)
            currentFormation = "formation_automatic";
        else
            currentFormation = squadron.ships.Any(s => s.blueprint.GetCombatSpeed() > 0f) ? squadron.CurrentFormationFrontend.key : string.Empty;

        // When every selected ship shares the lead blueprint, the selection count replaces the
        // squadron size. For example, in a 6-ship squadron with 3 such ships selected, a formation
        // needing 4 ships is disabled. With 5 selected ships of which 4 match, the squadron size
        // is kept.
        int numSelectedShips = stv.tacticalController.selectedShips.Count;
        int selectedLeadShips = stv.tacticalController.selectedShips.Where(s => s.Ship.blueprint.ID == squadron.leadShip.blueprint.ID).Count();
        int numSquadShips = squadron.ships.Count;

        if (numSelectedShips == selectedLeadShips)
            numSquadShips = selectedLeadShips;

        FlashString.Append(currentFormation);
        FlashString.PushStruct();
        for (int i = 0; i < TacticalFormationType.availableFormationTypes.Count; ++i)
        {
            TacticalFormationType f = TacticalFormationType.availableFormationTypes[i];

            FlashString.PushStruct();
            FlashString.Append(f.key);
            FlashString.Append(numSquadShips < f.minimunShips || string.IsNullOrEmpty(currentFormation));
            FlashString.PopStruct();
        }

        FlashString.Append(string.Empty); // marks the end of array
        FlashString.PopStruct();

        CallSWFMethod("SetFormationInfo", FlashString.ToString());
    }


    /// <summary>
    /// Only forwards the key to the movie. Any resulting order arrives through OnChangeFormation.
    /// </summary>
    public void HotkeyChangeformation(string formationKey)
    {
        CallSWFMethod("HotkeyChangeformation", formationKey);
    }

    /// <summary>
    /// The order targets the ships returned by GetSquadronShipsByID.
    /// </summary>
    public void OnChangeRole(string profile)
    {
        AudioManager.Ref.Play("TACTICAL_BUTTON");
        Client.Send(new ActionTacticalUserOrder(stv.tacticalController.GetSquadronShipsByID(),
            new TacticalOrderChangeProfile(profile), false));
    }

    /// <summary>
    /// "formation_automatic" toggles automatic formation instead of selecting a formation, and
    /// records that key locally. Other keys send a change order and invalidate the selected
    /// squadrons. Any exception from the lookup or send is logged and not rethrown to the caller.
    /// </summary>
    public void OnChangeFormation(string formation)
    {
        try
        {
            AudioManager.Ref.Play("TACTICAL_BUTTON");
            TacticalFormationType formationType = TacticalFormationType.Get(formation);
            if (formationType.key == "formation_automatic")
            {
                Client.Send(new ActionTacticalUserOrder(stv.tacticalController.GetSquadronShipsByID(), new TacticalOrderToggleAutoFormation(), false));

                currentFormation = formationType.key;
            }
            else
            {
                Client.Send(new ActionTacticalUserOrder(stv.tacticalController.GetSquadronShipsByID(), new TacticalOrderChangeFormation(formationType), false));
                stv.tacticalController.InvalidateSelectedSquadrons();
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            Debug.LogError("Fail in try/catch formation type");
        }
    }

    /// <summary>
    /// Clears only the specials cache. weaponsData is left for the next FillWeaponDictionary.
    /// </summary>
    public void ClearSquadronData()
    {
        specialsData.Clear();
        CallSWFMethod("ClearFormations");
    }

    /// <summary>
    /// Each order button plays the same button sound before delegating to the controller.
    /// </summary>
    public void OnAttackClicked()
    {
        AudioManager.Ref.Play("TACTICAL_BUTTON");
        stv.tacticalController.OnBtnAttackClicked();
    }

    public void OnGuardClicked()
    {
        AudioManager.Ref.Play("TACTICAL_BUTTON");
        stv.tacticalController.OnBtnGuardClicked();
    }

    public void OnMoveClicked()
    {
        AudioManager.Ref.Play("TACTICAL_BUTTON");
        stv.tacticalController.OnBtnMoveClicked();
    }

    public void OnHoldClicked()
    {
        AudioManager.Ref.Play("TACTICAL_BUTTON");
        stv.tacticalController.OnBtnHoldClicked();
    }

    /// <summary>
    /// Resetting the camera means switching to the TopDown mode.
    /// </summary>
    public void OnCameraResetClicked()
    {
        stv.tacticalController.SetCameraMode(TacticalController.CameraMode.TopDown);
    }

    public void SetCameraModeTo(TacticalController.CameraMode cameraMode)
    {
        stv.tacticalController.SetCameraMode(cameraMode);
    }

    /// <summary>
    /// Acts as a toggle: index 0 means paused, so it resumes; any other index pauses.
    /// </summary>
    public void OnPauseClicked()
    {
        if (stv.tacticalController.currentTimeCompressionIndex == 0)
            Pause(false);
        else
            Pause(true);
    }

    /// <summary>
    /// Pausing stores the running index only when it is above 0, so pausing twice does not lose the
    /// speed to restore. Resuming without a stored speed falls back to index 4. For example,
    /// running at index 2, pause stores 2 and sets 0, then resume restores 2.
    /// </summary>
    public void Pause(bool pause = true)
    {
        if (pause)
        {
            if (stv.tacticalController.currentTimeCompressionIndex > 0)
                stv.tacticalController.lastTimeCompressionIndex = stv.tacticalController.currentTimeCompressionIndex;

            stv.tacticalController.currentTimeCompressionIndex = 0;
            stv.tacticalController.tacticalCamera.OnBattlePaused();
        }
        else
        {
            if (stv.tacticalController.lastTimeCompressionIndex == 0)
                stv.tacticalController.lastTimeCompressionIndex = 4;

            stv.tacticalController.currentTimeCompressionIndex = stv.tacticalController.lastTimeCompressionIndex;
            stv.tacticalController.tacticalCamera.OnBattleUnpaused();
        }

        stv.tacticalController.OnPause(pause);

        // The server receives the compression value at the new index, and SetSpeedTo updates the
        // label, overlay and listeners.
        Client.Send(new ActionTacticalTimeCompression(stv.tacticalController.timeCompressionValues[stv.tacticalController.currentTimeCompressionIndex]));
        SetSpeedTo();
    }

    public void OnDecreaseClicked()
    {
        // The prefix decrement changes the controller field before clamping. From index 0 it goes
        // to -1, then Max restores 0. Reaching 0 this way shows the paused state through
        // SetSpeedTo but does not call OnPause or the camera pause hooks that Pause uses.
        stv.tacticalController.currentTimeCompressionIndex = Mathf.Max(--stv.tacticalController.currentTimeCompressionIndex, 0);

        Client.Send(new ActionTacticalTimeCompression(stv.tacticalController.timeCompressionValues[stv.tacticalController.currentTimeCompressionIndex]));
        SetSpeedTo();
    }

    public void OnIncreaseClicked()
    {
        // Clamps at the last entry of timeCompressionValues.
        stv.tacticalController.currentTimeCompressionIndex = Mathf.Min(++stv.tacticalController.currentTimeCompressionIndex, stv.tacticalController.timeCompressionValues.Length - 1);

        Client.Send(new ActionTacticalTimeCompression(stv.tacticalController.timeCompressionValues[stv.tacticalController.currentTimeCompressionIndex]));
        SetSpeedTo();
    }


    /// <summary>
    /// Index 0 shows the localized paused label, with the overlay unless showPausedOverlay is
    /// false. Other indices show the value plus "X", for example "2X" when the value at that index
    /// is 2. Listeners then receive MessageTacticalSpeedChanged with the index.
    /// </summary>
    public void SetSpeedTo(bool showPausedOverlay = true)
    {
        ActivatePauseOverlay(stv.tacticalController.currentTimeCompressionIndex == 0 && showPausedOverlay);

        if (stv.tacticalController.currentTimeCompressionIndex == 0)
            CallSWFMethod("SetSpeedTo", Localization.Get().GetText("ID_PAUSED"), showPausedOverlay);
        else
            CallSWFMethod("SetSpeedTo", stv.tacticalController.timeCompressionValues[stv.tacticalController.currentTimeCompressionIndex] + "X", false);

        VelnotoGame.Get().MsgSink.Dispatch(new MessageTacticalSpeedChanged(stv.tacticalController.currentTimeCompressionIndex));
    }

    /// <summary>
    /// Sends a forced-autocast admiral order for the player's task force with an empty ship list:
    /// true in cinematic mode, false otherwise. The label key is built from the uppercased mode
    /// name, for example "ID_CAMERA_TOPDOWN".
    /// </summary>
    public void RefreshCameraMode()
    {
        if (stv.tacticalController.cameraMode != TacticalController.CameraMode.Cinematic)
            Client.Send(new ActionTacticalUserOrder(new List<int>(), new TacticalAdmiralOrderForceAutocast(stv.Battlefield.GetPlayerTaskForce(Client.GetLocalPlayer().playerID), false), false));
        else
            Client.Send(new ActionTacticalUserOrder(new List<int>(), new TacticalAdmiralOrderForceAutocast(stv.Battlefield.GetPlayerTaskForce(Client.GetLocalPlayer().playerID), true), false));

        string cameraKey = "ID_CAMERA_" + stv.tacticalController.cameraMode.ToString().ToUpper();

        CallSWFMethod("SetCameraTo", Localization.Get().GetText(cameraKey), cameraKey);
    }

    public void OnCameraViewClicked()
    {
        stv.tacticalController.CycleCameraMode();
        RefreshCameraMode();
    }

    private void SetButtonsEnabled()
    {
        CallSWFMethod("SetButtonsEnabled");
    }

    /// <summary>
    /// Skipped for structures and weaponless blueprints. The min and max ranges are sent as
    /// fractions of the lead ship's weaponsMaxRange, with 1 as the slider maximum. For example, 450
    /// of 600 becomes 0.75. The cease-fire flag follows the struct.
    /// </summary>
    private void SetWeaponsRangeSliderInfo(TacticalSquadron squadron)
    {
        if (squadron.leadShip.blueprint.hull.isStructure || squadron.leadShip.blueprint.weapons.Count == 0)
            return;

        FlashString.Clear();
        FlashString.PushStruct();
        FlashString.Append(squadron.MinRangeFrontend / squadron.leadShip.weaponsMaxRange);
        FlashString.Append(squadron.MaxRangeFrontend / squadron.leadShip.weaponsMaxRange);
        FlashString.Append(1f);
        FlashString.PopStruct();
        FlashString.Append(squadron.leadShip.ceaseFire);

        CallSWFMethod("SetWeaponsRangeSlider", FlashString.ToString());
    }

    /// <summary>
    /// Skipped for structures. The second field is true when more than one squadron is selected.
    /// </summary>
    private void SetSpeedSliderInfo(TacticalSquadron squadron)
    {
        if (squadron.leadShip.blueprint.hull.isStructure)
            return;

        FlashString.Clear();
        FlashString.Append(squadron.leadShip.CurrentSpeedFrontend);
        FlashString.Append(stv.tacticalController.selectedSquadrons.Count > 1);
        CallSWFMethod("SetSpeedSliderInfo", FlashString.ToString());
    }

    /// <summary>
    /// Values up to 0.01 snap to 0, and 0 is then replaced by float.Epsilon so the order never
    /// carries exactly zero. For example, "0.005" becomes Epsilon and "0.5" stays 0.5.
    /// </summary>
    public void UpdateSpeed(string value)
    {
        float v = Utils.ParseFloat(value);
        if (v <= 0.01f) v = 0f;

        float currentSpeedFrontend = v == 0f ? float.Epsilon : v;

        Client.Send(new ActionTacticalUserOrder(stv.tacticalController.GetSquadronShipsByID(),
            new TacticalOrderChangeSpeed(currentSpeedFrontend), false));
    }


    /// <summary>
    /// Repeated identical slider values are ignored. A new value notifies the overlay, is cached,
    /// and is scaled back to world units, so 0.75 with a max range of 600 orders 450. A squadron
    /// must be selected.
    /// </summary>
    public void UpdateMaxRange(string value)
    {
        float v = Utils.ParseFloat(value);

        if (currentMaxRange != null && currentMaxRange.Value == v)
            return;
        stv.tacticalOverlay.OnMinMaxRangeChanged();
        currentMaxRange = v;
        Client.Send(new ActionTacticalUserOrder(stv.tacticalController.GetSquadronShipsByID(),
            new TacticalOrderAttackRange(v * stv.tacticalController.SelectedSquadron.TacticalSquadron.leadShip.weaponsMaxRange, TacticalOrderAttackRange.Type.MAXIMUM), false));
    }

    /// <summary>
    /// Mirrors UpdateMaxRange for the minimum range, with its own cache.
    /// </summary>
    public void UpdateMinRange(string value)
    {
        float v = Utils.ParseFloat(value);

        if (currentMinRange != null && currentMinRange.Value == v)
            return;
        stv.tacticalOverlay.OnMinMaxRangeChanged();
        currentMinRange = v;
        Client.Send(new ActionTacticalUserOrder(stv.tacticalController.GetSquadronShipsByID(),
            new TacticalOrderAttackRange(v * stv.tacticalController.SelectedSquadron.TacticalSquadron.leadShip.weaponsMaxRange, TacticalOrderAttackRange.Type.MINIMUM), false));

    }


    public void MatchSpeed()
    {
        AudioManager.Ref.Play("TACTICAL_BUTTON");
        stv.tacticalController.OnMatchSpeedClicked();
    }

    public void CeaseFire()
    {
        AudioManager.Ref.Play("TACTICAL_BUTTON");
        stv.tacticalController.OnCeaseFireClicked();
    }

    /// <summary>
    /// Requires a selected squadron. It sends the lead ship's cease-fire flag.
    /// </summary>
    public void UpdateCeaseFire()
    {
        CallSWFMethod("UpdateCeaseFire", stv.tacticalController.SelectedSquadron.TacticalSquadron.leadShip.ceaseFire);
    }

    /// <summary>
    /// Maps the squadron's user order state to a lowercase word, and any other state to "none".
    /// </summary>
    public void OnShipSelected(TacticalShipVisual ship)
    {
        string state = string.Empty;
        if (ship.Ship.ownerSquadron.userOrderState == TacticalSquadron.UserOrderState.Attacking)
            state = "attacking";
        else if (ship.Ship.ownerSquadron.userOrderState == TacticalSquadron.UserOrderState.Defend)
            state = "defend";
        else if (ship.Ship.ownerSquadron.userOrderState == TacticalSquadron.UserOrderState.Moving)
            state = "moving";
        else if (ship.Ship.ownerSquadron.userOrderState == TacticalSquadron.UserOrderState.HoldPosition)
            state = "holding";
        else
            state = "none";

        CallSWFMethod("OnShipSelected", state);
    }


    /// <summary>
    /// While any weapon is pending to fire, a slot click cancels the pending actions instead of
    /// using the clicked slot, even for a different index.
    /// </summary>
    public void UseSlot(int weaponInxed)
    {
        if (stv.tacticalController.WeaponToFireIdx != -1)
        {
            stv.tacticalController.ClearPendingActions();
            return;
        }

        stv.tacticalController.OnUseSlot(weaponInxed);
    }

    /// <summary>
    /// Clicking the special that is already pending cancels it. A different special proceeds.
    /// </summary>
    public void UseSlot(string weaponKey)
    {
        if (stv.tacticalController.SpecialToFireKey == weaponKey)
        {
            stv.tacticalController.ClearPendingActions();
            return;
        }

        AudioManager.Ref.Play("TACTICAL_SPECIALS");

        // Augmented engines first push a speed slider value of 1 to the movie, then the controller
        // handles the slot.
        if (weaponKey == ShipModule.Get("shipmodule_augmented_engines").key) {
            FlashString.Clear();
            FlashString.Append(1f);
            FlashString.Append(stv.tacticalController.selectedSquadrons.Count > 1);
            CallSWFMethod("SetSpeedSliderInfo", FlashString.ToString());
        }

        stv.tacticalController.OnUseSlot(weaponKey);
    }

    public void RollOverWeaponSlot(int weaponIdx)
    {
        // The overlay receives the weapon index as a string.
        stv.tacticalOverlay.ShowWeaponRange(weaponIdx.ToString());
    }

    public void RollOutWeaponSlot()
    {
        stv.tacticalOverlay.HideWeaponRange();
    }

    /// <summary>
    /// Toggles autocast of the named module for the selected squadron, with the specials sound.
    /// </summary>
    public void AutocastSlot(string weaponKey)
    {
        AudioManager.Ref.Play("TACTICAL_SPECIALS");
        Client.Send(new ActionTacticalUserOrder(stv.tacticalController.GetSquadronShipsByID(),
            new TacticalOrderToggleModule(stv.tacticalController.SelectedSquadron.TacticalSquadron, weaponKey, true), false));
    }

    /// <summary>
    /// Toggles the weapon at this slot index for the selected squadron; no sound is played.
    /// </summary>
    public void AutocastSlot(int index)
    {
        Client.Send(new ActionTacticalUserOrder(stv.tacticalController.GetSquadronShipsByID(), new TacticalOrderToggleWeapon(stv.tacticalController.SelectedSquadron.TacticalSquadron, index), false));
    }

    /// <summary>
    /// Post effects are off while cinematic mode is on. Clearing the cached target makes the next
    /// SendCinematicData send a full panel.
    /// </summary>
    public void SetCinematicMode(bool value)
    {
        stv.tacticalCamera.GetComponentInChildren<CustomCameraPostFX>().enabled = !value;
        CallSWFMethod("SetCinematicMode", value);
        cinematicTarget = null;
        cinematicTargetLastValue = 0f;
    }

    /// <summary>
    /// Without a current take or target, the cache is cleared and nothing is sent. For the same
    /// target, the shield integrity is used while the shield exists and is above zero, otherwise
    /// the hull integrity; an unchanged value sends nothing.
    /// </summary>
    public void SendCinematicData()
    {
        FlashString.Clear();

        var currentTake = stv.tacticalController.cinematicCamera.CurrentTake;
        if (currentTake == null)
        {
            cinematicTarget = null;
            cinematicTargetLastValue = 0f;
            return;
        }

        var newTarget = currentTake.Target;
        if (newTarget == null)
        {
            cinematicTarget = null;
            cinematicTargetLastValue = 0f;
            return;
        }

        float newValue = 0f;
        if (cinematicTarget != null && newTarget == cinematicTarget)
        {
            if (newTarget.Ship.blueprint.shield != null && newTarget.Ship.shieldIntegrity > 0f)
                newValue = newTarget.Ship.shieldIntegrity;
            else
                newValue = newTarget.Ship.hullIntegrity;

            if (newValue == cinematicTargetLastValue)
                return;
        }

        cinematicTarget = newTarget;
        // The cached value is clamped at 0 and multiplies the blueprint maximum below.
        cinematicTargetLastValue = Mathf.Max(0f, newValue);

        FlashString.Append(newTarget.Ship.owner.race.logo);
        FlashString.Append(newTarget.Ship.owner.race.color);
        FlashString.Append(newTarget.Ship.blueprint.GetName());

        FlashString.Append(Localization.Get().GetText("FE_ROLE"));
        FlashString.Append("-");

        if (newTarget.Ship.blueprint.shield != null && newTarget.Ship.shieldIntegrity > 0f)
        {
            FlashString.Append(Localization.Get().GetText("FE_SHIELD_POINTS"));
            // Points are the maximum times the integrity fraction. For example, a shield strength
            // of 200 at 0.456 shows "91.2/200".
            FlashString.Append(FormatTo2Decimals(newTarget.Ship.blueprint.GetShieldStrength() * cinematicTargetLastValue) + "/" + newTarget.Ship.blueprint.GetShieldStrength());
        }
        else
        {
            FlashString.Append(Localization.Get().GetText("FE_HULL_POINTS"));
            FlashString.Append(FormatTo2Decimals(newTarget.Ship.blueprint.GetTotalHull() * cinematicTargetLastValue) + "/" + newTarget.Ship.blueprint.GetTotalHull());
        }

        FlashString.Append(Localization.Get().GetText("FE_DAMAGE_PER_SECOND"));
        FlashString.Append(newTarget.Ship.blueprint.GetTotalAttackDamage());

        FlashString.Append(Localization.Get().GetText("FE_CURRENT_SPEED"));
        // The displayed speed is the ship's speed fraction times its maxVelocity.
        FlashString.Append(newTarget.Ship.CurrentSpeedFrontend * newTarget.Ship.maxVelocity);

        CallSWFMethod("SetCinematicUI", FlashString.ToString());
    }

    public void SetButtonsDisabled()
    {
        CallSWFMethod("SetButtonsDisabled");
    }

    /// <summary>
    /// Hull types are ordered by hull class, then weapon slots, both descending. For each of the
    /// two sides, fighters are excluded, and so are root amoebas that are not destroyed.
    /// </summary>
    public void SendBattleData()
    {
        ShipHullType[] types;
        SerializedData<ShipHullType>.ToArray(out types);
        List<ShipHullType> hulls = types.OrderByDescending(s => s.hullClass).ThenByDescending(s => s.weaponSlots).ToList();

        FlashString.Clear();
        
        for (int i = 0; i < 2; ++i)
        {
            List<TacticalShip> ships = new List<TacticalShip>(stv.Battlefield.ships[i]).Where(s => !(s is TacticalFighter)).ToList();
            ships = ships.Except(ships.Where(s => s.state != TacticalObject.State.Destroyed && s is TacticalAmoeba && (s as TacticalAmoeba).isRoot)).ToList();

            Civilization civ = stv.Battlefield.factions[i].forces[0].owner;

            FlashString.PushStruct(); //EmpireDeployData
            FlashString.Append(civ.race.color);
            FlashString.Append(civ.race.logo);
            // The ship total uses the filtered list, so excluded ships are not counted.
            FlashString.Append(ships.Count);

            FlashString.PushStruct(); //HullSlot
            foreach (ShipHullType hull in hulls)
            {
                // Hulls with no ships on this side are omitted. Each listed hull sends its flag
                // type, count and key, and an empty string ends the list.
                int count = ships.Count(s => s.blueprint.hull.key == hull.key);

                if (count == 0)
                    continue;

                TacticalShip firstShip = ships.First(s => s.blueprint.hull.key == hull.key);
                FlashString.PushStruct(); //Icon
                FlashString.Append(firstShip.blueprint.hull.flagType);
                FlashString.Append(count);
                FlashString.Append(count > 0 ? ships.First(s => s.blueprint.hull.key == hull.key).blueprint.hull.key : string.Empty);
                FlashString.PopStruct(); //Icon
            }
            FlashString.Append(string.Empty);
            FlashString.PopStruct(); //HullSlot
            // The last field is true only for a side whose civilization has a non-AI player.
            FlashString.Append(
                civ.player != null && !civ.player.IsAIPlayer()
            );

            FlashString.PopStruct(); //EmpireDeployData
        }

        CallSWFMethod("FillBattleData", FlashString.ToString(), false);
    }

    /// <summary>
    /// Snapshots the selected ships of every non-invalidated squadron. A squadron with none of its
    /// ships selected still gets an empty list. The `is` checks only reject null entries.
    /// </summary>
    private void FillSelectedSquadronInfo(HashSet<TacticalSquadronVisual> squadrons)
    {
        selectedShips.Clear();
        List<TacticalShipVisual> cache = new List<TacticalShipVisual>(stv.tacticalController.selectedShips);
        foreach (TacticalSquadronVisual s in squadrons)
        {
            if (!(s is TacticalSquadronVisual))
                continue;

            TacticalSquadronVisual squad = s;

            if (squad.invalidated)
                continue;

            List<ShipData> squadData = new List<ShipData>();
            foreach (TacticalShipVisual v in squad.shipVisuals)
            {
                if (!(v is TacticalShipVisual))
                    continue;

                if (!cache.Contains(v))
                    continue;

                TacticalShip ship = v.TacticalObject as TacticalShip;
                if (ship != null)
                {
                    ShipData data = new ShipData();
                    data.ID = ship.ID;
                    // The icon uses the squadron leader's race file name with the "holographic"
                    // variant.
                    data.icon = ship.blueprint.GetIcon(squad.TacticalSquadron.leadShip.owner.race.filename, "holographic");
                    data.shieldHp = ship.shieldIntegrity;
                    data.hullHp = ship.hullIntegrity;
                    data.blueprintName = ship.blueprint.GetName();
                    data.hullName = ship.blueprint.hull.GetName();
                    data.flagType = ship.blueprint.hull.flagType;
                    squadData.Add(data);
                }
            }
            selectedShips.Add(squad.TacticalSquadron.ID, squadData);
        }
    }

    private void FillSquadronInfo(HashSet<TacticalSquadronVisual> squadrons)
    {
        FillSelectedSquadronInfo(squadrons);

        // A single selected squadron gets the detailed panel. Several squadrons get the compact
        // list.
        if (squadrons.Count == 1)
        {
            FlashString.Clear();

            TacticalSquadronVisual squad = stv.tacticalController.SelectedSquadron;

            if (squad == null || squad.invalidated)
            {
                SetButtonsDisabled();
                return;
            }

            // Stats come from the universe's copy of the lead blueprint, looked up by ID.
            ShipBlueprint blueprint = Client.GetUniverse().GetObject<ShipBlueprint>(squad.TacticalSquadron.leadShip.blueprint.ID);

            //Select Squadron
            FlashString.PushStruct(); //Selected Squadron
            FlashString.Append(blueprint.GetName());
            FlashString.Append(blueprint.hull.GetName());
            FlashString.Append(stv.tacticalController.selectedShips.Count);
            FlashString.Append(blueprint.GetIcon(squad.TacticalSquadron.leadShip.owner.race.filename, "holographic"));
            FlashString.Append(squad.TacticalSquadron.leadShip.shieldIntegrity);
            FlashString.Append(squad.TacticalSquadron.leadShip.hullIntegrity);
            FlashString.Append(squad.TacticalSquadron.leadShip.ID);
            FlashString.Append(blueprint.hull.flagType);
            FlashString.Append(squad.TacticalSquadron.ID);

            FlashString.PushStruct(); //stats
            FlashString.PushStruct(); //attack
            FlashString.Append("assets/tactical/beamattack.png");
            // Attack and defense ratings are multiplied by the number of selected ships (a rating
            // of 12 with 5 ships selected shows 60). Combat speed is not multiplied.
            FlashString.Append(blueprint.GetAttackRating(null, null) * stv.tacticalController.selectedShips.Count);
            FlashString.Append("ID_TACTICAL_ATTACK_RATING_DETAIL");
            FlashString.Append(blueprint.ID);
            FlashString.PopStruct(); //attack

            FlashString.PushStruct(); //defense
            FlashString.Append("assets/tactical/resilience.png");
            FlashString.Append(blueprint.GetDefenseRating() * stv.tacticalController.selectedShips.Count);
            FlashString.Append("ID_TACTICAL_DEFENSE_RATING_DETAIL");
            FlashString.Append(blueprint.ID);
            FlashString.PopStruct(); //defense

            FlashString.PushStruct(); //speed
            FlashString.Append("assets/tactical/speed.png");
            FlashString.Append(blueprint.GetCombatSpeed());
            FlashString.Append("ID_TACTICAL_COMBAT_SPEED");
            FlashString.Append(blueprint.ID);
            FlashString.PopStruct(); //speed

            FlashString.PopStruct(); //stats
            FlashString.PopStruct(); //Selected Squadron


            CallSWFMethod("FillSquadronInfo", FlashString.ToString());
        }
        else
        {
            FlashString.Clear();
            foreach (KeyValuePair<int, List<ShipData>> pair in selectedShips)
            {
                // Marks the primary selected squadron, whose ID must exist because
                // SelectedSquadron is dereferenced here.
                bool currentSquad = pair.Key == stv.tacticalController.SelectedSquadron.TacticalSquadron.ID ? true : false;

                FlashString.PushStruct();//Squadron
                FlashString.Append(pair.Key);
                FlashString.Append(currentSquad); //Receber o squad atual
                FlashString.PushStruct();//Ships
                foreach (ShipData data in pair.Value)
                {
                    FlashString.PushStruct();//Ship
                    FlashString.Append(data.ID);                    //Ship ID
                    FlashString.Append(data.icon);                  //Icon
                    // Hull is sent before shield here, the reverse of the ShipData field order.
                    FlashString.Append(data.hullHp);                //HullHp
                    FlashString.Append(data.shieldHp);              //ShieldHp
                    FlashString.Append(data.blueprintName);         //BlueprintName
                    FlashString.Append(data.hullName);              //HullName
                    FlashString.Append(data.flagType);   //FlagType
                    FlashString.Append(string.Empty); //Stats
                    FlashString.PopStruct(); //Ship
                }
                FlashString.Append(string.Empty);
                FlashString.PopStruct();//Ships
                FlashString.PopStruct();//Squadron
                
            }

            CallSWFMethod("FillHudSquadrons", FlashString.ToString());
        }
    }

    public void RefreshSquadronsDeployed()
    {
        // Sends the number of squadron visuals.
        CallSWFMethod("RefreshSquadronDeployed", stv.tacticalSquadronsVisuals.Count);
    }

    public void FillEnemyInfo()
    {
        // Uses the first force of the faction opposite the player's side.
        Civilization civ = stv.Battlefield.GetOppositeFaction(stv.GetPlayerSide()).forces[0].owner;

        FlashString.Clear();
        FlashString.Append(civ.race.iconIndexInUI);
        FlashString.Append(civ.race.color);

        CallSWFMethod("FillEnemyInfo", FlashString.ToString());
    }

    public void OnSplitClicked()
    {
        if (stv.tacticalController.SelectedSquadron != null)
        {
            Client.Send(new ActionTacticalSplitSquadron(stv.tacticalController.SelectedSquadron.TacticalSquadron.ID));
        }
    }

    public void OnReadyClicked()
    {
        stv.OnDeployEnded();
    }

    /// <summary>
    /// Compares only the four fields that the per-frame special update can change.
    /// </summary>
    private bool SpecialDataIsEqual(SWFTactical.WeaponData a, SWFTactical.WeaponData b)
    {
        return a.autocast == b.autocast &&
        a.cooldown == b.cooldown &&
        a.currentCooldown == b.currentCooldown &&
        a.currentQty == b.currentQty;
    }

    /// <summary>
    /// Compares the same four fields as SpecialDataIsEqual.
    /// </summary>
    private bool WeaponDataIsEqual(SWFTactical.WeaponData a, SWFTactical.WeaponData b)
    {
        return a.autocast == b.autocast &&
        a.cooldown == b.cooldown &&
        a.currentCooldown == b.currentCooldown &&
        a.currentQty == b.currentQty;
    }

    public void CenterCameraBySquadID(string squadID)
    {
        // Squadron IDs arrive as strings; int.Parse throws on text that is not an integer. The
        // extra true argument selects centering the camera, which ChangeSelectedSquadronID omits.
        stv.tacticalController.OnSquadronHudClick(int.Parse(squadID), true);
    }

    public void ChangeSelectedSquadronID(string squadID)
    {
        stv.tacticalController.OnSquadronHudClick(int.Parse(squadID));
    }

    /// <summary>
    /// Payload is ship ID, hull value, then shield value.
    /// </summary>
    public void UpdateShipIntegrity(int shipID, float hull, float shield)
    {
        FlashString.Clear();
        FlashString.Append(shipID);
        FlashString.Append(hull);
        FlashString.Append(shield);

        CallSWFMethod("UpdateShipsHullAndShield", FlashString.ToString());
    }

    public void OnAdmiralButtonClick()
    {
        // Toggles the admiral for the local player's task force with an empty ship list.
        Client.Send(new ActionTacticalUserOrder(new List<int>(), new TacticalOrderToggleAdmiral(stv.Battlefield.GetPlayerTaskForce(Client.GetLocalPlayer().playerID)), false));
    }

    /// <summary>
    /// Empty groups are skipped, but each listed group keeps its array index, so the movie can map
    /// entries back to groups. Each entry carries the group index, member count and the flag type
    /// of the group's first member.
    /// </summary>
    public void FillCommandGroups(List<TacticalShipVisual>[] groups, int idx)
    {
        TaskForce tf = stv.Battlefield.GetPlayerTaskForce(Client.GetLocalPlayer().playerID);
        Civilization civ = tf.owner;

        FlashString.Clear();

        FlashString.Append(idx);
        FlashString.Append(civ.race.color);
        FlashString.PushStruct(); //Hulls

        for (int i = 0; i < groups.Length; ++i)
        {
            if (groups[i].Count <= 0)
                continue;

            groups[i].OrderBy(p => (p.TacticalObject as TacticalShip).blueprint.hull.hullClass);

            FlashString.PushStruct(); //Hull
            FlashString.Append(i);
            FlashString.Append(groups[i].Count);
            FlashString.Append((groups[i][0].TacticalObject as TacticalShip).blueprint.hull.flagType);
            FlashString.PopStruct(); //Hull
        }

        FlashString.Append(string.Empty);
        FlashString.PopStruct(); //Hulls
        CallSWFMethod("FillCommandGroups", FlashString.ToString());
    }

    /// <summary>
    /// The group must not be empty, since its first member supplies the flag type.
    /// </summary>
    public void UpdateCommandGroupData(List<TacticalShipVisual> group, int idx)
    {
        FlashString.Clear();

        group.OrderBy(p => (p.TacticalObject as TacticalShip).blueprint.hull.hullClass);

        FlashString.Append(idx);
        FlashString.Append(group.Count);
        FlashString.Append((group[0].TacticalObject as TacticalShip).blueprint.hull.flagType);

        CallSWFMethod("UpdateCommandGroupData", FlashString.ToString());
    }

    public void UpdateSelectedCommandGroup(int idx)
    {
        CallSWFMethod("UpdateSelectedCommandGroup", idx);
    }

    public void SelectGroupByIndex(int idx)
    {
        stv.tacticalController.SelectCommandGroupByIndex(idx);
    }

    /// <summary>
    /// Takes the first CustomCameraPostFX, inactive ones included. If it was disabled, for example
    /// by SetCinematicMode, it is enabled and Reset before isOnTurn follows the overlay state.
    /// </summary>
    public void ActivatePauseOverlay(bool active)
    {
        stv.uiStateTactical.SWFTacticalPauseOverlay.Visible = active;
        CustomCameraPostFX postFx = stv.tacticalCamera.GetComponentsInChildren<CustomCameraPostFX>(true)[0];
        if (postFx != null && !postFx.enabled)
        {
            postFx.enabled = true;
            postFx.Reset();
        }

        postFx.isOnTurn = active;
    }

    /// <summary>
    /// Pauses without going through Pause, so lastTimeCompressionIndex is untouched. The running
    /// index is kept in savedTimeCompressionIdx for OnReturnFromOptions.
    /// </summary>
    public void OnOptionButtonClicked()
    {
        savedTimeCompressionIdx = stv.tacticalController.currentTimeCompressionIndex;
        stv.tacticalController.currentTimeCompressionIndex = 0;
        ActivatePauseOverlay(true);

        Client.Send(new ActionTacticalTimeCompression(stv.tacticalController.timeCompressionValues[stv.tacticalController.currentTimeCompressionIndex]));
        SetSpeedTo();

        UIManager.Get().PushState<UIStateInGameOptions>(true);
    }

    /// <summary>
    /// The number is a position among the lead ship's non-passive specials. For example, with
    /// passive A, active B and active C, 0 selects B, 1 selects C, and 2 or 3 do nothing. A special
    /// that is not ReadyToFire is ignored.
    /// </summary>
    public void OnSpecialClicked(int specialClicked)
    {
        if (stv.tacticalController.SelectedSquadron == null)
            return;

        List<TacticalShip.WeaponState> specials = stv.tacticalController.SelectedSquadron.TacticalSquadron.leadShip.specialModules.FindAll(p => !p.weaponSlot.module.isPassive);
        if (specialClicked < specials.Count && specials[specialClicked].ReadyToFire())
        {
            UseSlot(specials[specialClicked].Module.key);
        }
    }


    public void OnReturnFromOptions()
    {
        // Restores the saved index, even if it was 0, then sends it and refreshes the label.
        stv.tacticalController.currentTimeCompressionIndex = savedTimeCompressionIdx;
        ActivatePauseOverlay(false);
        Client.Send(new ActionTacticalTimeCompression(stv.tacticalController.timeCompressionValues[stv.tacticalController.currentTimeCompressionIndex]));
        SetSpeedTo();
    }

    public void OnHullIconClicked(string key)
    {
        stv.tacticalController.SelectShipGroup(key);
    }

    public void OnSkipIntroClicked()
    {
        stv.tacticalController.OnIntroComplete();
    }

    public void OnRetreatClicked()
    {
        AudioManager.Ref.Play("TACTICAL_BUTTON");
        stv.tacticalController.OnRetreatClicked();
    }

    public void OnRammingClicked()
    {
        stv.tacticalController.OnUseRamming();
    }

	#region Tooltip
	/// <summary>
	/// Tooltips are suppressed during the intro and in cinematic mode. With a selection, the lead
	/// ship's blueprint gives context and a null additionalData becomes an empty array. Without
	/// one, a null blueprint is passed and the data goes through unchanged.
	/// </summary>
	public override void OnShowTooltip(string tooltip, params object[] additionalData)
    {
        if (stv.State == StageTacticalView.GameState.Intro)
            return;

        if (stv.tacticalController.cameraMode == TacticalController.CameraMode.Cinematic)
            return;

        if (stv.tacticalController.SelectedSquadron != null)
        {
            var buildyArray = new List<object>();
            if (additionalData != null)
            {
                buildyArray.AddRange(additionalData);
            }

            UIManager.Get().ShowTooltip(TooltipGenerator.Get().GetTooltip(tooltip, stv.tacticalController.SelectedSquadron.TacticalSquadron.leadShip.blueprint, buildyArray.ToArray()), this);
        }
        else
            UIManager.Get().ShowTooltip(TooltipGenerator.Get().GetTooltip(tooltip, null, additionalData), this);
    }
    #endregion

    #region Tutorial
    /// <summary>
    /// The focused widget key is sent twice, before and inside the parameter struct, along with a
    /// constant 1 and the localized help title and description.
    /// </summary>
    public void StartGuidedTutorial(MessageGuidedTutorial msgGuidedTutorial)
    {
        FlashString.Clear();
        FlashString.Append(msgGuidedTutorial.widgetToFocusKey);

        FlashString.PushStruct(); //tutparams
        FlashString.Append(msgGuidedTutorial.widgetToFocusKey);
        FlashString.Append(1);
        FlashString.Append(Localization.Get().GetText(msgGuidedTutorial.keyHelpTitle));
        FlashString.Append(Localization.Get().GetText(msgGuidedTutorial.keyHelpDescription));
        FlashString.PopStruct(); //tutparams

        CallSWFMethod("SetTutorialState", FlashString.ToString());
    }

    public void DisableGuidedTutorial()
    {
        CallSWFMethod("DisabledTutorial");
    }
    #endregion

    #region Damage Debug
    public void UpdateTargetedWeapon(int index)
    {
        CallSWFMethod("UpdateTargetedWeapon", index);
    }

    public void UpdateTargetedSpecial(string key)
    {
        CallSWFMethod("UpdateTargetedSpecial", key);
    }
    #endregion

    #region Notification
    public void PushNotification(MessageTacticalNotification msg)
    {
        // The id is assigned from the counter, and the whole list is resent after every change.
        msg.id = ++notificationID;
        notifications.Add(msg);
        RefreshNotifications();
    }

    /// <summary>
    /// Unknown ids are ignored. A non-zero clicked moves the camera to the first ship of the
    /// squadron named by contextID when that squadron still has ship visuals.
    /// </summary>
    public void ClearNotification(int id, int clicked)
    {
        MessageTacticalNotification msgNotification = notifications.Find(n => n.id == id);

        if (msgNotification != null)
        {
            TacticalSquadronVisual squadVisual;
            if (stv.tacticalSquadronsVisuals.TryGetValue(msgNotification.contextID, out squadVisual))
            {
                if (squadVisual.shipVisuals.Count > 0 && clicked != 0)
                    stv.tacticalController.tacticalCamera.SetWantedPos(squadVisual.shipVisuals[0].transform.position);
            }

            notifications.Remove(msgNotification);
            RefreshNotifications();
        }
    }

    public void ClearAllNotification()
    {
        notifications.Clear();
        RefreshNotifications();
    }

    /// <summary>
    /// Resends every notification as id, icon and text. The text is built from the type's
    /// description and the two parameters. An empty list sends an empty payload.
    /// </summary>
    private void RefreshNotifications()
    {
        FlashString.Clear();

        for (int i = 0; i < notifications.Count; ++i)
        {
            MessageTacticalNotification msg = notifications[i];
            TacticalNotificationType notificationType = TacticalNotificationType.Get(msg.type);
            string text = Localization.Format(notificationType.description, msg.param1, msg.param2);

            FlashString.PushStruct(); //notification
            FlashString.Append(msg.id);
            FlashString.Append(notificationType.icon);
            FlashString.Append(text);
            FlashString.PopStruct(); //notification
        }

        CallSWFMethod("RefreshNotifications", FlashString.ToString());
    }
    #endregion

    /// <summary>
    /// Formats with one or two decimals and falls back to the truncated integer when the result
    /// ends with ".0" or "00". For example, 91.25 gives "91.25", 91.2 gives "91.2", and 100.0 gives
    /// "100".
    /// </summary>
    private string FormatTo2Decimals(float value)
    {
        string ret = StringEnrichment.Format("{0:0.0#}", value);

        if (ret.EndsWith("00") || ret.EndsWith(".0"))
            ret = ((int)value).ToString();

        return ret;
    }
}
