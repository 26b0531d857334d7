/*
 * Drives a four-button quick menu. SetupShortcut registers a title and up to four actions per
 * shortcut button, SetupUI supplies the display callbacks, and Init arms the menu. The owner then
 * calls ManualUpdate every frame. While idle, pressing a registered shortcut button opens the
 * panel: it fades in, waits, then fades out. Pressing a button while the panel is open starts a
 * quicker fade-out and runs the action at that button's index. Fade progress and labels go out
 * through the callbacks. CleanAll disarms everything, so setup and Init must be repeated before
 * reuse.
 */
using SDL2Wrapper;
using System;
using System.Collections.Generic;
using UnityEngine;

public class QuickShortcuts : MonoBehaviour
{
    /// <summary>
    /// Pairs a callback with the title shown in its slot; both are fixed at construction.
    /// </summary>
    public class ShortCutAction
    {
        private Action _actionCallback;
        private string _title;
        
        public Action ActionCallback
        {
            get { return _actionCallback; }
        }
        
        public string Title
        {
            get { return _title; }
        }
        
        public ShortCutAction(Action actionCallback, string title)
        {
            _actionCallback = actionCallback;
            _title = title;
        }
    }
    
    /// <summary>
    /// Values 1 to 4 double as button numbers. ManualUpdate casts its loop index to this enum and
    /// uppercases the member name to build input action names such as SHORTCUT_BUTTON_ONE, so
    /// renaming a member changes which input is read.
    /// </summary>
    public enum Shortcut
    {
        None = 0,
        One = 1,
        Two = 2,
        Three = 3,
        Four = 4
    }
    
    /// <summary>
    /// Idle waits for a shortcut button, Opening runs the fade-in, Selecting waits out the close
    /// delay, and Closing runs the fade-out before returning to Idle.
    /// </summary>
    private enum State
    {
        Idle = 0,
        Opening = 1,
        Closing = 2,
        Selecting = 3
    }
    
    [Tooltip("When the user opens the panel this will show you a debug version of that panel.")]
    [SerializeField]
    [Header("Debug")]
    private bool _showDebugUI;
    /// <summary>
    /// When false, ManualUpdate returns at once and the panel stays in whatever state it was in.
    /// </summary>
    [SerializeField]
    private bool _enabled;
    
    [Header("General")]
    [Tooltip("Delay waited to close the panel when is fully open.")]
    [SerializeField]
    private float _delayToClose = 1f;

    [Header("FadeIn")]  
    [SerializeField]
    private AnimationCurve _fadeInCurve = AnimationCurve.Linear(0, 0, 1, 1);
    [Tooltip("Duration of the fadeIn when the user open the panel.")]
    [SerializeField]
    private float _timeFadeIn = 1f;

    [SerializeField]
    [Header("FadeOut")]
    private AnimationCurve _fadeOutCurve = AnimationCurve.Linear(0, 0, 1, 1);
    [SerializeField]    
    [Tooltip("Duration of the fadeOut after the user no select any action.")]    
    private float _timeFadeOutUnselected = 1f;
    [SerializeField]    
    [Tooltip("Duration of the fadeOut after the user select an action.")]
    private float _timeFadeOutSelected = 0.5f;
    
    /// <summary>
    /// Length of the fade now running; _fadeTimer counts down from it, and their ratio is fed to
    /// the fade curves.
    /// </summary>
    private float _fadeMaxTime;
    private float _fadeTimer;
    /// <summary>
    /// Countdown used only in Selecting; reaching zero starts the unselected fade-out.
    /// </summary>
    private float _closeTimer;

    private State _currentState;
    private Shortcut _currentShortcut;
    /// <summary>
    /// Set once an action is chosen, so further presses are ignored until the Idle branch clears
    /// it.
    /// </summary>
    private bool _actionSelected;
    
    private Action<int> _selectedActionCallback;
    private Action<float> _updateFadeCallback;
    private Action<string, List<string>> _updateLabelsCallback;

    /// <summary>
    /// Created lazily by SetupShortcut and set to null by CleanAll.
    /// </summary>
    private Dictionary<Shortcut, List<ShortCutAction>> _shortcutCallbacks;
    private Dictionary<Shortcut, string> _shortcutTitles;

    private bool _initialized;

    public void SetupShortcut(Shortcut shortCut, string title, ShortCutAction oneAction = null, ShortCutAction twoAction = null, ShortCutAction threeAction = null, ShortCutAction fourAction = null)
    {
        if (_shortcutCallbacks == null)
        {
            _shortcutCallbacks = new Dictionary<Shortcut, List<ShortCutAction>>();
        }
        
        if (_shortcutTitles == null)
        {
            _shortcutTitles = new Dictionary<Shortcut, string>();
        }
        
        // Actions are kept only as an unbroken run from the first. With (a, null, c) the list is
        // just [a]. A null first action gives an empty list, so any press then runs nothing but
        // still reports its index.
        List<ShortCutAction> actionList = new List<ShortCutAction>();

        if (oneAction != null)
        {
            actionList.Add(oneAction);

            if (twoAction != null)
            {
                actionList.Add(twoAction);                

                if (threeAction != null)
                {
                    actionList.Add(threeAction);

                    if (fourAction != null)
                    {
                        actionList.Add(fourAction);
                    }
                }                
            }
        }
        
        // Registering the same shortcut again replaces both its actions and its title.
        if (_shortcutCallbacks.ContainsKey(shortCut))
        {
            _shortcutCallbacks[shortCut] = actionList;
        }
        else
        {
            _shortcutCallbacks.Add(shortCut, actionList);
        }
        
        if (_shortcutTitles.ContainsKey(shortCut))
        {
            _shortcutTitles[shortCut] = title;
        }
        else
        {
            _shortcutTitles.Add(shortCut , title);
        }            
    }

    /// <summary>
    /// The labels callback receives the shortcut title and exactly four slot titles each time the
    /// panel opens. The fade callback receives a visibility value every frame of a fade.
    /// </summary>
    public void SetupUI(Action<string, List<string>> updateLabelsCallback, Action<float> updateFadeCallback = null, Action<int> selectedActionCallback = null)
    {
        _updateLabelsCallback = updateLabelsCallback;
        _updateFadeCallback = updateFadeCallback;        
        _selectedActionCallback = selectedActionCallback;
    }
    
    /// <summary>
    /// Must be called before ManualUpdate does anything; it leaves registered shortcuts and
    /// callbacks in place.
    /// </summary>
    public void Init()
    {
        _initialized = true;
        
        _currentState = State.Idle;
        _currentShortcut = Shortcut.None;
    }

    /// <summary>
    /// CleanCallbacks pushes a final fade value of 0 to the UI before it drops the callbacks.
    /// </summary>
    public void CleanAll()
    {
        _initialized = false;

        CleanTimers();
        CleanCallbacks();
        CleanStates();        
    }

    public void ManualUpdate()
    {
        if (!_initialized || !_enabled)
        {
            return;
        }
        
        // Fade-in progress is 1 minus the remaining fraction. With _fadeMaxTime 1 and 0.25 s left,
        // the curve is evaluated at 0.75.
        if (_currentState == State.Opening)
        {            
            _fadeTimer = _fadeTimer - GameTime.deltaTime;
            if (_updateFadeCallback != null)
            {
                _updateFadeCallback(_fadeInCurve.Evaluate(1f - Mathf.Clamp01(_fadeTimer / _fadeMaxTime)));
            }

            // The close delay only starts counting down once the fade-in has finished.
            if (_fadeTimer <= 0)
            {
                _currentState = State.Selecting;
            }
        }
        else if (_currentState == State.Closing)
        {
            _fadeTimer = _fadeTimer - GameTime.deltaTime;
            if (_updateFadeCallback != null)
            {
                // Fade-out evaluates the remaining fraction directly, so the value falls from 1
                // toward 0.
                _updateFadeCallback(_fadeOutCurve.Evaluate(Mathf.Clamp01(_fadeTimer / _fadeMaxTime)));
            }

            if (_fadeTimer <= 0)
            {
                _currentState = State.Idle;
            }
        }                
        else if (_currentState == State.Selecting)
        {            
            // Clamp01 keeps the countdown between 0 and 1 from the first Selecting frame on.
            _closeTimer = Mathf.Clamp01(_closeTimer - GameTime.deltaTime);
            if (_closeTimer <= 0)
            {
                Close();             
            }
        }

        // This runs after the state updates above, so a panel that finished fading out this frame
        // can be reopened in the same frame. Clearing _actionSelected here re-enables selection
        // for the next opening.
        if (_currentState == State.Idle) // Select shortcut
        {
            _currentShortcut = Shortcut.None;
            _actionSelected = false;

            for (int i = 1; i < 5; i++) // None = 0
            {
                string shortcutString = ((Shortcut)i).ToString().ToUpper();
                if(GameInput.Get().GetActionDown("SHORTCUT_BUTTON_" + shortcutString))
                {                        
                    // A press on a button with no title returns from the whole update, so
                    // higher-numbered buttons are not checked this frame.
                    if (_shortcutTitles == null || !_shortcutTitles.ContainsKey((Shortcut)i) || string.IsNullOrEmpty(_shortcutTitles[(Shortcut)i]))
                    {
                        return;
                    }

                    _currentShortcut = (Shortcut)i;
                    Open();
                    break;
                }
            }
        }
        else if (!_actionSelected) //Select action
        {
            for (int i = 1; i < 5; i++) // None = 0
            {
                string shortcutString = ((Shortcut) i).ToString().ToUpper();
                if (GameInput.Get().GetActionDown("SHORTCUT_BUTTON_" + shortcutString))
                {
                    Close(true);
                    Execute(i - 1);
                    break;
                }
            }
        }
    }
    
    private void CleanTimers()
    {
        _fadeTimer = 0;
        _closeTimer = 0;
        _fadeMaxTime = 0;
    }
        
    private void CleanCallbacks()
    {
        if (_updateFadeCallback != null)
        {
            _updateFadeCallback(0);
        }
        
        _updateFadeCallback = null;
        _updateLabelsCallback = null;
        _selectedActionCallback = null;
        _shortcutCallbacks = null;
        _shortcutTitles = null;
    }

    private void CleanStates()
    {
        _currentState = State.Idle;
        _currentShortcut = Shortcut.None;
    }

    /// <summary>
    /// If the panel reopens during a fade-out, the fade-in is shortened in proportion to how far
    /// the fade-out had progressed. With _timeFadeIn 1 and 0.75 of the fade-out still remaining,
    /// the fade-in lasts 0.25 s.
    /// </summary>
    private void Open()
    {       
        if (_currentState == State.Closing)
        {
            _fadeMaxTime = _timeFadeIn * (1f - Mathf.Clamp01(_fadeTimer / _fadeMaxTime));
        }
        else
        {
            _fadeMaxTime = _timeFadeIn;    
        }
        
        _fadeTimer = _fadeMaxTime;
        _currentState = State.Opening;
        // The close delay is armed here but counts down only in Selecting.
        _closeTimer = _delayToClose;

        if (_updateLabelsCallback != null)
        {
            _updateLabelsCallback(GetTitle(), GetActionsTitle());
        }
    }
    
    /// <summary>
    /// Restarts the fade-out at full length whatever the current progress. A selection uses
    /// _timeFadeOutSelected, which is shorter by default.
    /// </summary>
    private void Close(bool actionSelected = false)
    {
        _currentState = State.Closing;
        _actionSelected = actionSelected;

        if (_actionSelected)
        {
            _fadeMaxTime = _timeFadeOutSelected;
        }
        else
        {
            _fadeMaxTime = _timeFadeOutUnselected;
        }

        _fadeTimer = _fadeMaxTime;
        _closeTimer = 0;
    }

    /// <summary>
    /// With the fade timer at 0, the next ManualUpdate completes the transition within one frame;
    /// _fadeMaxTime keeps its previous value.
    /// </summary>
    private void OpenWithoutFade()
    {
        _currentState = State.Opening;
        _fadeTimer = 0;
        _closeTimer = _delayToClose;
    }

    private void CloseWithoutFade()
    {
        _currentState = State.Closing;
        _fadeTimer = 0;
        _closeTimer = 0;
    }
        
    /// <summary>
    /// Returns an empty string when the current shortcut, including None, has no title.
    /// </summary>
    private string GetTitle()
    {
        string title = string.Empty;
        if (_shortcutTitles.ContainsKey(_currentShortcut))
        {   
            title = _shortcutTitles[_currentShortcut];
        }
        
        return title;
    }
    
    /// <summary>
    /// Always returns four entries, padding missing actions with empty strings. Two registered
    /// actions give [t0, t1, "", ""].
    /// </summary>
    private List<string> GetActionsTitle()
    {
        List<string> actionsTitles = new List<string>();

        if (_shortcutCallbacks.ContainsKey(_currentShortcut))
        {       
            for (int i = 0; i < 4; i++)
            {
                List<ShortCutAction> actions = _shortcutCallbacks[_currentShortcut];
                
                if (actions.Count - 1 >= i)
                {
                    actionsTitles.Add(actions[i].Title);
                }
                else
                {
                    actionsTitles.Add(string.Empty);
                }    
            }
        }
        else
        {
            for (int i = 0; i < 4; i++)
            {
                actionsTitles.Add(string.Empty);
            }    
        }
                
        return actionsTitles;
    }

    /// <summary>
    /// Returns without reporting anything when the shortcut has no entry. Otherwise the selection
    /// callback gets the index even if no action exists there: button 4 on a shortcut with two
    /// actions reports 3.
    /// </summary>
    private void Execute(int actionIndex)
    {
        if (!_shortcutCallbacks.ContainsKey(_currentShortcut))
        {
            return;
        }

        List<ShortCutAction> actions = _shortcutCallbacks[_currentShortcut];
        if (actions != null)
        {
            for (int i = 0; i < actions.Count; i++)
            {
                if (actionIndex == i && actions[i].ActionCallback != null)
                {
                    actions[i].ActionCallback();
                }
            }
        }
        
        if (_selectedActionCallback != null)
        {
            _selectedActionCallback(actionIndex);
        }       
    }

    /// <summary>
    /// Debug overlay that draws only while the panel is not Idle. The title sits 100 px above a
    /// third of the screen height, with the four slots 50 px apart below it. Each non-empty slot is
    /// prefixed with a direction marker chosen by its index.
    /// </summary>
    private void OnGUI()
    {
        if (!_showDebugUI)
        {
            return;
        }
        
        if(_currentState != State.Idle)
        {
            GUILayout.BeginVertical();
            GUI.Label(new Rect(50, Screen.height/3 - 100, 300, 50), GetTitle());
            var titles = GetActionsTitle();
            for (int i = 0; i < titles.Count; i++)
            {
                string tmpString = string.Empty;
                if (!string.IsNullOrEmpty(titles[i]))
                {
                    if (i == 0)
                    {
                        tmpString = "▲▲ | ";
                    }
                    else if (i == 1)
                    {
                        tmpString = "◄◄ | ";
                    }
                    else if (i == 2)
                    {
                        tmpString = "►► | ";
                    }
                    else if (i == 3)
                    {           
                        tmpString = "▼▼ | ";
                    }
                }

                GUI.Label(new Rect(50, Screen.height / 3 + 50 * i, 300, 50), tmpString + titles[i]);    
            }
            GUILayout.EndVertical();
        }
        
    }
}
