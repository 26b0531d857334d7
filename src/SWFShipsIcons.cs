/*
 * Keeps the Flash fleet-icon layer in step with fleet icon objects in the galaxy view. Callers
 * queue work through AddFleetIconFlag, RemoveFleetIconFlag and RefreshFleetIconFlag. These move
 * each icon between four lists: to add, to remove, changed and unchanged.
 * FlushFleetIconFlagsChangesToFlash then applies the queue in a fixed order: drop destroyed icons,
 * send removals, resend positions of unchanged icons, resend full data for changed ones, and
 * create new ones. Changed and new icons end the flush in the unchanged list. Screen positions
 * come from the game camera mapped onto a stage centred at 960×540.
 */
using System.Collections.Generic;
using UnityEngine;

using Backend;
using Backend.Civilizations;

using GameCore.Utils;
using Scaleform;


public class SWFShipsIcons : SWFMovie
{
   /// <summary>
   /// Half-size of the Flash stage; the camera viewport centre maps to this point.
   /// </summary>
   const float    FLAWIDTH_HALF            = 960.0f;
   const float    FLAHEIGHT_HALF           = 540.0f;

   StageGalaxyView galaxyView;

   /// <summary>
   /// Together these four lists hold each tracked icon in at most one of them; the transition
   /// methods below keep that rule.
   /// </summary>
   List<FleetIconStarSystem2> iconFlagsToAdd = new List<FleetIconStarSystem2>();   //Flags that were not contained on previous frame flags
   List<FleetIconStarSystem2> iconFlagsToRemove = new List<FleetIconStarSystem2>();//Flags that were contained on previous frame flags, but not contained
   List<FleetIconStarSystem2> iconFlagsChanged = new List<FleetIconStarSystem2>();   //Flags that already exist on previous frame flags with different params
   List<FleetIconStarSystem2> iconFlagsNotChanged = new List<FleetIconStarSystem2>();//Flags that already exist on previous frame flags with same params

   bool dirtyPositions = false;
   
   public SWFShipsIcons(string swfPath)
      : base(swfPath, ScaleModeType.SM_NoScale)
   {
   }

   public override void OnPopped(UIState byState)
   {
      this.Cleanup();

      base.OnPopped(byState);
   }

   public void Initialize() 
   {
      galaxyView = GameStage.Ref.GetStage<StageGalaxyView>();
   }

   public void Cleanup() 
   {
      this.iconFlagsToRemove.AddRange(this.iconFlagsChanged);
      this.iconFlagsToRemove.AddRange(this.iconFlagsNotChanged);

      this.iconFlagsToAdd.Clear();
      this.iconFlagsChanged.Clear();
      this.iconFlagsNotChanged.Clear();

      this.InternalRemoveFleetIconFlagsFromFlash();
   }

   /// <summary>
   /// True when a flush would send anything to Flash.
   /// </summary>
   public bool IsDirty() {
      return dirtyPositions || iconFlagsChanged.Count > 0 || iconFlagsToAdd.Count > 0 || iconFlagsToRemove.Count > 0;
   }

   public void AddFleetIconFlag(FleetIconStarSystem2 icon) 
   {
      // Icons with no tracked fleet, or owned by monster or Orion civilizations, are never queued.
      if (icon.FirstTrackedFleet == null) return;

      if(icon.FirstTrackedFleet.Owner is MonsterCivilization || icon.FirstTrackedFleet.Owner is OrionCivilization)
      {
         return ;//!! This shouldn't be happening but it is, hopefully this will mitigate the problem for now.
      }

      // An icon removed and re-added before a flush still exists in Flash, so it is refreshed
      // rather than created again.
      if (this.iconFlagsToRemove.Contains(icon))
      {
         this.iconFlagsToRemove.Remove(icon);
         this.iconFlagsChanged.Add(icon);
      }
      else if (this.iconFlagsChanged.Contains(icon))
      {
         return ;//already exists
      }
      else if (this.iconFlagsNotChanged.Contains(icon))
      {
         this.iconFlagsChanged.Add(icon);
         this.iconFlagsNotChanged.Remove(icon);
      }
      else if (this.iconFlagsToAdd.Contains(icon))
      {
         return ;//already exists
      }
      else 
      {
         this.iconFlagsToAdd.Add(icon);
      }
   }

   /// <summary>
   /// Icons not yet sent are simply dropped; icons already in Flash are queued for removal. Unknown
   /// icons are ignored.
   /// </summary>
   public void RemoveFleetIconFlag(FleetIconStarSystem2 icon)
   {
      if (this.iconFlagsToAdd.Contains(icon))
      {
         this.iconFlagsToAdd.Remove(icon);
      }
      else if (this.iconFlagsChanged.Contains(icon))
      {
         this.iconFlagsChanged.Remove(icon);
         this.iconFlagsToRemove.Add(icon);
      }
      else if (this.iconFlagsNotChanged.Contains(icon))
      {
         this.iconFlagsNotChanged.Remove(icon);
         this.iconFlagsToRemove.Add(icon);
      }
      else if (this.iconFlagsToRemove.Contains(icon))
      {
         return ;//already exists
      }
   }

   public void RefreshFleetIconFlag(FleetIconStarSystem2 icon)
   {
      if (icon.FirstTrackedFleet == null) return;
      if(icon.FirstTrackedFleet.Owner is MonsterCivilization || icon.FirstTrackedFleet.Owner is OrionCivilization)
      {
         return;
      }

      if (this.iconFlagsToAdd.Contains(icon))
      {
         return ;//already exists
      }
      else if (this.iconFlagsChanged.Contains(icon))
      {
         return ;//already exists
      }
      else if (this.iconFlagsNotChanged.Contains(icon))
      {
         this.iconFlagsChanged.Add(icon);
         this.iconFlagsNotChanged.Remove(icon);
      }
      else if (this.iconFlagsToRemove.Contains(icon))
      {
         // Previous Remove called before refresh call happening on the same frame!!
      }
      else
      {
         this.iconFlagsToAdd.Add(icon);
      }
   }

   public void SetDirtyIconFlagsPositions() {
      this.dirtyPositions = true;
   }

   /// <summary>
   /// Order matters: removals go first, positions are pushed before the refresh moves changed icons
   /// into the unchanged list, and additions come last so they get positions in their own pass.
   /// </summary>
   public void FlushFleetIconFlagsChangesToFlash()
   {
      this.dirtyPositions = false;

      this.ValidateArrays();

      this.InternalRemoveFleetIconFlagsFromFlash();
      this.InternalUpdateFleetIconFlagsPositions();
      this.InternalRefreshFleetIconFlagsInfo();
      this.InternalAddFleetIconFlagsToFlash();
   }

   /// <summary>
   /// Drops icons whose Unity objects were destroyed; the implicit bool check catches destroyed
   /// objects that a plain null test misses.
   /// </summary>
   private void ValidateArrays() 
   {
      var toDestroy = new List<FleetIconStarSystem2>();

      foreach (var it in this.iconFlagsToAdd) 
      {
         if (!it) 
         {
            toDestroy.Add(it);
            continue;
         }

         if (it == null || it.gameObject == null)
         {
            toDestroy.Add(it);
            continue;
         }
      }

      if (toDestroy.Count > 0)
      {
         Debug.LogWarning("T" + Backend.Core.Client.GetUniverse().turn + ": FleetIconFlags: Still Referencing a destroyed gameObject! Remove not properly called when FleetIcon destroyed.");
         
         foreach (var it in toDestroy) 
         {
            // Icons still waiting to be added never reached Flash, so they are only dropped, not
            // queued for removal.
            this.iconFlagsToAdd.Remove(it);
         }

         toDestroy.Clear();
      }
      foreach (var it in this.iconFlagsNotChanged)
      {
         if (!it)
         {
            toDestroy.Add(it);
            continue;
         }

         if (it == null || it.gameObject == null)
         {
            toDestroy.Add(it);
            continue;
         }
      }

      if (toDestroy.Count > 0)
      {
         Debug.LogWarning("T" + Backend.Core.Client.GetUniverse().turn + ": FleetIconFlags: Still Referencing a destroyed gameObject! Remove not properly called when FleetIcon destroyed.");
         
         foreach (var it in toDestroy) 
         {
            this.iconFlagsNotChanged.Remove(it);
         }

         // Destroyed icons from the unchanged and changed lists already exist in Flash, so they
         // are queued for removal.
         this.iconFlagsToRemove.AddRange(toDestroy);
         toDestroy.Clear();
      }
      foreach (var it in this.iconFlagsChanged)
      {
         if (!it)
         {
            toDestroy.Add(it);
            continue;
         }

         if (it == null || it.gameObject == null)
         {
            toDestroy.Add(it);
            continue;
         }
      }

      if (toDestroy.Count > 0)
      {
         Debug.LogWarning("T" + Backend.Core.Client.GetUniverse().turn + ": FleetIconFlags: Still Referencing a destroyed gameObject! Remove not properly called when FleetIcon destroyed.");
         
         foreach (var it in toDestroy) 
         {
            this.iconFlagsChanged.Remove(it);
         }

         this.iconFlagsToRemove.AddRange(toDestroy);
      }
   }

   private void InternalAddFleetIconFlagsToFlash()
   {
      foreach (var it in this.iconFlagsToAdd)
      {
         Vector2 screenPos = GetShip2DPos(it.transform.position);

         FlashString.Clear();
         FlashString.Append(it.FleetIconID);
         FlashString.Append(it.FocusedFleet.Owner.race.color);
         FlashString.Append(it.GetFleetStateName());

         string type = it.GetShipType();
         // Only the first character of the ship type is sent on creation.
         FlashString.Append(type[0]);
         FlashString.Append("unused");
         FlashString.Append(screenPos.x);
         FlashString.Append(screenPos.y);


         this.CallSWFMethod("AddShipIcon", FlashString.ToString());
      }

      //Moving added to NotChanged and UpdatePos, not optimal but works
      this.iconFlagsNotChanged.AddRange(this.iconFlagsToAdd);
      if (this.iconFlagsToAdd.Count > 0)
      {
         this.InternalUpdateFleetIconFlagsPositions();
      }
      this.iconFlagsToAdd.Clear();
   }

   private void InternalRemoveFleetIconFlagsFromFlash()
   {
      foreach (var it in this.iconFlagsToRemove)
      {
         this.CallSWFMethod("RemovePlanetInfo", it.FleetIconID);
      }

      this.iconFlagsToRemove.Clear();
   }

   /// <summary>
   /// Batches one ID/x/y struct per unchanged icon into one call, sent only when the batch is
   /// non-empty, with the scale taken from the camera's zoom curve.
   /// </summary>
   private void InternalUpdateFleetIconFlagsPositions()
   {
      FlashString.Clear();

      foreach (var it in this.iconFlagsNotChanged)
      {
         Vector2 screenPos = GetShip2DPos(it.transform.position);

         FlashString.PushStruct();
         FlashString.Append(it.FleetIconID);
         FlashString.Append(screenPos.x);
         FlashString.Append(screenPos.y);
         FlashString.PopStruct();
      }

      string flashString = FlashString.ToString();
      if (flashString.Length > 0)
      {
         float scale = galaxyView.galaxyCameraController.planetInfoScaleCurve.Evaluate(galaxyView.galaxyCameraController.zoom);
         
         this.CallSWFMethod("UpdateShipsIconsPos", flashString, 1.0f, scale);
      }
   }

   private void InternalRefreshFleetIconFlagsInfo()
   {
      FlashString.Clear();

      foreach (var it in this.iconFlagsChanged)
      {
         Vector2 screenPos = GetShip2DPos(it.transform.position);

         FlashString.PushStruct();
         FlashString.Append(it.FleetIconID);
         FlashString.Append(screenPos.x);
         FlashString.Append(screenPos.y);
         FlashString.Append(it.Owner.race.color);
         FlashString.Append(it.GetFleetStateName());

         string type = it.GetShipType();
         FlashString.Append(type);
         FlashString.Append(type);
         FlashString.PopStruct();
      }

      string flashString = FlashString.ToString();
      if (flashString.Length > 0)
      {
         int aspectRatio = 1;//Formerly used to compensate flash sizing
         float scale = galaxyView.galaxyCameraController.planetInfoScaleCurve.Evaluate(galaxyView.galaxyCameraController.zoom);

         this.CallSWFMethod("UpdateShipsIcons", flashString, (float)aspectRatio, scale);
      }

      // After their data is sent, changed icons count as unchanged until touched again.
      this.iconFlagsNotChanged.AddRange(this.iconFlagsChanged);
      this.iconFlagsChanged.Clear();
   }


   /// <summary>
   /// Adds an offset to the zoom-based scale; a curve value of 0.8 with inc 0.2 sends 1.0.
   /// </summary>
   public void UpdateShipIconScale(int fleetID, float inc)
   {
      float scale = galaxyView.galaxyCameraController.planetInfoScaleCurve.Evaluate(galaxyView.galaxyCameraController.zoom);
      scale += inc;

      this.CallSWFMethod("UpdateShipScale", fleetID, scale);
   }

   /// <summary>
   /// Viewport coordinates are 0–1 with y pointing up. At 1920×1080, viewport (0.75, 0.25) becomes
   /// (960+0.25×1920, 540+0.25×1080) = (1440, 810), with y flipped to point down.
   /// </summary>
   Vector2 GetShip2DPos(Vector3 position)
   {
      var temp = GameStage.Ref.gameCamera.WorldToViewportPoint(position);

      return new Vector2(FLAWIDTH_HALF + (temp.x - 0.5f) * Screen.width, FLAHEIGHT_HALF + (0.5f - temp.y) * Screen.height);
   }

   public override SWFMouseButton InterceptsMouseEvents()
   {
      return SWFMouseButton.NONE;
   }
}
