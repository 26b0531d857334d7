/*
 * Draggable GUI box that draws a titled container around its children, tinted by hover state, and
 * can rebuild its children as a column of labels. Draw brackets the child drawing between begin
 * and end container calls and restores the GUI color afterwards. Each SetDUILabels overload clears
 * all children first, so calling it again replaces the labels instead of appending.
 */
using UnityEngine;

namespace DUI
{
    public class DUIBox : DraggingDUIObject
    {
        public DUIBox(Rect rect, string title)
        {
            SetPosition(rect.x, rect.y);
            SetSize(rect.width, rect.height);
            this.title = title;
        }

        public override void Update()
        {
            base.Update();

            // Dragging is always allowed when canDragHoverChilds is set; otherwise it is blocked
            // while MouseHoverDeadZone reports true.
            validDrag = canDragHoverChilds ? true : !MouseHoverDeadZone();
        }

        public override void Draw()
        {
            if (!visible)
            {
                return;
            }

            RefreshVisuals();

            if (guiStyle == null)
                guiStyle = DUIHelper.boxStyle;

            // The previous color is saved so the tint covers only this box and its children.
            Color oldColor = GUI.color;

            Color color = mouseHover ? hoverColor : notHoverColor;
            if (showHoverAllways)
                color = hoverColor;

            GUI.color = color;

            DUIHelper.GUIBeginBoxContainer(screenRect, title, guiStyle);

            DrawChilds();

            DUIHelper.GUIEndBoxContainer();

            GUI.color = oldColor;
        }

        public void SetDUILabels(string[] labelTitles, Rect labelRect, float offsetX, float offsetY, float heightOffset, GUIStyle guiStyle = null)
        {
            RemoveAllChilds();
            AddLabels(labelTitles, labelRect, offsetX, offsetY, heightOffset, guiStyle);
        }

        public void SetDUILabels(string[] labelTitles, Rect[] labelRect, float offsetX, float offsetY, float heightOffset, GUIStyle guiStyle = null)
        {
            RemoveAllChilds();
            AddLabels(labelTitles, labelRect, offsetX, offsetY, heightOffset, guiStyle);
        }

        private void AddLabels(string[] titles, Rect labelRect, float offsetX, float offsetY, float heightOffset, GUIStyle guiStyle = null)
        {
            float height = 0f;
            for (int i = 0; i < titles.Length; i++)
            {
                DUILabel label = new DUILabel(labelRect, titles[i], 0f);
                Vector2 position = label.GetPosition();
                // Row i is placed at i times the label height plus offsetY plus heightOffset,
                // replacing the rect's own y; with height 20, offsetY 5 and heightOffset 10 the
                // rows land at 15, 35 and 55.
                height = (labelRect.height * i) + offsetY + heightOffset;
                label.SetPosition(position.x + offsetX, height);
                label.SetGUIStyle(guiStyle);
                AddChild(label, titles[i]);
            }
        }

        private void AddLabels(string[] titles, Rect[] labelRect, float offsetX, float offsetY, float heightOffset, GUIStyle guiStyle = null)
        {
            float height = 0f;
            for (int i = 0; i < titles.Length; i++)
            {
                DUILabel label = new DUILabel(labelRect[i], titles[i], 0f);
                Vector2 position = label.GetPosition();
                // Each row uses its own rect's height times its index, so rows stack evenly only
                // when heights match; labelRect needs at least as many entries as titles, or
                // indexing throws.
                height = (labelRect[i].height * i) + offsetY + heightOffset;
                label.SetPosition(position.x + offsetX, height);
                label.SetGUIStyle(guiStyle);
                AddChild(label, titles[i]);
            }
        }
    }
}
