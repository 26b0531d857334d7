/*
 * Draws an immediate-mode button through Unity's GUI.Button at the object's screen rectangle,
 * tinted by its enabled and hover state. A left or right click calls the matching delegate. Title
 * and tooltip both come from the constructor's title, and SetTitle keeps them in sync.
 */
using UnityEngine;

namespace DUI
{
	public class DUIButton : DUIObject
	{
		public delegate void OnButtonDelegate(DUIButton button);
		public OnButtonDelegate onPressedCallback;
		public OnButtonDelegate onRightPressedCallback;
		public OnButtonDelegate onMouseOver;
		
		GUIContent guiContent;
        bool enable = true;
		
		protected Color disabledColor = DUIHelper.hoverAndDisabledColor;
		protected Color notHoverAndDisabledColor = DUIHelper.notHoverAndDisabledColor;
		protected Color pressedColor = Color.red;
		
		public DUIButton(Rect rect, string title, OnButtonDelegate onPressedDelegate = null,
				OnButtonDelegate onRightPressedDelegate = null)
		{
			SetPosition(rect.x, rect.y);
			SetSize(rect.width, rect.height);			
			
			this.title = title;
			guiContent = new GUIContent(title, title);
			
			onPressedCallback = onPressedDelegate;
			onRightPressedCallback = onRightPressedDelegate;
		}
		
		public void SetTexture(Texture2D texture)
		{
			guiContent.image = texture;
		}
		
		public override void Draw()
		{
			if(!visible)
				return;
			
			RefreshVisuals();

            // Set default button style if no style is specified
            if (guiStyle == null)
                guiStyle = DUIHelper.buttonStyle;
            
            // GUI.enabled and GUI.color are saved here and restored after the call, so this
            // button's state does not leak into later controls.
            bool guiEnabled = GUI.enabled;
            GUI.enabled = enable;
			
			Color originalGUIColor = GUI.color;
			
			// When enabled, the tint is the hover or not-hover color. When disabled, it is
			// disabledColor on hover and notHoverAndDisabledColor otherwise. showHoverAllways
			// overrides all of these with hoverColor.
			Color drawingColor = hoverColor;
			if(enable)
			{
				if(!mouseHover)
					drawingColor = notHoverColor;
			}
			else
			{
				if(mouseHover)					
					drawingColor = disabledColor;
				else
					drawingColor = notHoverAndDisabledColor;
			}
			
			if(showHoverAllways)
				drawingColor = hoverColor;
			
			GUI.color = drawingColor;
			
			if(GUI.Button(screenRect, guiContent, guiStyle))
			{
				// Event.current.button tells which mouse button clicked: 0 runs the left callback
				// and 1 the right. A missing callback is skipped.
				if(Event.current.button == 0)
				{
					// The pressed tint is set before the callback runs and is reset to the
					// original color right after, so it only affects GUI drawn inside the
					// callback.
					GUI.color = pressedColor;
					
					if(onPressedCallback != null)
						onPressedCallback(this);
				}
				else if(Event.current.button == 1)
				{
					if(onRightPressedCallback != null)
						onRightPressedCallback(this);
				}
			}
			
			GUI.color = originalGUIColor;
			
			GUI.enabled = guiEnabled;
			
			base.Draw();
		}
		
		public void SetEnable(bool enable)
		{
			this.enable = enable;
		}
		
		public bool GetEnable()
		{
			return enable;
		}
		
		public virtual void SetDisabledColor(Color disabledColor)
		{
			this.disabledColor = disabledColor;
		}

		public override void SetTitle(string title) 
		{
			base.SetTitle(title);
			guiContent.text = title;
			guiContent.tooltip = title;
		}		
	}
}
