/*
 * Builds a tree of immediate-mode Unity GUI elements in which each node keeps its children both in
 * an ordered list and in a dictionary keyed by an integer tag. The tag comes from a caller-given
 * integer, a hash of a name, or a shared counter. Each frame, Update walks the tree depth-first to
 * track mouse hover and fire click callbacks, and Draw walks it to rescale layout and tint
 * children. Positions and sizes are stored in design-screen units; RefreshVisuals turns them into
 * parent-relative pixel rectangles in screenRect, which Contains and ConvertToDUICoordinates then
 * add up along the parent chain.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
namespace DUI
{
	/// <summary>
	/// Abstract base node: subclasses override Draw, Update, RefreshVisuals or the hover and click
	/// hooks, and the base versions still recurse into children.
	/// </summary>
	public abstract class DUIObject {

		public OnDUIObjectCallback	onMouseEnterHoverCallback;
		public OnDUIObjectCallback 	onMouseExitHoverCallback;
		public OnDUIObjectCallback 	onLeftClickPressed;
		public OnDUIObjectCallback 	onRightClickPressed;
		public OnDUIObjectCallback 	onMiddleClickPressed;

		/// <summary>
		/// Set only through AddChild and cleared by the RemoveChild and RemoveAllChilds methods, so
		/// a node has a parent only while it is registered in that parent's collections.
		/// </summary>
		private DUIObject 	 	parent = null;
		/// <summary>
		/// Kept in step with hashedChilds by AddChild and the removal methods; this list gives draw
		/// and update order, and the dictionary gives lookup by tag.
		/// </summary>
		private List<DUIObject> childs = new List<DUIObject>();
		private Dictionary<int, DUIObject> hashedChilds = new Dictionary<int, DUIObject>();

		private int 			tagID = -1;
		private string  		label = string.Empty;
		private object 			userData;
		private Action<object>  userFunction;

		/// <summary>
		/// Written by RefreshVisuals in pixels relative to the parent's rectangle, not the whole
		/// screen, so it is only current after a Draw has run.
		/// </summary>
		public 	Rect 			screenRect = new Rect();


		protected Vector2		position = Vector2.zero;
		protected Vector2 		size = Vector2.zero;
		protected string 		title = string.Empty;
		
		protected Color hoverColor = DUIHelper.hoverColor, hoverChildColor = DUIHelper.hoverChildColor, notHoverColor = DUIHelper.notHoverColor;
		protected bool 	visible  = true;
		protected bool 	interactive  = true;

		protected bool 		showHoverAllways = false;
		protected GUIStyle 	guiStyle = null;
		/// <summary>
		/// Stays -1 until SetGUIStyle copies the style's font size; RefreshVisuals scales from this
		/// value.
		/// </summary>
		public int 		originalFontSize = -1;

		protected bool		mouseHover = false;


		public override string ToString ()
		{
			string text = "[DUIObject] tagID: [{0}] label: [{1}] title: [{2}] ";
			text = StringEnrichment.Format(text, tagID.ToString(), label, title);
			return text;
		}

		/// <summary>
		/// Shared by every instance and advanced after each successful AddChild, even when the
		/// caller supplied its own tag.
		/// </summary>
		private static int tagIDCounter = 0; //used to generate unique tag if none provided
		/// <summary>
		/// Folds characters into an int by multiplying by 31 and adding each char code, with silent
		/// wraparound in the default unchecked context; for example "ab" gives 23*31+97 = 810, then
		/// 810*31+98 = 25208. Equal names always give equal tags, and two different names that
		/// collide are rejected as duplicates by AddChild.
		/// </summary>
		public static int GetHashedName(string text)
		{
			if(text == string.Empty)
			{
				Debug.LogWarning("[DUIObject] GetHashCode() text are empty! failed to hash text!");
				return -1;
			}
			
			int hash = 23;
			foreach(char c in text)
			
			hash = hash * 31 + c;
			
			return hash;
		}

		/// <summary>
		/// Named children are stored under the hash of their name, so GetChildByName and
		/// RemoveChild(string) can find them again by hashing the same string.
		/// </summary>
		public virtual int AddChild(DUIObject newChild, string name)
		{
			//if no tag, forward to default function
			if(name == string.Empty)
			{
				Debug.LogWarning("[DUIObject] Cannot add DUIObject with empty string name!");
				newChild = null;
				return -1;
			}
			
			return AddChild(newChild, GetHashedName(name));
		}

		//-1 on error
		public virtual int AddChild(DUIObject newChild, int tagID = -1)
		{
			// Every rejection returns -1 and leaves the tree unchanged.
			if(newChild == null)
			{
				Debug.LogWarning("[DUIObject] Cannot add DUIObject NULL as child!");
				newChild = null;
				return -1;
			}

			if(this == newChild)
			{
				Debug.LogWarning("[DUIObject] Cannot add DUIObject as child. child and parent are same DUIObject!");
				newChild = null;
				return -1;
			}

			// An omitted tag takes the current counter value, so children added in a row without
			// tags get consecutive numbers.
			if(tagID == -1)    	//set default tag if non is provided
				tagID = tagIDCounter;
		
			// The dictionary check comes before any other change, so a duplicate tag leaves the
			// child unparented and not listed.
			if(!hashedChilds.ContainsKey(tagID))
				hashedChilds.Add(tagID, newChild);
			else
			{
				Debug.LogWarning("[DUIObject] Cannot add DUIObject: " + newChild.ToString() + " as child. Tag are used by another child. Use diferent tag!");
				newChild = null;
				return -1;
			}
			
			// The tag is written onto the child because the removal methods read it back to find
			// the dictionary entry.
			newChild.SetTagID(tagID);
			childs.Add(newChild);
			newChild.SetParent(this);
			
			tagIDCounter++;
			return tagID;
		}

		public void RemoveChild(DUIObject child)
		{
			// Stops at the first match; a node not found among the children is ignored.
			for(int i = childs.Count - 1; i >= 0; i--)
			{
				if(childs[i] == child)
				{
					childs[i].RemoveFromParent();   //unparent child            
					childs.Remove(child);
					hashedChilds.Remove(child.GetTagID()); //remove from hash tab
					break;
				}
			}
		}

		public void RemoveChild(string name)
		{
			// GetChildByName returns null when nothing matches, and then nothing is removed.
			DUIObject child = GetChildByName(name);
			if(child == null)
				return;
			child.RemoveFromParent();
			childs.Remove(child);
			hashedChilds.Remove(child.GetTagID()); //remove from hash tab
		}

		public void RemoveChild(int tagID) 
		{
			// Same rule as removal by name: an absent tag gives null and nothing is removed.
			DUIObject child = GetChildByTagID(tagID);
			if(child == null)
				return;
			child.RemoveFromParent();
			childs.Remove(child);
			hashedChilds.Remove(child.GetTagID()); //remove from hash tab
		}

		/// <summary>
		/// Walks backward so RemoveAt does not shift the indexes still to be visited.
		/// </summary>
		public void RemoveAllChilds()
		{
			//remove all childs if any
			for(int i = childs.Count - 1; i >= 0; i--)
			{
				DUIObject child = childs[i];
				child.RemoveFromParent();   //unparent child                
				childs.RemoveAt(i);
				hashedChilds.Remove(child.GetTagID()); //remove from hash tab
			}
		}

		/// <summary>
		/// Removes only direct children whose runtime type is exactly T, not subclasses, and does
		/// not call RemoveFromParent on them.
		/// </summary>
		public void RemoveAllChilds<T>() where T : DUIObject
		{

			T[] specificChilds = this.GetChilds<T>().ToArray();
			
			for(int i = 0; i < specificChilds.Length; i++)
				hashedChilds.Remove(specificChilds[i].GetTagID()); //remove from hash tab

			var setToRemove = new HashSet<DUIObject>(specificChilds);
			childs.RemoveAll(m => setToRemove.Contains(m));

		}

		private void SetTagID(int tagID) {this.tagID = tagID;}
		public int GetTagID() {return tagID;}
		
		public void SetLabel(string label) {this.label = label;}
		public string GetLabel() {return label;}

		//**OBJECT DATA
		public void SetUserData(object data) {userData = data;}
		public object GetUserData() {return userData;}

		/// <summary>
		/// True only for an exact runtime type match; a subclass of type gives false.
		/// </summary>
		public bool GetUserData(Type type) 
		{
			return userData != null && userData.GetType() == type;
		}

		////get component & null check
		////only for class
		public T GetUserData<T>() where T : class
		{
			// Returns null for unset data and for any type that is not exactly T, even if the data
			// could be cast to T.
			if(userData == null)
				return null;

			T userType = null;	 
			Type type = typeof(T);


			if(userData.GetType() == type)
				userType = (T) userData;
		
				
			return userType;
		}
		//**OBJECT FUNC CALLBACK
		public void SetUserFunction(Action<object>  userFunction){this.userFunction = userFunction;}
		public Action<object>  GetUserFunction() {return userFunction;}

		//**OBJECT STATES
		public void SetVisible(bool visible){this.visible = visible;}
		public bool IsVisible() {return visible;}

		public void SetInteractive(bool interactive){this.interactive = interactive;}
		public bool IsInteractive(){return interactive;}

		public DUIObject GetChildByName(string name)
		{
			return GetChildByName<DUIObject>(name);
		}

		/// <summary>
		/// An empty name or a tag with no child gives null, with a warning logged.
		/// </summary>
		public T GetChildByName<T>(string name) where T : DUIObject
		{
			T child = null;
			
			if(name != string.Empty)
			{
				int tagID = GetHashedName(name);
				child = this.GetChildByTagID<T>(tagID);
				
				if(child == null)
				{
					Debug.LogWarning("[DUIObject] not contain child with name: " + name);
				}
			}
			else
				Debug.LogWarning("[DUIObject] Name is empty String! failed to get child!");
			
			return child;
		}

		/// <summary>
		/// Once set, Draw uses hoverColor whether or not the mouse is over the node; with recursive
		/// set it also reaches every descendant.
		/// </summary>
		public void ShowHoverAllways(bool recursive = false)
		{
			showHoverAllways = true;
			
			if(recursive)
			{
				for(int i=0; i<childs.Count; i++)
				{
					childs[i].ShowHoverAllways(recursive);
				}
			}
		}

		public DUIObject GetChildByTagID(int tagID)
		{
			return GetChildByTagID<DUIObject>(tagID);
		}

		/// <summary>
		/// Scans the list linearly instead of the dictionary, so it can return several matches or
		/// an empty array.
		/// </summary>
		public DUIObject[] GetChildsByTagID(int tagID)
		{
			return GetChilds().Where( m => m.GetTagID() == tagID ).ToArray();
		}

		public DUIObject[] GetChildsByTagID<T>(int tagID) where T : DUIObject
		{
			return GetChilds<T>().Where( m => m.GetTagID() == tagID ).ToArray(); 
		}

		////get component & null check
		//only for class
		public T GetChildByTagID<T>(int tagID) where T : DUIObject
		{
			// A tag that exists but holds a child of another type gives null through the as cast,
			// with no warning.
			T child = null;
			if(hashedChilds.ContainsKey(tagID))
			{
				child = hashedChilds[tagID] as T;
			}
			else
			{
				Debug.LogWarning("[DUIObject] not contain child with tagID: " + tagID);
			}
			
			return child;
		}

		/// <summary>
		/// Matches exact runtime type only; the recursive form lists direct matches first, then
		/// each child's subtree in list order.
		/// </summary>
		public IEnumerable<T> GetChilds<T> (bool recursive = false) where T : DUIObject
		{
			if(recursive == false)
				return (from child in childs where child.GetType() == typeof(T) select child as T);
			else
			{
				List<T> childsList = new List<T>();
				childsList.AddRange(from child in childs where child.GetType() == typeof(T) select child as T);
				
				for(int i=0; i<childs.Count; i++)
				{
					childsList.AddRange(childs[i].GetChilds<T>(recursive));
				}
				
				return childsList;
			}
		}

		private void SetParent(DUIObject parent)
		{
			if(parent == null)
			{
				Debug.LogWarning("[DUIObject] Cannot set NULL DUIObject parent!");
				return;
			}

			this.parent = parent;
		}

		public DUIObject GetParent()
		{
			return parent;
		}

		private void RemoveFromParent() {this.parent = null;}

		/// <summary>
		/// Returns the internal list itself, so adding or removing through it bypasses hashedChilds
		/// and the parent links.
		/// </summary>
		public List<DUIObject> GetChilds() {return childs;}

		//set position position = upper left corner
		public void SetPosition(Vector2 newPosition){position = newPosition;}
		public void SetPosition(float x, float y){position.x = x; position.y = y;}		
		public Vector2 GetPosition(){return position;}
		
		public void SetSize(Vector2 size) {SetWidth(size.x); SetHeight(size.y);}
		
		public void SetDimentions(Rect rect) 
		{
			SetPosition(rect.x, rect.y);
			SetSize(rect.width, rect.height);
		} 
		
		public Rect GetDimensions()
		{
			return new Rect(position.x, position.y, size.x, size.y);
		}

		public void SetSize(float width, float height) {SetWidth(width); SetHeight(height);}
		public Vector2 GetSize() {return size;}
		public void SetWidth(float width) {size.x = width;}
		public float GetWidth() {return size.x;}
		public void SetHeight(float height) {size.y = height;}
		public float GetHeight() {return size.y;}

		/// <summary>
		/// Adds this node's and every ancestor's parent-relative pixel offsets, subtracting each
		/// DUIScroll ancestor's vertical scroll. It then converts both that origin and the point
		/// with FixToScreenSize and returns the point relative to the origin.
		/// </summary>
		public Vector2 ConvertToDUICoordinates(Vector2 screenPoint)
		{
			Vector2 parentPosition = new Vector2(screenRect.x, screenRect.y);
			for(DUIObject parent = GetParent(); parent != null; parent = parent.GetParent())
			{
				if(parent is DUIScroll)
				{
					var scrollBox = parent as DUIScroll;
					parentPosition.y -= scrollBox.GetScrollPosition().y;
				}
					
				parentPosition.x += parent.screenRect.x;
				parentPosition.y += parent.screenRect.y;
			}
			
			Vector2 parentPositionResizedToScreen = DUIScreenInfo.FixToScreenSize(parentPosition);
			return DUIScreenInfo.FixToScreenSize(screenPoint) - parentPositionResizedToScreen;
		}

		/// <summary>
		/// Builds the node's absolute pixel rectangle by the same parent-chain sum as
		/// ConvertToDUICoordinates, then tests the point in GUI space, where y grows downward.
		/// </summary>
		public bool Contains(Vector2 screenPoint) 
		{
			Rect temp = screenRect;
	
			for(DUIObject parent = GetParent(); parent != null; parent = parent.GetParent())
			{
				if(parent is DUIScroll)
				{			
					var scrollBox = parent as DUIScroll;
					temp.y -= scrollBox.GetScrollPosition().y;

				}
				
				temp.x += parent.screenRect.x;
				temp.y += parent.screenRect.y;
			}
			return temp.Contains (screenPoint);
		}
		
		public bool ContainsMousePoint()
		{
			// Input.mousePosition has its origin at the bottom left while GUI rectangles start at
			// the top left, so y is flipped against Screen.height.
			return Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y));
		}

		//recalc position
		public virtual void RefreshVisuals()
		{
			// Scales by width alone, so fonts keep the ratio of the current screen width to the
			// design width; for example, if the design width is 800 and the screen is 1600 wide, a
			// 12 point style becomes 24.
			int fontSize = (int)((float)Screen.width * originalFontSize / DUIScreenInfo.screenSize.x);
			if(guiStyle != null)
				guiStyle.fontSize = fontSize;

			// Each axis scales by its own ratio; with an 800 by 600 design size on a 1600 by 900
			// screen, a position of (100, 100) becomes (200, 150) pixels.
			float x = Screen.width * position.x / DUIScreenInfo.screenSize.x;
			float y = Screen.height * position.y / DUIScreenInfo.screenSize.y;
			float width = Screen.width * size.x / DUIScreenInfo.screenSize.x;
			float height = Screen.height * size.y / DUIScreenInfo.screenSize.y;


			screenRect.x = x;
			screenRect.y = y;
			screenRect.width = width;
			screenRect.height = height;
		}
		
		public virtual void Draw() 
		{
			if(!visible) 
				return;
	
			// Runs before children draw, because a child's Contains and coordinate conversion rely
			// on the parent's freshly computed screenRect.
			RefreshVisuals();
			
			Color currentColor = GUI.color;
			Color usedColor = mouseHover ? hoverColor : notHoverColor;
			if(showHoverAllways)
				usedColor = hoverColor;

			// The tint applies only while children draw; the previous GUI.color is restored
			// afterward so siblings are not affected.
			GUI.color = usedColor;
			DrawChilds();

			GUI.color = currentColor;
		}
		
		public virtual void DrawChilds()
		{
			List<DUIObject> childs = GetChilds();
			for(int i=0;i<childs.Count; i++)
			{
				childs[i].Draw();
			}
		}
		
		public virtual void Update()
		{
			
			// Returning here also skips every descendant, so an inactive or hidden parent freezes
			// hover state and clicks for its whole subtree.
			if(!interactive) 	return; //inactive dont update
			if(!IsVisible()) 	return; //dont update if not visible
			
			bool containsMousePoint = ContainsMousePoint();
			
			// Callbacks fire only on transitions, not on every frame the mouse stays inside.
			if(containsMousePoint && !mouseHover)
			{
				mouseHover = true;
				OnMouseEnterHover(this);
			}
			
			if(!containsMousePoint && mouseHover)
			{
				mouseHover = false;
				OnMouseExitHover(this);
			}
			
			if(mouseHover)
			{
				// The else-if chain fires at most one click per frame, with left taking priority
				// over right and right over middle.
				if(Input.GetMouseButtonDown(0))
				{
					OnLeftClickPressedHover(this);
				}else if(Input.GetMouseButtonDown(1))
				{
					OnRightClickPressedHover(this);
				}else if(Input.GetMouseButtonDown(2))
				{
					OnMiddleClickPressedHover(this);
				}
			}
			
			List<DUIObject> childs = GetChilds();
			for(int i=0;i<childs.Count; i++)
			{
				childs[i].Update();
			}
		}
		
		public virtual void SetHoverColor(Color hoverColor) {this.hoverColor = hoverColor;}
		public virtual void SetHoverChildColor(Color hoverChildColor) {this.hoverChildColor = hoverChildColor;}
		public virtual void SetNotHoverColor(Color notHoverColor) {this.notHoverColor = notHoverColor;}
		public Color GetNotHoverColor(){return notHoverColor;}
		
		public void SetGUIStyle(GUIStyle guiStyle)
		{
			this.guiStyle = guiStyle;
			// A null style throws NullReferenceException here, after the field has already been
			// set.
			originalFontSize = guiStyle.fontSize;
		}
		public GUIStyle GetGUIStyle(){return guiStyle;}

		public void SetAlignment(TextAnchor alignment)
		{
			if (guiStyle != null) 
				guiStyle.alignment = alignment;
			else
				Debug.LogWarning("[DuiObject] Cannot set alignment without guiStyle!");
		}

		//**HELP METHODS
		//center object on top left/right or bot left
		public void MoveTo(DUIScreenInfo.ScreenPoint point)
		{
			// Falls back to the screen center if the value matches none of the cases.
			Vector2 vanchorPoint = DUIScreenInfo.center;
			switch(point)
			{
			case DUIScreenInfo.ScreenPoint.TOP_LEFT: 
				vanchorPoint = DUIScreenInfo.topLeft; 
				break;
			case DUIScreenInfo.ScreenPoint.TOP_MID: 
				vanchorPoint = DUIScreenInfo.topMid; 
				break;
			case DUIScreenInfo.ScreenPoint.TOP_RIGHT: 
				vanchorPoint = DUIScreenInfo.topRight; 
				break;
			case DUIScreenInfo.ScreenPoint.BOTTOM_LEFT: 
				vanchorPoint = DUIScreenInfo.bottomLeft; 
				break;
			case DUIScreenInfo.ScreenPoint.BOTTOM_MID: 
				vanchorPoint = DUIScreenInfo.bottomMid; 
				break;
			case DUIScreenInfo.ScreenPoint.BOTTOM_RIGHT: 
				vanchorPoint = DUIScreenInfo.bottomRight; 
				break;
			case DUIScreenInfo.ScreenPoint.CENTER: 
				vanchorPoint = DUIScreenInfo.center; 
				break;
			case DUIScreenInfo.ScreenPoint.LEFT_MID: 
				vanchorPoint = DUIScreenInfo.leftMid; 
				break;
			case DUIScreenInfo.ScreenPoint.RIGHT_MID: 
				vanchorPoint = DUIScreenInfo.rightMid; 
				break;			
			
				
			}
			
			MoveTo(vanchorPoint);
		}
		
		//center object
		public void MoveTo(Vector2 screenPoint)
		{		
			
			// Centers the object on the point, then clamps it inside the design screen; for
			// example, a 200 by 100 object moved to (50, 300) gets x = 50 - 100 = -50, which is
			// clamped to 0, and y = 300 - 50 = 250.
			float newPointX = screenPoint.x - GetSize().x/2;
			
			//check for out of screen
			if(newPointX < 0)
				newPointX = 0;
			else if(newPointX + GetSize().x > DUIScreenInfo.screenSize.x)
				newPointX = DUIScreenInfo.screenSize.x - GetSize().x; 
			
			float newPointY = screenPoint.y - GetSize().y/2;
			
			//check for out of screen
			if(newPointY < 0)
				newPointY = 0;
			else if(newPointY + GetSize().y > DUIScreenInfo.screenSize.y)
				newPointY = DUIScreenInfo.screenSize.y - GetSize().y; 
			
			SetPosition(newPointX, newPointY);
		}
		
		
		public virtual void SetTitle(string title)
		{
			this.title = title;
		}
		public string GetTitle()
		{
			return title;
		}
		
		public bool IsMouseHover()
		{
			return mouseHover;
		}
		
		/// <summary>
		/// The hover and click hooks are virtual so subclasses can react before or instead of the
		/// public callback, which is only called when assigned.
		/// </summary>
		public virtual void OnMouseEnterHover(DUIObject duiObject)
		{
			if(onMouseEnterHoverCallback != null)
				onMouseEnterHoverCallback(duiObject);
		}
		
		public virtual void OnMouseExitHover(DUIObject duiObject) 
		{
			if(onMouseExitHoverCallback != null)
				onMouseExitHoverCallback(duiObject);
		}
		
		public virtual void OnLeftClickPressedHover(DUIObject duiObject)
		{
			if(onLeftClickPressed != null)
				onLeftClickPressed(duiObject);
		}
		public virtual void OnRightClickPressedHover(DUIObject duiObject)
		{
			if(onRightClickPressed != null)
				onRightClickPressed(duiObject);
		}
		public virtual void OnMiddleClickPressedHover(DUIObject duiObject)
		{
			if(onMiddleClickPressed != null)
				onMiddleClickPressed(duiObject);
		}

		public void ForEachChild<T>(Action<T> action) where T : DUIObject
		{

			// Takes a snapshot first so the action can add or remove children without disturbing
			// the loop.
			T[] specificChilds = this.GetChilds<T>().ToArray();
			
			for(int i = 0; i < specificChilds.Length; i++)
				action(specificChilds[i]);

		}


		//Delegate for call back
		public delegate void OnDUIObjectCallback(DUIObject duiObject);
	}
}
