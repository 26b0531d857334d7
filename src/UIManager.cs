/*
 * Keeps a stack of UIState objects whose top entry is the current screen, and manages the
 * Scaleform movies and canvas layers each state shows. A push notifies the old top, appends the
 * new state and raises MessageUIStateChanged events. A pop unwinds from the top down to a target
 * state and then reconciles the movies of the exposed state against the old top. A per-type cache
 * mirrors the stack so the common GetState lookup is a dictionary read. Every LateUpdate runs
 * Process, which counts down a screen-change delay, routes cancel input from the top state down
 * and updates every state. The tooltip, global popup, multiplayer bar and tutorial advisor are
 * kept above other movies by Priority, and ClearStates (run from Awake through Initialize) must
 * create the tooltip and popup before Process uses them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Backend;
using Backend.Tutorials;
using Scaleform;
using UnityEngine;
using Object = UnityEngine.Object;

public class UIManager : SFCamera, IMessageDispatcher, IMessageReceiver
{
    /// <summary>
    /// Frames of settling after a screen change. OnScreenChanged sets 5, and each Process lowers it
    /// by one, so CanChangeScreen turns true on the fifth LateUpdate after the change.
    /// </summary>
    private const int CHANGE_SCREEN_DELAY = 5;

    /// <summary>
    /// Movie that asked for the current tooltip; HideTooltip tells it to hide its own tooltip too.
    /// </summary>
    private SWFMovie swfCurrentMovieWithTooltip;
    /// <summary>
    /// Compared by reference in ShowTooltip, so repeated calls with the same tooltip object do not
    /// restart the delay.
    /// </summary>
    private TooltipDataBase currentShowingTooltip;

    /// <summary>
    /// Created in ClearStates on the bottom state with priority 100; CanMovieBeRemoved never lets
    /// it be removed.
    /// </summary>
    private SWFTooltip swfTooltip;
    /// <summary>
    /// Built only when a UIStateStarmap is pushed during multiplayer, and attached to states[0]
    /// rather than to the pushed state.
    /// </summary>
    private SWFMultiplayerBar swfMultiplayerBar;

    /// <summary>
    /// Seconds of real time before a tooltip shows. A delay passed to ShowTooltip overwrites this
    /// field, so it also applies to later calls.
    /// </summary>
    public float tooltipDelay = 0.8f;
    public SWFTutorial swfAdvisor;
    public SWFGlobalPopup swfGlobalPopup;

    /// <summary>
    /// Set by AddTutorial and cleared by HideTutorial and SetAdvisorClosed; IsShowingTutorial needs
    /// it and an advisor movie.
    /// </summary>
    bool isTutorialOpend = false;

    /// <summary>
    /// Index 0 is the base state pushed by ClearStates; the last entry is the current state.
    /// </summary>
    private List<UIState> states = new List<UIState>();
    /// <summary>
    /// For each state type, its instances on the stack in push order. Pops run from the top, so the
    /// popped instance is always the last entry of its list.
    /// </summary>
    private Dictionary<Type, List<UIState>> cacheStates = new Dictionary<Type, List<UIState>>();

    /// <summary>
    /// Precached movies not yet ready; CreateSWF searches these too, so a pending movie is not
    /// created a second time.
    /// </summary>
    private List<Movie> loadingMovies = new List<Movie>();
    /// <summary>
    /// One UILayer per type, filled by CreateUIScreen and reused afterwards.
    /// </summary>
    private List<UILayer> UIScreens = new List<UILayer>(); 

    public char sufixA = 'S';
    public char sufixB = 'F';

    public string eventType = "EnterFrame";

    /// <summary>
    /// Not clamped at zero; it keeps going negative while no screen changes.
    /// </summary>
    private int changeScreenDelay;

    public bool inputDebug = false;

    public static bool gcAllFrames = false;

    /// <summary>
    /// Set by the first instance to reach Awake; Get returns it.
    /// </summary>
    private static UIManager self = null;

    #region static methods

    public static UIManager Get()
    {
        return self;
    }

    #endregion
    #region callbacks

    #region unity virtual methods

    /// <summary>
    /// Any later instance destroys its own GameObject and returns, so only the first one
    /// initializes. Every instance registers for language messages before that check.
    /// </summary>
    public void Awake()
    {
        Localization.Get().Messages.RegisterObserver(this, -1);
        if (self != null)
        {
            Destroy(gameObject);
            return;
        }

        self = this;

        Initialize();
    }

    public void Start()
    {
        // While IsChangingScreens returns true, GameInput treats input as invalid.
        GameInput.Get().AddInputInvalidator(IsChangingScreens);
    }
    /// <summary>
    /// When the current state is modal, only movies owned by that state get mouse-over; otherwise
    /// every movie does.
    /// </summary>
    public override bool movieListenOver(Movie movie)
    {
        return GetCurrentState().Modal ? GetCurrentState() == (movie as IUIScreen).Owner : true;
    }


    #endregion
    #endregion

    #region methods

    /// <summary>
    /// Scaleform starts first; then the localization delegate is set and ClearStates builds the
    /// base state with the tooltip and global popup. Only after that is the language applied to the
    /// movies.
    /// </summary>
    public void Initialize()
    {
        InitializeScaleform();
        GetSFManager().SetLocalizateKeyDelegate(Localization.Get().GetText);
        ClearStates(true);

        if (!Application.isEditor)
        {
            //this is a workaround because turning vsync on doesnt update the settings. So we simulate turning off v-time and back on
            int prevVsync = QualitySettings.vSyncCount;
            QualitySettings.vSyncCount = 1 - prevVsync;
            QualitySettings.vSyncCount = prevVsync;
        }
        SFMgr.ApplyLanguage(Localization.Get().GetCurrentLanguage().ShortName);
        InitTelemetryUIFrontend();
    }

    /// <summary>
    /// Checks every state on the stack, not only the top one.
    /// </summary>
    public bool IsAnyStateBlured()
    {
        return states.Any(s => s.IsBlured());
    }

    public UIState GetCurrentState()
    {
        if (states.Count == 0) return null;
        return states[states.Count - 1];
    }

    /// <summary>
    /// The dispatching path pops each state through PopState with clearingAll set, so states
    /// beneath get no Presented callback. The other path unloads the states top-down with no events
    /// and empties the type cache. Either way, a fresh unnamed base state is pushed and given the
    /// tooltip and the global popup. Priorities 100 and 200 keep the popup above the tooltip.
    /// </summary>
    public void ClearStates(bool dispatchPopEvents = true)
    {

        if (dispatchPopEvents)
        {
            UIState currentState = null;
            // The top is read again after each pop, as a state's pop handlers may pop others (the
            // end-game popup's closing pops the empty state under it).
            while (states.Count > 0)
            {
                currentState = states[states.Count - 1];
                PopState(currentState, true, true);
            }
        }
        else
        {
            int i = states.Count;
            while (--i >= 0)
            {
                states[i].Clear();
                states[i].OnUnload();
            }
            states.Clear();
            cacheStates.Clear();
        }

        // A null push creates a plain UIState with an empty name.
        PushState();

        swfTooltip = GetCurrentState().AddSWF<SWFTooltip>(String.Empty, true);
        swfTooltip.AlwaysOnTop = true;
        swfTooltip.Priority = 100;

        swfGlobalPopup = GetCurrentState().AddSWF<SWFGlobalPopup>(String.Empty, true);
        swfGlobalPopup.AlwaysOnTop = true;
        swfGlobalPopup.Priority = 200;
        swfGlobalPopup.Visible = false;
    }

    public UIState PopState<T>(bool inclusive = true) where T : UIState
    {
        return PopState(typeof(T), inclusive);
    }

    /// <summary>
    /// Searches from the top down and matches the exact type only, so subclasses are ignored. When
    /// nothing matches, nothing is popped and null is returned.
    /// </summary>
    public UIState PopState(Type type, bool inclusive = true)
    {
        for (int i = states.Count - 1; i >= 0; i--)
        {
            if (states[i].GetType() == type)
            {
                return PopState(states[i], inclusive);
            }
        }

        return null;
    }

    /// <summary>
    /// Like the type search, this matches the nearest state to the top with that name.
    /// </summary>
    public UIState PopState(String stateName, bool inclusive = true)
    {
        for (int i = states.Count - 1; i >= 0; i--)
        {
            if (states[i].name == stateName)
            {
                return PopState(states[i], inclusive);
            }
        }

        return null;
    }

    /// <summary>
    /// Pops states from the top down to toPop: with stack [Base, A, B, C], PopState(B) removes C
    /// and then B, leaving A current, while inclusive false removes only C. If toPop is not on the
    /// stack, the loop pops every state. Each popped state gets OnPoppedEx with the state below it,
    /// then OnDemoted with the old top, then OnUnload, and each callback is mirrored by a
    /// MessageUIStateChanged.
    /// </summary>
    public UIState PopState(UIState toPop = null, bool inclusive = true, bool clearingAll = false)
    {
        if (states.Count == 0) return null;

        // Restarts the settle delay even when the early return below pops nothing.
        OnScreenChanged();

        if (toPop == null)
        {
            toPop = GetCurrentState();
        }

        // A non-inclusive pop of the current state leaves the stack unchanged.
        if (!inclusive && GetCurrentState() == toPop) return GetCurrentState();

        HideTooltip();

        // The top before popping; it is passed to OnDemoted and used to diff movies once the pop
        // is done.
        UIState beforeAction = GetCurrentState();
        UIState uiState = null;
        UIState next = null;
        for (int i = states.Count - 1; i >= 0; i--)
        {
            uiState = states[i];

            if (!inclusive && uiState == toPop) break;

            next = null;
            if (i - 1 >= 0) next = states[i - 1];

            // Once the bottom state is being removed, no state remains to show the old top's
            // movies, so all of them leave the stage. RemoveSWF still skips the protected ones.
            if (next == null)
            {
                for (int j = 0; j < beforeAction.movies.Count; j++)
                {
                    RemoveSWF(beforeAction.movies[j], true);
                }
            }

            states.RemoveAt(i);

            // Keeps the type cache aligned with the stack so that the fast path of GetState never
            // returns a popped state.
            List<UIState> cache = cacheStates[uiState.GetType()];
            cache.RemoveAt(cache.Count - 1);

            uiState.OnPoppedEx(next);
            if (VelnotoGame.Get() != null)
            {
                VelnotoGame.Get().DispatchMessage(new MessageUIStateChanged(uiState, MessageUIStateChanged.EventType.Popped, next));
            }

            uiState.OnDemoted(beforeAction);
            if (VelnotoGame.Get() != null)
            {
                VelnotoGame.Get().DispatchMessage(new MessageUIStateChanged(uiState, MessageUIStateChanged.EventType.Demoted, beforeAction));
            }
            uiState.OnUnload();
            if (uiState == toPop) break;
        }
		// Any pop hides the tutorial advisor, and HideTutorial dispatches MessageOnTutorialClosed.
		if (swfAdvisor != null)
		{
			Get().HideTutorial();
		}
		UIState newState = GetCurrentState();
        if (newState != null)
        {
            // The exposed state is reconciled against the old top: what CompareMissing returns is
            // put back on stage, and what CompareStranded returns is taken off.
            List<IUIScreen> missing = newState.CompareMissing(beforeAction);
            List<IUIScreen> stranded = newState.CompareStranded(beforeAction);

            for (int i = 0; i < missing.Count; i++)
            {
				AddSWF(missing[i]);
			}
			for (int i = 0; i < stranded.Count; i++)
			{
				RemoveSWF(stranded[i], true);
			}

            // During ClearStates the exposed state is about to be popped as well, so it is not
            // presented.
            if (!clearingAll)
            {
                newState.OnPresentedEx(uiState);
                if (VelnotoGame.Get() != null)
                {                        
                    VelnotoGame.Get().DispatchMessage(new MessageUIStateChanged(newState, MessageUIStateChanged.EventType.Presented, uiState));
                }                    
            }

            // Blur follows whichever state is now on top.
            CheckBlur();
        }

        return newState;
    }

    public void OnMatchInitialized()
    {
        List<Movie> list = GetSFManager().GetMovieList();
        // Distinct ensures each movie is notified once, even if the manager lists it twice.
        list = list.Distinct().ToList();
        foreach (SWFMovie swfMovie in list)
        {
            swfMovie.OnMatchInitialized();
        }
    }

    public T PushState<T>(params object[] parameters) where T : UIState
    {
        // The parameters must match a constructor of T. If the push is refused as a duplicate,
        // this returns null.
        T uiState = (T)Activator.CreateInstance(typeof(T), parameters);
        return (T)PushState(uiState);
    }

    /// <summary>
    /// The old top gets OnCovered and then OnDemoted, and toPush.MirrorState(currentState) runs
    /// after that. The new state is then added to the stack and the cache, and it gets OnPushedEx
    /// and OnPresented with the previous top, which is null for the first state. Each callback is
    /// mirrored by a MessageUIStateChanged.
    /// </summary>
    public UIState PushState(UIState toPush = null)
    {
        OnScreenChanged();

        // Each starmap push replaces the multiplayer bar. The old bar is deinitialized, and a new
        // one is created on the base state only in multiplayer.
        if (toPush != null && toPush.GetType() == typeof(UIStateStarmap))
		{
			SetMultiplayerBarVisibility(false);
			if (swfMultiplayerBar != null)
			{
				swfMultiplayerBar.Deinit();
				swfMultiplayerBar = null;
			}

			if (NetworkLayer.Get().IsMultiplayer())
			{
				swfMultiplayerBar = states[0].AddSWF<SWFMultiplayerBar>(string.Empty);
                swfMultiplayerBar.Init();
				swfMultiplayerBar.AlwaysOnTop = true;
				swfMultiplayerBar.Priority = 50;
				SetMultiplayerBarVisibility(true);
			}
		}

        if (toPush != null)
        {
            // With an empty name, any instance of the same type counts as existing. A refused push
            // logs an error and returns null without touching the stack.
            UIState existentState = GetState(toPush.GetType(), toPush.name);
            if (existentState != null && !existentState.IsMultipleAllowedOnStack())
            {
                Debug.LogError("Currently there's already an instance of " + existentState.GetType() + ":'" + existentState.name + "' and that UIState doesn't allow multiple instances of his type.");
                return null;
            }
        }

        HideTooltip();

        if (toPush == null)
        {
            toPush = new UIState(String.Empty);
        }

        UIState currentState = GetCurrentState();

        if (currentState != null)
        {
            currentState.OnCovered(toPush);
            if (VelnotoGame.Get() != null)
            {
                VelnotoGame.Get().DispatchMessage(new MessageUIStateChanged(currentState, MessageUIStateChanged.EventType.Covered, toPush));
            }

            currentState.OnDemoted(toPush);
            if (VelnotoGame.Get() != null)
            {
                VelnotoGame.Get().DispatchMessage(new MessageUIStateChanged(currentState, MessageUIStateChanged.EventType.Demoted, toPush));
            }

            toPush.MirrorState(currentState);
        }

        // The cache is updated right after the add, so GetState<T>() during the callbacks below
        // already returns this state.
        states.Add(toPush);

        List<UIState> cache = null;
        if (!cacheStates.TryGetValue(toPush.GetType(), out cache))
        {
            cache = new List<UIState>();
            cacheStates.Add(toPush.GetType(), cache);
        }
        cache.Add(toPush);

		if (swfAdvisor != null)
		{
			HideTutorial();
		}
		
		toPush.OnPushedEx(currentState);
        if (VelnotoGame.Get() != null)
        {
            VelnotoGame.Get().DispatchMessage(new MessageUIStateChanged(toPush, MessageUIStateChanged.EventType.Pushed, currentState));
        }

        toPush.OnPresented(currentState);
        if (VelnotoGame.Get() != null)
        {
            VelnotoGame.Get().DispatchMessage(new MessageUIStateChanged(toPush, MessageUIStateChanged.EventType.Presented, currentState));
        }

        return toPush;
    }

    public void CheckBlur()
    {
        // Without a game stage nothing is changed. Otherwise the game camera blur, the UI camera
        // blur and every blur under the galaxy view, including inactive ones, are all switched on
        // exactly when the current state is blurred.
        if (GameStage.Ref == null) return;
        List<VelnotoBlur> blurList = new List<VelnotoBlur>();

        VelnotoBlur cameraBlur = GameStage.Ref.gameCamera.GetComponent<VelnotoBlur>();
        VelnotoBlur UICameraBlur = VelnotoGame.Get().UICamera.GetComponent<VelnotoBlur>();

        if (cameraBlur != null) blurList.Add(cameraBlur);
        if (UICameraBlur != null) blurList.Add(UICameraBlur);

        StageGalaxyView galaxyView = GameStage.Ref.GetStage<StageGalaxyView>();
        if (galaxyView != null)
        {
            blurList.AddRange(galaxyView.uuiGalaxy.GetComponentsInChildren<VelnotoBlur>(true));
        }

        foreach (VelnotoBlur blur in blurList)
        {
            blur.enabled = GetCurrentState().IsBlured();
        }
    }

    public bool IsInputBlocked()
    {
        // Input counts as blocked only when a movie has focus, intercepts some mouse button and
        // blocks mouse-over.
        return currentFocusedMovie != null && currentFocusedMovie.InterceptsMouseEvents() != SWFMouseButton.NONE && currentFocusedMovie.BlocksMouseOver();
    }

    public T GetState<T>(int offset = 0, string name = "") where T : UIState
    {
        return (T)GetState(typeof(T), offset, name);
    }

    public UIState GetState(Type type, string name = "")
    {
        return GetState(type, 0, name);
    }

    /// <summary>
    /// With no name and offset 0, this returns the topmost instance from the type cache. Otherwise
    /// it scans from the bottom and applies offset to the first match: with [Base, Galaxy, Popup],
    /// GetState(typeof(Galaxy), 1) returns Popup, offset -1 returns Base, and offset 2 is out of
    /// range and returns null.
    /// </summary>
    public UIState GetState(Type type, int offset = 0, string name = "")
    {
        if (String.IsNullOrEmpty(name) && offset == 0)
        {
            List<UIState> cache = null;
            if (cacheStates.TryGetValue(type, out cache))
            {
                if (cache.Count == 0) return null;
                else return cache[cache.Count - 1];
            }
            else return null;
        }
        else
        {
            for (int i = 0; i < states.Count; i++)
            {
                if (states[i].GetType() == type)
                {
                    if (String.IsNullOrEmpty(name) || states[i].name == name)
                    {
                        if (i + offset < 0 || i + offset >= states.Count) return null;
                        else return states[i + offset];
                    }
                }
            }

            return null;
        }
    }
	/// <summary>
	/// OnInit runs only when no state lists the screen yet, that is, when it is first shown.
	/// Setting the state's movies list is left to the caller.
	/// </summary>
	public void AddSWF(IUIScreen screen)
    {
        if (screen != null)
        {
            bool isOpen = states.Any(s => s.movies.Contains(screen));

            if (!isOpen)
            {
                screen.OnInit();
            }
            if (screen is SWFMovie)
            {
                SWFMovie swf = screen as SWFMovie;

                // The current movie count becomes the depth, which puts the movie above every
                // other movie; ReorderMovies then lifts the always-on-top movies back above it.
                swf.SetDepth(GetSFManager().GetNumMovies());

                // SetAddedToStage and SetVisible are non-public on SWFMovie, so they are reached
                // through reflection.
                var method = typeof(SWFMovie).GetMethod("SetAddedToStage", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new Type[] { typeof(bool) }, null);
                method.Invoke(swf, new object[] { true });

                swf.PreCache = false;

                if (swf.Visible)
                {
                    method = typeof(SWFMovie).GetMethod("SetVisible", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new Type[] { typeof(bool) }, null);
                    method.Invoke(swf, new object[] { true });

                    // A mouse event at the current pointer position, with y flipped against
                    // Screen.height, lets the movie react to a pointer that is already over it.
                    Vector2 mousePos = GameInput.Get().GetInputPosition();
                    swf.HandleMouseEvent(mousePos.x, Screen.height - mousePos.y, 3, 0, 0.0f);
                }
            }
            else
            {
                // Anything that is not an SWFMovie is taken to be a UILayer. Moving it to the last
                // sibling draws it above the other canvas children.
                UILayer layer = screen as UILayer;
                layer.gameObject.transform.SetAsLastSibling();
                layer.Visible = true;
            }
        }

        ReorderMovies();
    }

    public void ShowGlobalPopup(string title, string message, params ButtonData[] buttons)
    {
        ShowGlobalPopup(title, message, "assets/popup_headers/generic.png", null, buttons);
    }

    /// <summary>
    /// The global popup is a movie on the base state, made visible above everything else without
    /// pushing a UIState.
    /// </summary>
    public void ShowGlobalPopup(string title, string message, string headerPath, string audioKey, params ButtonData[] buttons)
    {
        swfGlobalPopup.Visible = true;
        swfGlobalPopup.Fill(title, message, headerPath, buttons);
    }

    public void HideGlobalPopup()
    {
        // TryEscapeDefault runs before the popup hides, and only while the popup is visible.
        if (swfGlobalPopup.Visible)
        {
            swfGlobalPopup.TryEscapeDefault();
            swfGlobalPopup.Visible = false;
        }
    }

    public void ShowPopup(string title, string message, params ButtonData[] buttons)
    {
        ShowPopup(title, message, "assets/popup_headers/generic.png", null, buttons);
    }

    public void ShowPopup(string title, string message, string headerPath, string audioKey, params ButtonData[] buttons)
    {
        // A popup already on top is closed before the new one is pushed, so popups replace each
        // other instead of stacking.
        if (GetCurrentState().GetType() == typeof(UIStatePopup))
        {
            ClosePopup();
        }

        UIStatePopup popup = PushState<UIStatePopup>();
        popup.Fill(title, message, headerPath, audioKey, buttons);
    }

    public void ClosePopup()
    {
        // Pops the topmost UIStatePopup and every state above it.
        PopState<UIStatePopup>();
    }

    /// <summary>
    /// A third string argument selects this overload and is taken as the audio key, with the
    /// generic header.
    /// </summary>
    public void ShowPopup(string title, string message, string audioKey, params ButtonData[] buttons)
    {
        ShowPopup(title, message, "assets/popup_headers/generic.png" , audioKey, buttons);
    }

    public void ShowPopup(MessagePopup message)
    {
        ShowPopup(message.title, message.message, message.headerPath, message.audioKey, message.buttonDataList.ToArray());
    }

    /// <summary>
    /// Movies marked always-on-top get the depth count + 1 + Priority. With 6 movies, the bar (50)
    /// gets 57, the advisor (99) 106, the tooltip (100) 107 and the global popup (200) 207.
    /// Ordinary movies keep depths up to the count, so they stay below.
    /// </summary>
    public void ReorderMovies()
    {
        List<Movie> list = GetSFManager().GetMovieList();

        for (int i = 0; i < list.Count; i++)
        {
            SWFMovie swf = (SWFMovie)list[i];
            
            if (swf == null)
            {
                continue;
            }

            if (swf.AlwaysOnTop)
            {
                swf.SetDepth(list.Count + 1 + swf.Priority);
            }
        }
    }


	/// <summary>
	/// The screen is removed from the movies lists of risedBy and every state above it, unless it
	/// is protected. Because the lists change first, the private RemoveSWF can see the screen as no
	/// longer open and deinitialize it.
	/// </summary>
	public void RemoveSWF(UIState risedBy, IUIScreen swf, bool allowRecycling = true)
    {
        int index = states.IndexOf(risedBy);
        for (int i = index; i < states.Count; i++)
        {
            UIState state = states[i];
            if (CanMovieBeRemoved(swf))
            {
                state.movies.Remove(swf);
            }
        }

        RemoveSWF(swf, allowRecycling);
    }

    /// <summary>
    /// This also hides the tooltip if the movie owns it. The tooltip and the global popup are never
    /// removable, and the multiplayer bar is removable only while the base state is current.
    /// </summary>
    public bool CanMovieBeRemoved(IUIScreen swf)
    {
        if (swfCurrentMovieWithTooltip != null && swfCurrentMovieWithTooltip == swf)
        {
            HideTooltip();
        }

        if (swf == swfTooltip)
        {
            return false;
        }

        if (swf == swfGlobalPopup)
        {
            return false;
        }

        if (swf == swfMultiplayerBar && GetCurrentState() != states[0])
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// OnDeinit runs only when no state still lists the screen. Protected movies stay on stage.
    /// </summary>
    private void RemoveSWF(IUIScreen screen, bool allowRecycling = true)
    {
        if (screen != null)
        {
            bool isOpen = states.Any(s => s.movies.Contains(screen));
				
            if (!isOpen)
            {
                screen.OnDeinit();
            }
            if (screen is SWFMovie)
            {
                SWFMovie swf = screen as SWFMovie;

                if (!CanMovieBeRemoved(swf))
                {
                    return;
                }

                var method = typeof(SWFMovie).GetMethod("SetAddedToStage", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new Type[] { typeof(bool) }, null);
                method.Invoke(swf, new object[] { false });

                if (swf.Visible)
                {
                    method = typeof(SWFMovie).GetMethod("SetVisible", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new Type[] { typeof(bool) }, null);
                    method.Invoke(swf, new object[] { false });
                }

                // With recycling, the movie stays in the manager's list so that CreateSWF can hand
                // it out again. Without it, the movie is queued for release and loses focus.
                if (!allowRecycling)
                {
                    GetSFManager().AddToReleaseList(swf.GetRoot().GetMovieId());

                    if (currentFocusedMovie == swf)
                    {
                        SWFFocus(null);
                    }
                }
            }
            else
            {                
                UILayer layer = screen as UILayer;
                layer.Visible = false;
            }
        }
    }

    /// <summary>
    /// Reuses or creates the movie and marks it PreCache. If it is not ready, it is tracked until
    /// OnSWFLoaded; AddSWF clears the PreCache flag once the movie is shown.
    /// </summary>
    public T PreCacheSWF<T>(String swfPath = "") where T : SWFMovie
    {
        T result = CreateSWF<T>(swfPath, true);
        result.PreCache = true;
        if (!result.IsReady())
        {
            if (!loadingMovies.Contains(result))
            {
                loadingMovies.Add(result);
            }
        }

        return result;
    }

    public void OnSWFLoaded(SWFMovie swf)
    {
        if (loadingMovies.Contains(swf))
        {
            loadingMovies.Remove(swf);
        }
    }

    public bool IsLoading()
    {
        return loadingMovies.Count > 0;
    }

    /// <summary>
    /// Returns the existing layer of type T if there is one, so the prefab path matters only on the
    /// first call. A new layer is placed under the UI canvas at its origin with unit scale.
    /// </summary>
    public T CreateUIScreen<T>(String screenPrefabPath = "") where T : UILayer
    {
        for(int i = 0; i < UIScreens.Count; i++)
        {
            if (UIScreens[i].GetType() == typeof(T))
            {
                return UIScreens[i] as T;
            }
        }

        GameObject screenObject = Object.Instantiate(AssetManager.Get().Resource<GameObject>(screenPrefabPath));
        T swf = screenObject.GetComponent<T>();
        screenObject.transform.SetParent(VelnotoGame.Get().UICanvas.transform);
        screenObject.transform.localPosition = Vector3.zero;
        screenObject.transform.localScale = new Vector3(1f, 1f, 1f);
        UIScreens.Add(swf);

        return swf;
    }

    /// <summary>
    /// With recycling, this returns the first loaded or loading movie of exactly type T. With
    /// checkSWFPath, the path must also match after ".swf" is appended when missing, so "hud" is
    /// compared as "hud.swf". Otherwise a new movie is built through a constructor that takes the
    /// path, and it is added to the manager.
    /// </summary>
    public T CreateSWF<T>(String swfPath = "", bool allowRecycling = true, bool checkSWFPath = false, bool preCache = false) where T : SWFMovie
    {
        if (allowRecycling)
        {
            if (checkSWFPath && !swfPath.Contains(".swf"))
            {
                swfPath = swfPath + ".swf";
            }

            List<Movie> list = new List<Movie>(GetSFManager().GetMovieList());
            list.AddRange(loadingMovies);

            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].GetType() == typeof(T))
                {
                    if (!checkSWFPath || ((SWFMovie)list[i]).GetSWFPath() == swfPath)
                    {
                        return (T)list[i];
                    }
                }
            }
        }

        T result = (T)Activator.CreateInstance(typeof(T), swfPath);
        GetSFManager().AddMovie(result);

        return result;
    }

    public override void SWFFocus(Movie movie)
    {
        base.SWFFocus(movie);
        // Mouse input to the game is off while any movie has focus.
        GameInput.Get().DisableMouseInput(movie != null);
    }

    public override void OnGUI()
    {
        base.OnGUI();
    }

    public void Update()
    {
    }

    public Tutorial.TargetScreen GetCurrentUIStateScreen()
    {
        // Maps the current state's name, not its type, to a tutorial screen; any unlisted name
        // falls back to GALAXY_VIEW.
        if (Get().GetCurrentState().name.Equals("UIStateGalaxy"))
        {
            return Tutorial.TargetScreen.GALAXY_VIEW;
        }
        if (Get().GetCurrentState().name.Equals("UIStateEmpireManagement"))
        {
            return Tutorial.TargetScreen.EMPIRE_MANAGEMENT;
        }
        if (Get().GetCurrentState().name.Equals("UIStateTechTree"))
        {
            return Tutorial.TargetScreen.TECH_TREE;
        }
        if (Get().GetCurrentState().name.Equals("UIStateEspionage"))
        {
            return Tutorial.TargetScreen.ESPIONAGE;
        }
        if (Get().GetCurrentState().name.Equals("UIStateResearch"))
        {
            return Tutorial.TargetScreen.RESEARCH;
        }
        if (Get().GetCurrentState().name.Equals("UIStatePathToVictory"))
        {
            return Tutorial.TargetScreen.PATH_TO_VICTORY;
        }
        if (Get().GetCurrentState().name.Equals("UIStateFleetManagement"))
        {
            return Tutorial.TargetScreen.FLEET_MANAGEMENT;
        }
        if (Get().GetCurrentState().name.Equals("UIStateKnownPlanets"))
        {
            return Tutorial.TargetScreen.KNOWN_PLANET_MANAGEMENT;
        }
        if (Get().GetCurrentState().name.Equals("UIStateCombat"))
        {
            return Tutorial.TargetScreen.COMBAT;
        }
        if (Get().GetCurrentState().name.Equals("UIStateTactical"))
        {
            return Tutorial.TargetScreen.TACTICAL;
        }
        return Tutorial.TargetScreen.GALAXY_VIEW;
    }

    public override void LateUpdate()
    {
        // Process runs before the base LateUpdate in each frame.
        Process();
        base.LateUpdate();
    }

    public void OnScreenChanged()
    {
        changeScreenDelay = CHANGE_SCREEN_DELAY;
    }

    public bool IsChangingScreens()
    {
        // True only between OnScreenChanged and the next Process, which lowers the counter below
        // 5.
        return changeScreenDelay == CHANGE_SCREEN_DELAY;
    }


    public bool CanChangeScreen()
    {
        return changeScreenDelay <= 0;
    }

    private void Process()
    {
        changeScreenDelay--;

        bool useInput = true;

        if (Input.GetKeyDown(KeyCode.F11))
        {
            Debug.Log("--------------------------");
            for (int i = 0; i < states.Count; i++)
            {
                Debug.Log(i + ": " + states[i] + " -> " + states[i].name);
                for (int j = 0; j < states[i].movies.Count; j++)
                {
                    Debug.Log("    " + states[i].movies[j].Name + " " + states[i].movies[j].Visible);
                }
            }
            Debug.Log("--------------------------");
        }

        bool cancel = GameInput.Get().GetNavigationActionDown("CANCEL");
        
        // A visible global popup takes the cancel input. It closes only if it has buttons, and the
        // states never see the cancel.
        if (swfGlobalPopup.Visible)
        {
            if (cancel && swfGlobalPopup.HasButtons)
            {
                HideGlobalPopup();
            }

            cancel = false;
        }

        // Cancel is offered from the top state down; the first state whose OnEscape returns true
        // consumes it and restarts the settle delay.
        if (cancel)
        {
            int i = states.Count;
            while (--i >= 0)
            {
                if (states[i].OnEscape())
                {
                    OnScreenChanged();
                    cancel = false;
                    break;
                }
            }
        }

        int index = states.Count;
        while (--index >= 0)
        {
            // A state's OnUpdate may pop states, so the index is checked again against the
            // shrinking stack. Only the current state gets input.
            if (index < states.Count)
            {
                states[index].OnUpdate(useInput && states[index] == GetCurrentState());
            }
        }

        swfTooltip.OnUpdate();

        if (swfMultiplayerBar != null)
        {
            swfMultiplayerBar.OnUpdate();
        }

        swfGlobalPopup.OnUpdate();

		// The advisor is updated only while a tutorial is open.
		if(swfAdvisor!=null && IsShowingTutorial())
		{
			swfAdvisor.OnUpdate();
		}

    }

    public void DispatchMessage(Message message)
    {
        if (GetCurrentState() != null)
            DispatchMessage(message, GetCurrentState());
    }

    public void DispatchMessage(Message message, IMessageReceiver state)
    {

        // The receiver gets the message first. Unless its exact type is SWFMovie, every state then
        // gets OnBackgroundMessage tagged with the current state's type.
        state.OnMessage(message);

        if (state.GetType() != typeof(SWFMovie))
        {
            for (int i = 0; i < states.Count; i++)
            {
                states[i].OnBackgroundMessage(message, GetCurrentState().GetType());
            }
        }
    }

    public void DispatchMessage<T>(Message message) where T : IMessageReceiver
    {
        DispatchMessage<T>(message, false);
    }

    /// <summary>
    /// For SWFMovie types, onlyIfItsCurrentState hands the message to the current state, and
    /// otherwise every managed movie of exactly type T gets it. For other types, every state gets a
    /// background copy tagged with T, and states of type T or a subclass also get OnMessage,
    /// limited to the current state when the flag is set.
    /// </summary>
    public void DispatchMessage<T>(Message message, bool onlyIfItsCurrentState) where T : IMessageReceiver
    {
        if (typeof(T) == typeof(SWFMovie) || typeof(T).IsSubclassOf(typeof(SWFMovie)))
        {
            if (onlyIfItsCurrentState)
            {
                if (GetCurrentState() != null)
                    GetCurrentState().DispatchMessage<T>(message);
            }
            else
            {
                List<Movie> list = GetSFManager().GetMovieList();
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].GetType() == typeof(T))
                    {
                        ((SWFMovie)list[i]).OnMessage(message);
                    }
                }
            }
        }
        else
        {
            for (int i = 0; i < states.Count; i++)
            {
                states[i].OnBackgroundMessage(message, typeof(T));
                if (states[i].GetType() == typeof(T) || states[i].GetType().IsSubclassOf(typeof(T)))
                    if (!onlyIfItsCurrentState || GetCurrentState() == states[i])
                    {
                        states[i].OnMessage(message);
                    }
            }
        }
    }

    public void ShowTooltip(TooltipDataBase tooltip, SWFMovie movie = null, float delay = -1)
    {
        // Movies that accept no mouse buttons cannot show tooltips. A null tooltip hides the
        // current one.
        if (movie != null && movie.AcceptMouseEvents() == SWFMouseButton.NONE)
        {
            return;
        }

        if (tooltip == null)
        {
            if (swfCurrentMovieWithTooltip != null)
            {
                HideTooltip();
            }
            return;
        }

        if (currentShowingTooltip == tooltip)
        {
            return;
        }

        if (swfCurrentMovieWithTooltip != null)
        {
            HideTooltip();
        }

        swfCurrentMovieWithTooltip = movie;
        currentShowingTooltip = tooltip;

        // Stopping by name cancels the earlier delayed show, which was also started by name, so
        // only the latest request fires. A delay of -1 keeps the stored tooltipDelay.
        StopCoroutine("ShowTooltipDelayed");

        if (delay != -1)
        {
            tooltipDelay = delay;
        }
        StartCoroutine("ShowTooltipDelayed", tooltipDelay);
    }

    private IEnumerator WaitForRealSeconds(float delay)
    {
        // Real time since startup is unaffected by Time.timeScale, so tooltips still appear while
        // the game is paused or slowed.
        float start = Time.realtimeSinceStartup;
        while (Time.realtimeSinceStartup < start + delay)
        {
            yield return null;
        }
    }

    private IEnumerator ShowTooltipDelayed(float delay)
    {
        yield return StartCoroutine(WaitForRealSeconds(delay));
        // Shows whatever tooltip is current when the wait ends.
        swfTooltip.ShowTooltip(currentShowingTooltip);
    }

    /// <summary>
    /// When a movie is passed, the previous movie's own HideTooltip is skipped. The null check on
    /// swfTooltip matters during the first ClearStates, where PushState calls this before the
    /// tooltip exists.
    /// </summary>
    public void HideTooltip(SWFMovie movie = null)
    {
        StopCoroutine("ShowTooltipDelayed");
        if (swfCurrentMovieWithTooltip != null && movie == null)
        {
            swfCurrentMovieWithTooltip.HideTooltip();
        }
        swfCurrentMovieWithTooltip = null;

        if (swfTooltip != null)
        {
            swfTooltip.HideTooltip();
        }

        currentShowingTooltip = null;
    }

    public void SetMultiplayerBarVisibility(bool visible)
    {
        if (swfMultiplayerBar != null)
        {
            swfMultiplayerBar.Visible = visible;
        }
    }

    private void InitializeScaleform()
    {
        string key = "";
        if (key.Length > 10)
            Debug.Log("Setting Scaleform key " + key.Substring(0, 10));
        // Scaleform key needs to be set BEFORE calling InitializeScaleform
        SF_SetKey(key);

        StartCoroutine(Init());
    }

    public override void OnApplicationMinimized(bool focus)
    {
        base.OnApplicationMinimized(focus);

        // When focus returns, each movie runs the calls it held back while minimized.
        if (focus)
        {
            foreach (Movie movie in GetSFManager().GetMovieList())
            {
                ((SWFMovie)movie).PumpDelayedCalls();
            }
        }
    }

    public void OnApplicationQuit()
    {
        base.OnDestroy();
    }

    public override void OnDestroy()
    {
        // Undoes the registrations made in Awake and Start.
        Localization.Get().Messages.UnregisterObserver(this, -1);
        GameInput.Get().RemoveInputInvalidator(IsChangingScreens);
    }

    /// <summary>
    /// The advisor is created if needed. The advice is sent before the historic index is set,
    /// because that index is read from the local player's tutorials using the advisor's tutorial
    /// key and the current screen.
    /// </summary>
    internal void AddTutorial(Tutorial t,bool dontPlaySound, params object[] parameters)
    {
		InitializeTutorialAdvisor();
		swfAdvisor.SendShowAdvice(t,dontPlaySound, parameters);
		swfAdvisor.Visible = true;

		isTutorialOpend = true;
		swfAdvisor.SetHistoricIndex(Backend.Core.Client.GetLocalPlayerCivilization().tutorials.GetTutorialIndex(GetCurrentUIStateScreen(), swfAdvisor.tutorial.key));
	}

    public void InitializeTutorialAdvisor()
    {
        if (swfAdvisor != null)
        {
            return;
        }

        swfAdvisor = CreateSWF<SWFTutorial>(String.Empty);
        AddSWF(swfAdvisor);
        swfAdvisor.AlwaysOnTop = true;
        // Priority 99 puts the advisor just under the tooltip (100) and above the multiplayer bar
        // (50).
        swfAdvisor.Priority = 99;
	}

    public void OnAdvisorClosed(object msg)
    {
        if (swfAdvisor != null)
            swfAdvisor.HidePopup();
        SetAdvisorClosed();
    }

	public void SetAdvisorClosed()
	{
		// A historic index of -1 is also what HideTutorial sets when the tutorial closes.
		isTutorialOpend = false;
        
		if (swfAdvisor != null)
            swfAdvisor.SetHistoricIndex(-1);
    }

	public bool IsShowingTutorial()
	{
		return (swfAdvisor != null && isTutorialOpend == true);
	}

	/// <summary>
	/// Runs on every push and pop. MessageOnTutorialClosed is sent even without an advisor;
	/// auto-advance is off when the tutorial's action button is cleared on action.
	/// </summary>
	public void HideTutorial()
    {
        if (swfAdvisor != null)
        {
            swfAdvisor.Visible = false;
			swfAdvisor.SetHistoricIndex(-1);
		}

        isTutorialOpend = false;

		if (VelnotoGame.Get() != null)
        {
            bool autoAdvance = true;
			if (swfAdvisor != null &&
				swfAdvisor.tutorial != null &&
				swfAdvisor.tutorial.actionButton.clearedOnAction)
				{
					autoAdvance = false;
				}
            VelnotoGame.Get().DispatchMessage(new MessageOnTutorialClosed(String.Empty, autoAdvance));
        }
    }

    public void ShowTutorial()
    {
		if (swfAdvisor != null)
        { 
			// The tutorial comes back only if it is still marked open.
			swfAdvisor.Visible = isTutorialOpend;
		}
	}

    public void SetTutorialVisibility(bool on)
    {
		if (swfAdvisor != null)
		{
			// The advisor shows only when a tutorial is open and on is true.
			if (isTutorialOpend && on)
			{
				swfAdvisor.Visible = true;
			}
			else
			{
				swfAdvisor.Visible = false;
			}
		}
	}

    public void OnMessage(Message message)
    {
        // A language change is applied to the Scaleform movies; a message with no language data
        // only logs an error.
        if (message != null && message.IsType<Localization.MessageOnMainLanguageChanged>())
        {
            Language newLanguage = message.Get<Language>();
            if (newLanguage != null)
            {
                GetSFManager().ApplyLanguage(newLanguage.ShortName);
            }
            else
            {
                Debug.LogError("[UIManager] MessageOnMainLanguageChanged contains null data language!");
            }
        }
    }

    private void InitTelemetryUIFrontend()
    {
        // Without an object named "UI Canvas" nothing is created; otherwise the prefab is placed
        // under it with an identity transform.
        GameObject UIScreen = GameObject.Find("UI Canvas");
        if (UIScreen == null)
        {
            return;
        }

        GameObject UIMovie = Object.Instantiate(AssetManager.Get().Resource<GameObject>("ContentPrefabs/UI/UI Telemetry Frontend"));
        UIMovie.transform.SetParent(UIScreen.transform);
        UIMovie.transform.localPosition = Vector3.zero;
        UIMovie.transform.localRotation = new Quaternion(0, 0, 0, 1);
        UIMovie.transform.localScale = new Vector3(1f, 1f, 1f);
    }

    #endregion
}
