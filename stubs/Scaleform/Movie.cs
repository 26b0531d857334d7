// Stand-in for Scaleform's Movie (no Flash player): only the members the game calls or overrides. A movie keeps what
// it is given (name, id, depth, flags, visibility); nothing is drawn and no mouse or key event reaches it.
namespace Scaleform
{
	public class Movie
	{
		public int MovieID { get; private set; }
		public string MovieName { get; private set; }
		public int Depth { get; private set; }
		public bool addedToStage;
		public bool mouseDownSent;
		public bool inputDisabled;
		public bool PreCache;
		public int Priority;
		public HitTestType hitTestType;

		internal Value loadedRoot;

		public virtual bool Visible { get; set; } = true;

		public void MovieInit(SFManager manager, SFMovieCreationParams creationParams)
		{
			MovieID = manager.NewMovieID();
			MovieName = creationParams.MovieName;
		}

		public void SetDepth(int depth) { Depth = depth; }
		public void Advance(float deltaTime) { }
		public void HandleMouseEvent(float x, float y, int icase, int buttonType, float scrollDelta) { }

		// Nothing is drawn, so the mouse is never over the movie's shapes.
		public bool BlocksMouseOver() { return false; }

		public virtual void Update() { }
		public virtual void OnClickFocusChange(bool hasFocus) { }
		public virtual void OnHoverFocusChange(bool hasFocus) { }
		public virtual bool AcceptKeyEvents() { return true; }
		public virtual bool AcceptCharEvents() { return true; }
		public virtual SWFMouseButton AcceptMouseEvents() { return SWFMouseButton.ALL; }
		public virtual SWFMouseButton InterceptsMouseEvents() { return SWFMouseButton.ALL; }
		public virtual bool IgnoresDoHitTest() { return false; }
		public virtual bool HasDelayedMethodCalls() { return false; }
	}

	// Every spelling the game uses; spellings of one meaning share its value.
	[System.Flags]
	public enum SWFMouseButton
	{
		None = 0, NONE = None, none = None, NoneButton = None, MOUSE_NONE = None, MOUSE_BUTTON_NONE = None, BUTTON_NONE = None,
		SMB_None = None, SWF_MOUSE_BUTTON_NONE = None, SMB_DenyAll = None, PASSTHROUGH = None,
		Left = 1, LEFT = Left,
		RIGHT = 2, RightButton = RIGHT,
		MIDDLE = 4,
		Hover = 8,
		ALL = Left | RIGHT | MIDDLE | Hover, All = ALL, MOUSE_ALL = ALL, CAPTURE_FOCUS = ALL
	}

	public enum ScaleModeType
	{
		SM_ShowAll, SHOW_ALL = SM_ShowAll, SWF_SHOW_ALL = SM_ShowAll, ShowAll = SM_ShowAll, MODE_SHOW_ALL = SM_ShowAll, SCALE_SHOW_ALL = SM_ShowAll,
		SM_NoScale, NO_SCALE = SM_NoScale, SMT_NoScale = SM_NoScale,
		ExactFit, EXACT_FIT = ExactFit,
		NoBorder_ExactFit,
		CENTER,
		FULL,
		PIXELS
	}

	public enum HitTestType { HTT_ShapeOnly }

	public enum GFX_AlignType { GFX_ALIGN_Center }
}
