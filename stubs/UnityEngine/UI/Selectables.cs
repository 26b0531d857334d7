// Stand-in for the engine's uGUI controls (plain placeholders: they hold their values and their listener
// lists; nothing is drawn and no pointer or keyboard input reaches them).
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class Selectable : UIBehaviour
	{
		public bool interactable = true;

		/// <summary>
		/// Reads only the field, while the engine's IsInteractable also gives false when a parent
		/// CanvasGroup blocks interaction.
		/// </summary>
		public bool IsInteractable() { return interactable; }

		public void Select()
		{
			if (EventSystem.current != null)
				EventSystem.current.SetSelectedGameObject(gameObject);
		}

		/// <summary>
		/// These always give null, while the engine's versions find the neighbouring Selectable
		/// from the navigation settings.
		/// </summary>
		public Selectable FindSelectableOnUp() { return null; }
		public Selectable FindSelectableOnDown() { return null; }
		public Selectable FindSelectableOnLeft() { return null; }
		public Selectable FindSelectableOnRight() { return null; }
	}

	public class Button : Selectable
	{
		public class ButtonClickedEvent : UnityEvent { }

		public ButtonClickedEvent onClick = new ButtonClickedEvent();
	}

	public class Toggle : Selectable
	{
		public bool isOn;
	}

	public class Scrollbar : Selectable
	{
		public class ScrollEvent : UnityEvent<float> { }

		public float value;
		public ScrollEvent onValueChanged = new ScrollEvent();
	}

	public class InputField : Selectable
	{
		public class SubmitEvent : UnityEvent<string> { }
		public class OnChangeEvent : UnityEvent<string> { }

		public string text = "";
		public SubmitEvent onEndEdit = new SubmitEvent();
		public OnChangeEvent onValueChange = new OnChangeEvent();
	}

	public class Dropdown : Selectable
	{
		public class OptionData
		{
			public string text;
			public Sprite image;
		}

		public class DropdownEvent : UnityEvent<int> { }

		public int value;
		public List<OptionData> options = new List<OptionData>();
		public DropdownEvent onValueChanged = new DropdownEvent();
	}

	public class ScrollRect : UIBehaviour
	{
		public RectTransform content;
	}

	public class HorizontalLayoutGroup : UIBehaviour { }

	public class GraphicRaycaster : UIBehaviour { }
}
