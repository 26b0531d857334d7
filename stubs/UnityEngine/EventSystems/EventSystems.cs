// Stand-in for the engine's UnityEngine.EventSystems (plain placeholders: the event system holds the
// selected object; no pointer or keyboard events are raised, triggers only hold their entries).
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
	public enum EventTriggerType { PointerEnter = 0, PointerExit = 1, PointerClick = 4, Drag = 5, Select = 9 }

	public abstract class UIBehaviour : MonoBehaviour { }

	public class BaseEventData
	{
		public GameObject selectedObject { get; set; }
	}

	public class PointerEventData : BaseEventData
	{
		public GameObject pointerEnter { get; set; }
		public GameObject pointerPress { get; set; }
	}

	public class EventSystem : UIBehaviour
	{
		public static EventSystem current { get; set; }

		public GameObject currentSelectedGameObject { get; private set; }

		void OnEnable() { current = this; }

		public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }

		public void SetSelectedGameObject(GameObject selected, BaseEventData pointer) { currentSelectedGameObject = selected; }
	}

	public class EventTrigger : MonoBehaviour
	{
		public class TriggerEvent : UnityEvent<BaseEventData> { }

		public class Entry
		{
			public EventTriggerType eventID = EventTriggerType.PointerClick;
			public TriggerEvent callback = new TriggerEvent();
		}

		public List<Entry> triggers = new List<Entry>();
	}
}
