/*
 * Builds a dropdown from a title button and a scroll list of buttons, and shows only one of them
 * at a time. The list opens when the title is pressed, or on mouse entry in MOUSE_HOVER mode.
 * ShowScroll grows the box to the list height and HideScroll shrinks it back to the title height.
 * Each item press goes through OnScrollButtonPressed, which marks the selection, closes the list
 * if asked, then forwards to the caller's delegate. With resize enabled, opening triples the
 * widths and hides the parent's other children, and closing reverses both using widths captured on
 * the first open.
 */
using System;
using System.Linq;
using UnityEngine;
namespace DUI
{
    public class DUIDropdown : DUIBox
    {
        public bool hideOnClick = true;
        public DUIButton.OnButtonDelegate onButtonTitlePressed;
        public DUIButton.OnButtonDelegate onButtonPressedDelegate;
        public DUIButton.OnButtonDelegate onRightButtonPressedDelegate;
        public bool markLastButton = true;
        /// <summary>
        /// Not-hover colour given to the chosen item while markLastButton is set;
        /// SetSelectedButtonColor only affects selections made after it is called.
        /// </summary>
        private Color selectedButtonColor = Color.cyan;
        private DUIScroll mainScroll;
        private DUIButton mainButton;
        private Rect scrollButtonRect;
        /// <summary>
        /// Decides whether mouse entry opens the list; mouse exit closes it in both modes.
        /// </summary>
        private DUIDropdown.DropdownType dropDownType;
        /// <summary>
        /// The marked item and its own not-hover colour from before it was tinted, kept so the
        /// colour can be put back when another item is chosen or Reset runs.
        /// </summary>
        private DUIButton lastButton;
        private Color lastButtonNonHoverColor;
        private bool isOpen;
        /// <summary>
        /// The widths below are zero until the first resized open captures them; they are never
        /// re-read after that.
        /// </summary>
        private bool resizeWhenOver;
        private float originalWidth;
        private float originalButtonWidth;
        public DUIDropdown(string title, Rect buttonRect, int heightInButtons, string[] scrollButtonsTitles, GUIStyle guiStyle, string buttonLabel, DUIButton.OnButtonDelegate onButtonPressedDelegate, DUIButton.OnButtonDelegate onRightButtonPressedDelegate = null, DUIDropdown.DropdownType dropDownType = DUIDropdown.DropdownType.CLICK)  : base(buttonRect, String.Empty)
        {
            // Returned by GetScrollButtonRect; the same rect sizes the title button and every list
            // row.
            this.scrollButtonRect = buttonRect;
            // Visible rows are capped by the item count: asking for 8 rows with 3 titles gives a
            // list 3 rows tall.
            float rowCount = heightInButtons;
            if (scrollButtonsTitles.Length < rowCount)
            {
                rowCount = scrollButtonsTitles.Length;
            }
            Rect scrollRect = new Rect(0f, 0f, buttonRect.width, buttonRect.height * rowCount);
            this.canDrag = false;
            this.mainButton = new DUIButton(buttonRect, title, new DUIButton.OnButtonDelegate(this.OnButtonTitlePressed), null);
            this.mainButton.SetGUIStyle(guiStyle);
            // The content area holds all rows plus one unit: 10 titles of height 20 give 201,
            // while 8 visible rows are 160 tall, so the list scrolls.
            Rect viewRect = new Rect(0f, 0f, scrollRect.width, buttonRect.height * scrollButtonsTitles.Length + 1f);
            this.mainScroll = new DUIScroll(scrollRect, viewRect);
            this.mainScroll.AddButtons(scrollButtonsTitles, buttonRect, 0f, 0f, guiStyle, new DUIButton.OnButtonDelegate(this.OnScrollButtonPressed), new DUIButton.OnButtonDelegate(this.OnScrollRightButtonPressed), buttonLabel, null);
            // Starts closed, so the box keeps buttonRect's size until ShowScroll changes its
            // height.
            this.mainScroll.SetVisible(false);
            base.AddChild(this.mainButton, -1);
            base.AddChild(this.mainScroll, -1);
            this.onButtonPressedDelegate = onButtonPressedDelegate;
            this.onRightButtonPressedDelegate = onRightButtonPressedDelegate;
            this.SetDropdownType(dropDownType);
        }

        public void SetDropdownType(DUIDropdown.DropdownType dropDownType)
        {
            this.dropDownType = dropDownType;
        }

        public DUIButton GetDUIButtonTitle()
        {
            return this.mainButton;
        }

        public DUIScroll GetDUIScroll()
        {
            return this.mainScroll;
        }

        private void OnButtonTitlePressed(DUIButton button)
        {
            // Opening runs before the optional title callback, so that callback already sees
            // IsOpen return true.
            this.ShowScroll();
            if (this.onButtonTitlePressed != null)
            {
                this.onButtonTitlePressed(button);
            }
        }

        public void SetResizeWhenOver(bool resizeWhenOver)
        {
            this.resizeWhenOver = resizeWhenOver;
        }

        public void ShowScroll()
        {
            // The box height follows the list so the open list fits, and the scroll returns to the
            // top on every open.
            this.SetHeight(this.mainScroll.GetHeight());
            this.mainScroll.SetScrollPosition(0f, 0f);
            this.mainButton.SetVisible(false);
            this.mainScroll.SetVisible(true);
            if (this.resizeWhenOver)
            {
                // Zero means not yet captured, so repeated opens reuse the first widths and don't
                // compound: 100 becomes 300 each time, never 900.
                if (this.originalWidth == 0f)
                {
                    this.originalWidth = this.GetWidth();
                }
                if (this.originalButtonWidth == 0f)
                {
                    // First throws on an empty list, so resize mode needs at least one item by the
                    // first open.
                    this.originalButtonWidth = Enumerable.First<DUIButton>(this.mainScroll.GetChilds <DUIButton>(false)).GetWidth();
                }
                // The open width is three times the closed width: a 100-wide box with 90-wide rows
                // becomes 300 and 270.
                float openWidth = this.originalWidth * 3f;
                float openButtonWidth = this.originalButtonWidth * 3f;
                if (openWidth != 0)
                {
                    // Every other child of the parent is hidden while the widened list shows, and
                    // HideScroll shows them again; this needs a parent to be set.
                    this.SetWidth(openWidth);
                    this.mainScroll.SetWidth(openWidth);
                    (from m in (from m in base.GetParent().GetChilds()
                                where m != this
                                select m)
                     select m).ToList<DUIObject>().ForEach(delegate(DUIObject m)
                     {
                         m.SetVisible(false);
                     });
                }
                if (openButtonWidth != 0)
                {
                    (from m in this.mainScroll.GetChilds <DUIButton>(false)
                     select m).ToList<DUIButton>().ForEach(delegate(DUIButton m)
                    {
                        m.SetWidth(openButtonWidth);
                    });
                }
            }
            this.isOpen = true;
        }

        public void HideScroll()
        {
            // The box shrinks to the title height and visibility is swapped back before any widths
            // are restored.
            this.SetHeight(this.mainButton.GetHeight());
            this.mainButton.SetVisible(true);
            this.mainScroll.SetVisible(false);
            if (this.resizeWhenOver)
            {
                // Restores only when a widened width is in place and a width was captured; every
                // other child of the parent is then set visible.
                if (this.GetWidth() != this.originalWidth && this.originalWidth != 0)
                {
                    this.SetWidth(this.originalWidth);
                    this.mainScroll.SetWidth(this.originalWidth);
                    (from m in (from m in base.GetParent().GetChilds()
                                where m != this
                                select m)
                     select m).ToList<DUIObject>().ForEach(delegate(DUIObject m)
                     {
                         m.SetVisible(true);
                     });
                }
                // FirstOrDefault accepts an empty list, for example right after
                // SetDUIScrollButtons has rebuilt the rows.
                DUIButton dUIButton = Enumerable.FirstOrDefault<DUIButton>(this.mainScroll.GetChilds <DUIButton>(false));
                if (dUIButton != null && dUIButton.GetWidth() != this.originalButtonWidth && this.originalButtonWidth != 0f)
                {
                    (from m in this.mainScroll.GetChilds <DUIButton>(false)
                     select m).ToList<DUIButton>().ForEach(delegate(DUIButton m)
                    {
                        m.SetWidth(this.originalButtonWidth);
                    });
                }
            }
            this.isOpen = false;
        }

        private void OnScrollButtonPressed(DUIButton button)
        {
            // The selection is marked before the list closes and before the caller's callback
            // runs, so the callback sees the new selection.
            this.OnSelectItem(button);
            if (this.hideOnClick)
            {
                this.HideScroll();
            }
            if (this.onButtonPressedDelegate != null)
            {
                this.onButtonPressedDelegate(button);
            }
        }

        /// <summary>
        /// Right presses close the list and notify the caller but leave the marked selection
        /// unchanged.
        /// </summary>
        private void OnScrollRightButtonPressed(DUIButton button)
        {
            if (this.hideOnClick)
            {
                this.HideScroll();
            }
            if (this.onRightButtonPressedDelegate != null)
            {
                this.onRightButtonPressedDelegate(button);
            }
        }

        private void OnSelectItem(DUIButton button)
        {
            // The previous item's saved colour goes back before the new one is saved, so choosing
            // the same item twice saves its untinted colour again.
            if (this.markLastButton && this.lastButton != null)
            {
                this.lastButton.SetNotHoverColor(this.lastButtonNonHoverColor);
            }
            this.lastButtonNonHoverColor = button.GetNotHoverColor();
            this.lastButton = button;
            if (this.markLastButton)
            {
                this.lastButton.SetNotHoverColor(this.selectedButtonColor);
            }
        }

        public void ForceSelectItemByIndex(int index)
        {
            // Out-of-range indexes are ignored; a valid index marks the item without closing the
            // list or calling any delegate.
            if (index >= 0 && index < this.mainScroll.GetChilds().Count)
            {
                this.OnSelectItem((from m in this.mainScroll.GetChilds <DUIButton>(false)
                                   select m).ToList<DUIButton>()[index]);
            }
        }

        private DUIButton GetSelectedButton()
        {
            return this.lastButton;
        }

        public override void OnMouseEnterHover(DUIObject duiObject)
        {
            base.OnMouseEnterHover(duiObject);
            // Hover opening does nothing while the title button is disabled.
            if (this.dropDownType == DUIDropdown.DropdownType.MOUSE_HOVER && this.mainButton.GetEnable())
            {
                this.ShowScroll();
            }
        }

        public override void OnMouseExitHover(DUIObject duiObject)
        {
            base.OnMouseExitHover(duiObject);
            // Closes in both modes, so a list opened by a click also closes once the mouse leaves.
            this.HideScroll();
        }

        public Rect GetScrollButtonRect()
        {
            return this.scrollButtonRect;
        }

        public void SetDUIScrollButtons(string[] scrollButtonsTitles, Rect buttonRect, int heightInButtons, GUIStyle guiStyle, string buttonLabel, DUIButton.OnButtonDelegate onButtonPressedDelegate, DUIButton.OnButtonDelegate onRightButtonPressedDelegate = null)
        {
            // Rows are rebuilt with the same internal handlers, so marking and hide-on-click keep
            // working; only the outer delegates are replaced.
            this.mainScroll.RemoveAllChilds();
            this.mainScroll.AddButtons(scrollButtonsTitles, buttonRect, 0f, 0f, guiStyle, new DUIButton.OnButtonDelegate(this.OnScrollButtonPressed), new DUIButton.OnButtonDelegate(this.OnScrollRightButtonPressed), buttonLabel, null);
            // Unlike the constructor, no extra unit is added here: 10 rows of 20 give 200.
            this.mainScroll.SetViewRectHeight(buttonRect.height * scrollButtonsTitles.Length);
            this.mainScroll.SetScrollPosition(0f, 0f);
            float rowCount = heightInButtons;
            if (scrollButtonsTitles.Length < rowCount)
            {
                rowCount = scrollButtonsTitles.Length;
            }
            // The list height is capped the same way as in the constructor; the box itself takes
            // this height on the next ShowScroll.
            this.mainScroll.SetHeight(buttonRect.height * rowCount);
            this.onButtonPressedDelegate = onButtonPressedDelegate;
            this.onRightButtonPressedDelegate = onRightButtonPressedDelegate;
        }

        /// <summary>
        /// Any open list is always closed and the title shown. Disabling, or any call while the
        /// list is open, goes through HideScroll, which restores the widened sizes.
        /// </summary>
        public void SetEnable(bool enable)
        {
            this.mainButton.SetEnable(enable);
            this.mainButton.SetVisible(true);
            this.mainScroll.SetVisible(false);
            if (!enable || this.isOpen)
            {
                this.HideScroll();
            }
        }

        public void Reset(string newTitle)
        {
            // Clears the selection, restoring the item's saved colour if it was tinted, then
            // retitles the title button.
            if (this.lastButton != null)
            {
                if (this.markLastButton)
                {
                    this.lastButton.SetNotHoverColor(this.lastButtonNonHoverColor);
                }
                this.lastButton = null;
            }
            this.mainButton.SetTitle(newTitle);
        }

        public bool GetEnable()
        {
            return this.mainButton.GetEnable();
        }

        /// <summary>
        /// The title goes on the title button, not on the box.
        /// </summary>
        public override void SetTitle(string title)
        {
            this.mainButton.SetTitle(title);
        }

        public void SetSelectedButtonColor(Color color)
        {
            this.selectedButtonColor = color;
        }

        public bool IsOpen()
        {
            return this.isOpen;
        }

        public enum DropdownType
        {
            CLICK,
            MOUSE_HOVER
        }
    }
}
