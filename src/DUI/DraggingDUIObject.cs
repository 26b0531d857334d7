/*
 * Adds mouse dragging to a DUI object. While the left button is held after a press over the
 * object, Update centres the object on the cursor and keeps it inside DUIScreenInfo.screenSize.
 * Positions are worked in the scaled screen space of DUIScreenInfo. The dead zone is given in that
 * space relative to the object, and RefreshVisuals turns it into screen pixels for
 * MouseHoverDeadZone.
 */
using System;
using UnityEngine;

namespace DUI {
  public abstract class DraggingDUIObject : DUIObject {
    protected bool dragging = false;
    public bool canDrag =true;
    protected bool validDrag =true;
    public bool canDragHoverChilds =true;
    protected Rect deadZone = new Rect(0, 0, 0, 0);
    protected Rect screenDeadZone = new Rect(0, 0, 0, 0);

    protected DraggingDUIObject() {}

    public override void Update() {
      //Start Drag
      base.Update();
      if (!canDrag)
        return;

      // A drag starts only if the press happens while the mouse is over the object and validDrag
      // is set; it ends on any left-button release.
      if (Input.GetMouseButtonDown(0)) {
        if(mouseHover && validDrag) {
          dragging = true;
        }
      }
      else if (Input.GetMouseButtonUp(0)) {
        dragging = false;
      }
      if(dragging) {
        // Input.mousePosition counts y from the bottom of the screen while GUI rects count from
        // the top, so y is flipped before scaling.
        Vector2 mousePos = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        Vector2 fixToScreenPos = DUIScreenInfo.FixToScreenSize(mousePos);

        float width = GetWidth();
        float height = GetHeight();
        // The object is centred on the cursor, then each axis is clamped on its own; with a screen
        // width of 1920, a width of 200 and the cursor at 1900, x goes from 1800 to 1720.
        float x = fixToScreenPos.x - size.x /2;
        float y = fixToScreenPos.y - size.y /2;
        //Check for any sides that leave the screen individually.
        if (x + width > DUIScreenInfo.screenSize.x) {
          x = DUIScreenInfo.screenSize.x - width;
        }
        else if (x < 0) {
          x = 0;
        }
        if (y + height > DUIScreenInfo.screenSize.y) {
          y = DUIScreenInfo.screenSize.y - height;
        }
        else if (y < 0) {
          y = 0;
        }
        position.x = x;
        position.y = y;
      }
    }

    public override void RefreshVisuals() {
      //we need to refresh the deadZones for our controls when screenRect change like when its Draged for example
      base.RefreshVisuals();
      if (deadZone.width > 0 && deadZone.height > 0) {
        // Scales the dead zone from scaled units to pixels, then offsets it by the object's screen
        // rect: with a scaled width of 1920 and Screen.width 960, a deadZone.x of 100 becomes 50
        // pixels right of the object's left edge.
        float x =Screen.width*deadZone.x / DUIScreenInfo.screenSize.x;
        float y =Screen.height*deadZone.y / DUIScreenInfo.screenSize.y;
        float width= Screen.width*deadZone.width / DUIScreenInfo.screenSize.x;
        float height= Screen.height*deadZone.height / DUIScreenInfo.screenSize.y;
        screenDeadZone.x = x + screenRect.x;
        screenDeadZone.y = y + screenRect.y;
        screenDeadZone.width = width;
        screenDeadZone.height = height;
      }
    }

    public bool MouseHoverDeadZone() {
      Vector2 mousePos = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
      if (screenDeadZone.width > 0 && screenDeadZone.height > 0) {
        return screenDeadZone.Contains(mousePos);
      }
      else {
        // With no dead zone set, the test falls back to the children's rects, each offset by this
        // object's screen position.
        var childs = GetChilds();
        for (int i = 0; i < childs.Count; i++) {
          var rect = childs[i].screenRect;
          rect.x += screenRect.x;
          rect.y += screenRect.y;
          bool mouseHoverChild = rect.Contains(mousePos);
          if (mouseHoverChild) {
            return true;
          }
        }
      }
      return false;
    }

    public void SetDeadZone(Rect deadZone) {
      // Rects with zero or negative width or height are ignored, keeping the previous dead zone.
      if (deadZone.width > 0 && deadZone.height >0) {
        this.deadZone = deadZone;
      }
    }
  }
}
