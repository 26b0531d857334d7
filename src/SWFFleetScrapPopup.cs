/*
 * Shows a confirmation popup for scrapping ships of one blueprint from a fleet. Fill stores the
 * fleet and blueprint IDs, looks up the blueprint among the local civilization's known blueprints,
 * and sends its name, icon, ship count, scrap value and fleet support figures to the Flash movie
 * through SetData. Game input is disabled from OnAdded until OnRemoved. Confirming sends an
 * ActionScrapShip with the stored IDs and closes the galaxy popup with a data reload; cancelling
 * closes it without one. Fill must run before a confirmation, because OnPopupConfirmed reads the
 * IDs it stored.
 */
using UnityEngine;
using Scaleform;

public class SWFFleetScrapPopup : SWFMovie
{
    private int fleetID;
    private int bpID;

    public SWFFleetScrapPopup(string swfPath) : base(swfPath)
    {
        this.Priority = 3;
        this.AlwaysOnTop = true;
    }

    public void Fill(int fleetID, int bpID, int currentCount)
    {
        this.fleetID = fleetID;
        this.bpID = bpID;

        FlashString.Clear();

        Backend.Civilizations.Civilization civ = Backend.Core.Client.GetLocalPlayerCivilization();
        // Fill expects bpID to be among the known blueprints; List.Find yields null when nothing
        // matches, and bp is used directly below.
        Backend.Fleets.ShipBlueprint bp = civ.knownBlueprints.Find(k => k.ID == this.bpID);

        FlashString.Append(Localization.Format("FE_SCRAPING", bp.GetName()));
        FlashString.Append(bp.hull.GetIcon(civ.race.filename, "holographic"));
        FlashString.Append(currentCount);
        FlashString.Append(bp.GetScrapValue());

        float maxFleetSupport = civ.CalculateFleetSupport(true);
        float totalFleetSupportCost = civ.CalculateTotalFleetSupportCost();
        float shipSupportCost = bp.GetSupportCost();

        FlashString.Append(shipSupportCost);
        FlashString.Append(totalFleetSupportCost);
        FlashString.Append(maxFleetSupport);

        FlashString.Append(bp.hull.GetName());
        FlashString.Append(bp.GetName());

        CallSWFMethod("SetData", FlashString.ToString());
    }

    public override void OnAdded(UIState byState)
    {
        base.OnAdded(byState);
        GameInput.Get().RequestDisableInput(this);
    }

    public override void OnRemoved(UIState byState)
    {
        base.OnRemoved(byState);
        GameInput.Get().ReleaseDisableInput(this);
    }

    public void OnPopupConfirmed(int quantity)
    {
        Backend.Core.Client.Send(new Backend.Civilizations.ActionScrapShip(Backend.Core.Client.GetLocalPlayerCivilization(), this.fleetID, this.bpID, quantity));
        Close(true);
    }

    public void OnPopupCancel()
    {
        Close(false);
    }

    private void Close(bool reloadData)
    {
        // Closing goes through the galaxy UI state rather than this movie; reloadData is true
        // after a scrap and false after a cancel.
        UIManager.Get().GetState<UIStateGalaxy>(0, string.Empty).ClosePopup(reloadData);
    }

    public override void OnUpdate()
    {
        base.OnUpdate();
        // The CONFIRM navigation action only counts while the movie accepts mouse events, and it
        // always scraps a quantity of 1.
        if (AcceptMouseEvents() != SWFMouseButton.NONE)
        {
            if (GameInput.Get().GetNavigationActionDown("CONFIRM"))
                OnPopupConfirmed(1);
        }
    }
}
