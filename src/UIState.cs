/*
 * Keeps one UI state that a UIManager stack holds, together with the screens it shows, its blur
 * flag, the cursors it pushed and any input it disabled on GameInput. The Ex lifecycle methods do
 * the shared bookkeeping and then call the matching virtual hook that subclasses override. Screens
 * enter through AddSWF, which registers them with the manager and, in disabled-input mode, with
 * GameInput; removal and popping undo both. Blur and ClearUntil look up other states through
 * UIManager.GetState and then ask the manager to re-check blur.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class UIState : IMessageDispatcher, IMessageReceiver {
    public string name;
    public List<IUIScreen> movies;
    /// <summary>
    /// Cursors this state pushed onto CursorManager, newest last. The list is created on the first
    /// PushCursor, so null means none were pushed.
    /// </summary>
    private List<CursorManager.VelnotoCursors> cursors;
    private UIManager manager;
    private bool modal;
    /// <summary>
    /// The wheel and drag flags remember what the callbacks turned off, so OnPoppedEx can turn
    /// those back on.
    /// </summary>
    private bool disabledMouseWheel;
    private bool blured;
    /// <summary>
    /// Set when the state below holds a GameInput disabler. While it is true, every screen added
    /// here also requests an input disable.
    /// </summary>
    private bool disabledMouseInput;
    private bool disabledMouseDrag;

    protected EscapeCallback escapeCallback = null;

    public UIState(string name = "") {
        manager = UIManager.Get();

        // A null or empty name falls back to ToString(), which gives the type name unless a
        // subclass overrides it.
        if (name == null || name.Length == 0) name = ToString();
        this.name = name;
        movies = new List<IUIScreen>();
    }

    public bool Modal {
        get { return modal; }
        set { modal = value; }
    }

    public virtual bool IsMultipleAllowedOnStack() { return false; }

    public virtual void OnPushed(UIState from) { }
    public virtual void OnPopped(UIState to) { }
    public virtual void OnPresented(UIState from) { }
    public virtual void OnCovered(UIState by) { }
    public virtual void OnDemoted(UIState by) { }
    public virtual void OnUnload() { }

    protected virtual void ApplyKeyboardScheme() {
        LogitechKeyboardManager.Get().Clear();
    }

    /// <summary>
    /// Acts only for the manager's current state and only once the keyboard manager exists and is
    /// initialized. It clears first, so an override of ApplyKeyboardScheme starts from an empty
    /// layout.
    /// </summary>
    public void ApplyKeyboardSchemeEx() {
        if (UIManager.Get().GetCurrentState() != this) return;

        if (LogitechKeyboardManager.Get() != null && LogitechKeyboardManager.Get().Initialized) {
            LogitechKeyboardManager.Get().Clear();
            this.ApplyKeyboardScheme();
        }
    }

    /// <summary>
    /// Scans the previous state's screens from last to first and stops at the first one GameInput
    /// lists as a disabler. The hook runs before the keyboard scheme is applied.
    /// </summary>
    public void OnPushedEx(UIState from) {
        if (from != null) {
            GameInput input = GameInput.Get();
            int m = from.movies.Count;
            while (--m >= 0) {
                if (input.ContainsDisabler(from.movies[m])) {
                    disabledMouseInput = true;
                    break;
                }
            }
        }

        OnPushed(from);
        ApplyKeyboardSchemeEx();
    }

    /// <summary>
    /// Turns wheel and drag back on first. to.CompareStranded(this) yields this state's screens
    /// that the destination lacks, so only those release their input disable. Screens owned by
    /// another state, such as mirrored ones, get no OnPopped.
    /// </summary>
    public void OnPoppedEx(UIState to) {
        GameInput input = GameInput.Get();
        if (disabledMouseWheel) input.DisableMouseWheel(false);
        if (disabledMouseDrag) input.DisableMouseDrag(false);
        if (disabledMouseInput) {
            List<IUIScreen> movies = to.CompareStranded(this);
            for (int m = 0; m < movies.Count; m++) {
                input.ReleaseDisableInput(movies[m]);
            }
        }

        for (int i = 0; i < movies.Count; i++) {
            if (movies[i].Owner == this) {
                movies[i].OnPopped(to);
            }
        }

        while (cursors != null && cursors.Count > 0) PopCursor();

        OnPopped(to);
    }

    /// <summary>
    /// Re-applies the stored blur flag so the screens match it when this state is visible again.
    /// </summary>
    public void OnPresentedEx(UIState from) {
        Blur(blured);
        OnPresented(from);
        ApplyKeyboardSchemeEx();
    }

    public virtual void OnMessage(Message message) { }
    public virtual void OnBackgroundMessage(Message message, Type toStateType) { }
    public virtual void DisableMouseWheelCallback(bool value) {
        disabledMouseWheel = value;
        GameInput.Get().DisableMouseWheel(value);
    }

    public virtual void DisableMouseDragCallback(bool value) {
        disabledMouseDrag = value;
        GameInput.Get().DisableMouseDrag(value);
    }

    public void RegisterDispatcher() { }

    public void UnregisterDispatcher() { }

    public void RegisterEscapeCallback(EscapeCallback value) {
        escapeCallback = value;
    }

    public virtual void OnUpdate(bool isCurrentState) {
        if (isCurrentState) {
            for (int i = 0; i < movies.Count; i++) {
                movies[i].OnUpdateEx();
            }
        }
    }

    /// <summary>
    /// Runs only when a callback is registered and its movie is an SWFMovie. The named method is
    /// invoked on the movie's root, and clearing the callback makes it fire once; true tells the
    /// caller the escape was handled.
    /// </summary>
    public virtual bool OnEscape() {
        if (escapeCallback != null && escapeCallback.movie as SWFMovie != null) {
            SWFMovie movie = escapeCallback.movie as SWFMovie;
            movie.GetRoot().Invoke(escapeCallback.callbackMethod);
            escapeCallback = null;
            return true;
        }
        return false; ;
    }

    public bool IsBlured() {
        return blured;
    }

    public UIState PopState<T>(bool inclusive = false) where T : UIState {
        return manager.PopState<T>(inclusive);
    }

    public void PopState() {
        manager.PopState(this);
    }

    public T PushState<T>(params object[] parameters) where T : UIState {
        return manager.PushState<T>(parameters);
    }

    public UIState PushState(UIState state) {
        return manager.PushState(state);
    }

    /// <summary>
    /// RemoveSWF runs from last to first. Afterwards only the entries that
    /// UIManager.CanMovieBeRemoved accepts are dropped from the list, so some may stay listed. Blur
    /// is then reset.
    /// </summary>
    public void Clear() {
        int m = movies.Count;
        while (--m >= 0) RemoveSWF(movies[m]);
        movies.RemoveAll(s => UIManager.Get().CanMovieBeRemoved(s));
        blured = false;
        manager.CheckBlur();
    }

    public void ClearUntil<T>(bool includes = false) {
        ClearUntil(typeof(T), includes);
    }

    /// <summary>
    /// With includes set, GetState is asked with -1 instead of 0. The found state's blur is
    /// re-applied, and every screen of this state that the found state does not also hold is
    /// removed.
    /// </summary>
    public void ClearUntil(Type type, bool includes = false) {
        UIState state = UIManager.Get().GetState(type, includes ? -1 : 0);
        if (state == null) {
            Debug.Log("Error: State of type " + type + " not found on current stack.");
            return;
        }

        state.Blur(state.blured);
        manager.CheckBlur();
        int m = movies.Count;
        while (--m >= 0) {
            if (state.movies.Contains(movies[m])) continue;
            RemoveSWF(movies[m]);
        }
    }

    public T AddSWF<T>(string swf = "", bool allowRecycling = true, bool checkSWFPath = false) where T : SWFMovie {
        T movie = manager.CreateSWF<T>(swf, allowRecycling, checkSWFPath);
        AddSWF(movie);
        return movie;
    }

    public T AddUIScreen<T>(string swf = "") where T : UILayer {
        T movie = manager.CreateUIScreen<T>(swf);
        AddSWF(movie);
        return movie;
    }

    /// <summary>
    /// The owner is set before the manager registers the screen. A screen that is not an SWFMovie
    /// is not unblurred and logs a warning.
    /// </summary>
    public void AddSWF(IUIScreen swf) {
        swf.SetOwner(this);
        manager.AddSWF(swf);
        movies.Add(swf);

        if (swf is SWFMovie) ((SWFMovie)swf).Blur(false);
        else {
            Debug.LogWarning("waatt ... movie adding twice - " + swf.Name);
        }
        if (disabledMouseInput) GameInput.Get().RequestDisableInput(swf);
    }

    /// <summary>
    /// Walking backwards keeps removal from skipping entries. With allInstances false it stops
    /// after the first match, which is the most recently added one.
    /// </summary>
    public void RemoveSWF(string swfPath, bool allInstances = true) {
        int m = movies.Count;
        while (--m >= 0) {
            if (movies[m].GetSWFPath() == swfPath) {
                RemoveSWF(movies[m]);
                if (!allInstances) return;
            }
        }
    }

    /// <summary>
    /// Matches the exact type only. GetSWF(Type), and through it ContainsSWF&lt;T&gt;, also matches
    /// subclasses.
    /// </summary>
    public void RemoveSWF<T>(bool allInstances = true) where T : SWFMovie {
        int m = movies.Count;
        while (--m >= 0) {
            if (movies[m].GetType() == typeof(T)) {
                RemoveSWF(movies[m]);
                if (!allInstances) return;
            }
        }
    }

    public void RemoveSWF(IUIScreen movie) {
        if (movies.Contains(movie)) {
            manager.RemoveSWF(this, movie);
            GameInput.Get().ReleaseDisableInput(movie);
        }
    }

    public bool ContainsSWF(string swfPath) {
        return GetSWF(swfPath) != null;
    }

    public bool ContainsSWF<T>() where T : SWFMovie {
        return GetSWF(typeof(T)) != null;
    }

    public bool ContainsSWF(Type type) {
        return GetSWF(type) != null;
    }

    /// <summary>
    /// Returns the first match in insertion order, or null if that match is not an SWFMovie.
    /// </summary>
    public SWFMovie GetSWF(string swfPath) {
        for (int i = 0; i < movies.Count; i++) {
            if (movies[i].GetSWFPath() == swfPath) return movies[i] as SWFMovie; ;
        }
        return null;
    }

    public T GetSWF<T>() where T : SWFMovie {
        return GetSWF(typeof(T)) as T;
    }

    public SWFMovie GetSWF(Type type) {
        for (int i = 0; i < movies.Count; i++) {
            if (type.IsAssignableFrom(movies[i].GetType())) return movies[i] as SWFMovie;
        }
        return null;
    }

    /// <summary>
    /// Appends the other state's screens without changing their owner and copies its blur flag.
    /// </summary>
    public void MirrorState(UIState state) {
        movies.AddRange(state.movies);
        blured = state.blured;
    }

    /// <summary>
    /// Screens here that state lacks: this {A,B}, state {B,C} gives {A}. A null state gives an
    /// empty list.
    /// </summary>
    public List<IUIScreen> CompareMissing(UIState state) {
        List<IUIScreen> missing = new List<IUIScreen>();
        if (state == null) return missing;
        for (int i = 0; i < movies.Count; i++) {
            if (!state.movies.Contains(movies[i])) missing.Add(movies[i]);
        }
        return missing;
    }

    /// <summary>
    /// The reverse, screens of state that this lacks: this {A,B}, state {B,C} gives {C}. A null
    /// state returns a copy of all of this state's screens.
    /// </summary>
    public List<IUIScreen> CompareStranded(UIState state) {
        List<IUIScreen> missing = new List<IUIScreen>();
        if (state == null) {
            for (int i = 0; i < movies.Count; i++) {
                missing.Add(movies[i]);
            }
            return missing;
        }
        for (int i = 0; i < state.movies.Count; i++) {
            if (!movies.Contains(state.movies[i])) missing.Add(state.movies[i]);
        }
        return missing;
    }

    public void DispatchMessage(Message message, IMessageReceiver state) {
        state.OnMessage(message);
    }

    /// <summary>
    /// Only screens whose runtime type equals T exactly receive the message.
    /// </summary>
    public void DispatchMessage<T>(Message message) where T : IMessageReceiver {
        for (int i = 0; i < movies.Count; i++) {
            if (movies[i].GetType() == typeof(T)) {
                DispatchMessage(message, movies[i] as SWFMovie);
            }
        }
    }

    /// <summary>
    /// Unblurs this state's own SWF screens, then applies value to the screens of the state that
    /// GetState finds by this type, -1 and name. It skips ignored and null screens and ends with
    /// manager.CheckBlur.
    /// </summary>
    public void Blur(bool value, params SWFMovie[] ignoredMovies) {
        blured = value;

        for (int i = 0; i < movies.Count; i++) {
            if (movies[i] is SWFMovie) (movies[i] as SWFMovie).Blur(false);
        }
        UIState state = UIManager.Get().GetState(GetType(), -1, name);
        if (state != null) {
            List<SWFMovie> movies = state.movies.Cast<SWFMovie>().ToList();
            movies = movies.Except(ignoredMovies).ToList();
            int n = movies.Count;
            while (--n >= 0) {
                SWFMovie movie = movies[n];
                if (movie == null) {
                    continue;
                }
                movie.Blur(value);
            }
        }
        manager.CheckBlur();
    }

    /// <summary>
    /// Each push is recorded locally so OnPoppedEx can undo it.
    /// </summary>
    public virtual void PushCursor(CursorManager.VelnotoCursors cursor) {
        if (cursors == null) cursors = new List<CursorManager.VelnotoCursors>();
        cursors.Add(cursor);
        CursorManager.Instance.PushCursor(cursor);
    }

    /// <summary>
    /// Pops the newest cursor and passes CursorManager the cursor being removed. Does nothing when
    /// none were pushed.
    /// </summary>
    public virtual void PopCursor() {
        if (cursors == null || cursors.Count == 0) return;
        CursorManager.Instance.PopCursor(cursors[cursors.Count - 1]);
        cursors.RemoveAt(cursors.Count - 1);
    }

    public virtual void OnCameraTransitionFinished() { }

    /// <summary>
    /// OnForcedClose can veto. If it allows the close, OnEscape runs and true is returned even when
    /// no callback fired.
    /// </summary>
    public bool ForceClose() {
        bool canClose = OnForcedClose();
        if (!canClose) {
            return false;
        }
        OnEscape();
        return true;
    }

    public virtual bool OnForcedClose() { return true; }

    /// <summary>
    /// Pairs a screen with the name of a method that OnEscape invokes on that screen's root.
    /// </summary>
    public class EscapeCallback {
        public IUIScreen movie;
        public string callbackMethod;

        public EscapeCallback(IUIScreen movie, string callback) {
            this.movie = movie;
            this.callbackMethod = callback;
        }
    }
}
