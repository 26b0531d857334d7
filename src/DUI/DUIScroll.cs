/*
 * Wraps a list of child GUI objects in a Unity IMGUI scroll view. The outer rect sets position and
 * size, while viewRect holds the scrollable content area in the 1024x748 reference units of
 * DUIScreenInfo. Each Draw rescales viewRect to pixels in RefreshVisuals, opens the scroll view,
 * draws the children and closes it, keeping the returned scroll offset for the next frame. The
 * AddButtons, SetDUILabels and SetDUIBoxes helpers replace all children with a vertical column of
 * equal-height rows, size the content to fit and scroll back to the top.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DUI
{
    public class DUIScroll : DUIObject
    {
        /// <summary>
        /// Persisted between frames: BeginScrollView returns the offset after user input and Draw
        /// stores it here.
        /// </summary>
        private Vector2 scrollPosition = Vector2.zero;
        /// <summary>
        /// Content area in reference units; screenViewRect is its pixel copy, rebuilt from it on
        /// each RefreshVisuals.
        /// </summary>
        private Rect viewRect;
        private Rect screenViewRect;

        public DUIScroll(Rect rect, Rect viewRect)
        {
            this.SetPosition(rect.x, rect.y);
            this.SetSize(rect.width, rect.height);
            this.viewRect = viewRect;
        }

        public override int AddChild(DUIObject newChild, string name)
        {
            int ret = base.AddChild(newChild, name);

            // Content height grows to the lowest child bottom edge, e.g. a child at y 40 with
            // height 30 gives 70; the width is left unchanged.
            float maxHeight = GetChilds().Max(m => m.GetPosition().y + m.GetHeight());

            SetViewRectHeight(maxHeight);
            
            return ret;
        }

        public void SetScrollPosition(Vector2 scrollPosition)
        {
            this.SetScrollPosition(scrollPosition.x, scrollPosition.y);
        }

        public void SetScrollPosition(float x, float y)
        {
            this.scrollPosition.x = x;
            this.scrollPosition.y = y;
        }

        public override void RefreshVisuals()
        {
            base.RefreshVisuals();

            // Scales reference units to pixels, the inverse of DUIScreenInfo.FixToScreenSize: on a
            // 2048-pixel-wide screen, viewRect.x 100 becomes 2048*100/1024 = 200.
            float screenViewRectX = Screen.width * viewRect.x / DUIScreenInfo.screenSize.x;
            float screenViewRectY = Screen.height * viewRect.y / DUIScreenInfo.screenSize.y;
            float screenViewRectWidth = Screen.width * viewRect.width / DUIScreenInfo.screenSize.x;
            float screenViewRectHeight = Screen.height * viewRect.height / DUIScreenInfo.screenSize.y;

            screenViewRect.x = screenViewRectX;
            screenViewRect.y = screenViewRectY;
            screenViewRect.width = screenViewRectWidth;
            screenViewRect.height = screenViewRectHeight;
        }

        public override void Draw()
        {
            if (!visible)
            {
                return;
            }

            // Refreshing on every draw keeps the pixel rects in step with the current window size.
            RefreshVisuals();

            if (guiStyle == null)
            {
                guiStyle = DUIHelper.boxStyle;
            }

            // The tint is restored after EndScrollView so it does not carry over to GUI calls
            // drawn after this scroll.
            Color oldColor = GUI.color;
            Color tmpColor = notHoverColor;

            // Hovering tints white, otherwise notHoverColor; showHoverAllways overrides both with
            // hoverColor.
            if (mouseHover)
            {
                tmpColor = Color.white;
            }
            else
            {
                tmpColor = notHoverColor;
            }

            if (showHoverAllways)
            {
                tmpColor = hoverColor;
            }
            GUI.color = tmpColor;

            // Children drawn between BeginScrollView and EndScrollView are clipped to screenRect
            // and shifted by the scroll offset; the two calls must stay paired.
            scrollPosition = GUI.BeginScrollView(screenRect, scrollPosition, screenViewRect);

            DrawChilds();

            GUI.EndScrollView();

            GUI.color = oldColor;
        }

        public void SetViewRect(Rect viewRect)
        {
            this.viewRect = viewRect;
        }

        public void SetViewSize(Vector2 size)
        {
            this.viewRect.width = size.x;
            this.viewRect.height = size.y;
        }

        public void SetViewSize(float width, float height)
        {
            this.viewRect.width = width;
            this.viewRect.height = height;
        }

        public void SetViewRectHeight(float height)
        {
            this.viewRect.height = height;
        }

        public void SetViewRectWidth(float width)
        {
            this.viewRect.width = width;
        }

        public IEnumerable<DUIButton> AddButtons(string[] buttonTitles, Rect buttonRect, float offsetX, float offsetY, GUIStyle guiStyle, DUIButton.OnButtonDelegate callback = null, DUIButton.OnButtonDelegate rightCallback = null, string buttonsLabel = "", object[] userData = null)
        {
            // Replaces every existing child. Each AddChild call below recomputes the content
            // height, which the explicit height set after the loop then overwrites.
            RemoveAllChilds();

            float oldHeight = 0;

            for (int i = 0; i < buttonTitles.Length; ++i)
            {
                DUIButton newButton = new DUIButton(buttonRect, buttonTitles[i], callback, rightCallback);
              
                if (buttonsLabel != string.Empty)
                {
                    newButton.SetLabel(buttonsLabel);
                }

                Vector2 oldPosition = newButton.GetPosition();
                // Row i sits at buttonRect.height * i + offsetY, e.g. height 30 and offsetY 5 put
                // the third button at 65; x keeps the rect's x plus offsetX.
                oldHeight = buttonRect.height * i + offsetY;
                newButton.SetPosition(oldPosition.x + offsetX, oldHeight);
                newButton.SetGUIStyle(guiStyle);

                // userData is read by the same index as buttonTitles, so it needs at least as many
                // entries.
                if (userData != null)
                {
                    newButton.SetUserData(userData[i]);
                }

                AddChild(newButton, buttonTitles[i]);
            }

            // Sets the content height to the last row's bottom, offsetY included.
            SetViewRectHeight(buttonRect.height * buttonTitles.Length + offsetY);
            // Rebuilt content starts scrolled to the top.
            SetScrollPosition(0, 0);

            return GetChilds<DUIButton>(false);
        }

        public void SetDUILabels(List<string> labelTitles, Rect labelRect, int heightInLabels, float offsetX, float offsetY, float heightOffset, GUIStyle guiStyle = null)
        {
            SetDUILabels(labelTitles.ToArray(), labelRect, heightInLabels, offsetX, offsetY, heightOffset, guiStyle);
        }

        public void SetDUILabels(string[] labelTitles, Rect labelRect, int heightInLabels, float offsetX, float offsetY, float heightOffset, GUIStyle guiStyle = null)
        {
            RemoveAllChilds();

            AddLabels(labelTitles, labelRect, offsetX, offsetY, guiStyle);

            // Content height is one row more than the label count, minus heightOffset: 5 labels of
            // height 20 with heightOffset 10 give 20*6-10 = 110.
            SetViewRectHeight(labelRect.height * (labelTitles.Length + 1) - heightOffset);
            SetScrollPosition(0, 0);

            if (labelTitles.Length < heightInLabels)
            {
                heightInLabels = labelTitles.Length;
            }

        }

        private void AddLabels(List<string> titles, Rect rect, float offsetX, float offsetY, GUIStyle guiStyle = null)
        {
            this.AddLabels(titles.ToArray(), rect, offsetX, offsetY, guiStyle);
        }

        private void AddLabels(string[] titles, Rect rect, float offsetX, float offsetY, GUIStyle guiStyle = null)
        {
            float oldHeight = 0;

            for (int i = 0; i < titles.Length; ++i)
            {
                DUILabel newLabel = new DUILabel(rect, titles[i], 0f);
                Vector2 oldPosition = newLabel.GetPosition();

                // Same row layout as AddButtons: label i sits at rect.height * i + offsetY.
                oldHeight = rect.height * i + offsetY;

                newLabel.SetPosition(oldPosition.x + offsetX, oldHeight);
                newLabel.SetGUIStyle(guiStyle);

                AddChild(newLabel, titles[i]);
            }
        }

        private void SetDUIBoxes(List<string> boxesTitles, Rect boxRect, int heightInBoxes, float offsetX, float offsetY, float heightOffset, GUIStyle guiStyle = null)
        {
            this.SetDUIBoxes(boxesTitles.ToArray(), boxRect, heightInBoxes, offsetX, offsetY, heightOffset, guiStyle);
        }

        public void SetDUIBoxes(string[] boxesTitles, Rect boxRect, int heightInBoxes, float offsetX, float offsetY, float heightOffset, GUIStyle guiStyle = null)
        {
            RemoveAllChilds();

            AddBoxes(boxesTitles, boxRect, offsetX, offsetY, guiStyle);

            // Boxes use the same sizing as SetDUILabels: one spare row, less heightOffset.
            SetViewRectHeight(boxRect.height * (boxesTitles.Length + 1) - heightOffset);
            SetScrollPosition(0, 0);

            if (boxesTitles.Length < heightInBoxes)
            {
                heightInBoxes = boxesTitles.Length;
            }
        }

        private void AddBoxes(string[] boxesTitles, Rect boxRect, float offsetX, float offsetY, GUIStyle guiStyle = null)
        {
            float oldHeight = 0;

            for (int i = 0; i < boxesTitles.Length; ++i)
            {
                DUIBox newBox = new DUIBox(boxRect, boxesTitles[i]);
                Vector2 oldPosition = newBox.GetPosition();

                oldHeight = boxRect.height * i + offsetY;
                newBox.SetPosition(oldPosition.x + offsetX, oldHeight);
                newBox.SetGUIStyle(guiStyle);

                AddChild(newBox, boxesTitles[i]);

            }
        }

        public void SetEnableButtons(bool enable)
        {
            // Changes only the children returned as DUIButton; labels and boxes are left as they
            // are.
            List<DUIButton> buttons = GetChilds<DUIButton>(false).ToList();

            for (int i = 0; i < buttons.Count; ++i)
            {
                buttons[i].SetEnable(enable);
            }
        }

        public Vector2 GetScrollPosition()
        {
            return scrollPosition;
        }

        public void SetUserDataToEachButtonChild(object[] parameters )
        {
            DUIButton[] buttonChilds = GetChilds<DUIButton>(false).ToArray();

            // Values are assigned by position in the order GetChilds returns the buttons; on a
            // count mismatch nothing is assigned.
            if (buttonChilds.Length != parameters.Length)
            {
                Debug.LogError("[DUIScroll] SetUserDataToEachButtonChild() Error! buttonchilds not match with parameters user data! return!");
                return;
            }

            for (int i = 0; i < buttonChilds.Length; i++)
            {
                buttonChilds[i].SetUserData(parameters[i]);
            }
        }
    }
}
