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

	[System.Flags]
	public enum SWFMouseButton
	{
		NONE = 0,
		LEFT = 1,
		RIGHT = 2,
		MIDDLE = 4,
		HOVER = 8,
		ALL = LEFT | RIGHT | MIDDLE | HOVER
	}

	public enum ScaleModeType { SM_NoScale, SM_ShowAll, SM_ExactFit, SM_NoBorder }

	public enum HitTestType { HTT_ShapeOnly }

	public enum GFX_AlignType { GFX_ALIGN_Center }
}
