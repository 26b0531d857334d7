/*
 * Wraps one Scaleform movie as a UI screen. The constructor resolves the .swf path, loads its
 * bytes and initialises the movie, and the movie later calls OnRegisterSWFCallback with its root
 * object. Until root is set, and whenever UIManager lacks focus, CallSWFMethod queues calls in
 * delayedSWFCalls. OnRegisterSWFCallback and OnUpdateEx replay that queue in order, and failed
 * invokes go back into it. Visibility changes drive the added and removed callbacks, which notify
 * the Flash side, subclass hooks and UI states through UIManager messages.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Scaleform;

public class SWFMovie : Movie, IUIScreen, IMessageDispatcher, IMessageReceiver
{    
    private delegate Value SetValueFunc(Value v, object obj);

    public class SWFCall
    {
        public string methodName;
        public object[] parameters;

        public SWFCall(string methodName, object[] objs)
        {
            this.methodName = methodName;
            this.parameters = objs;
        }
    }

    public const int MAX_INVOKES_PER_FRAME = 2;

    /// <summary>
    /// This is a first-in, first-out queue of calls the movie could not take yet; an entry is
    /// removed only after its invoke succeeds.
    /// </summary>
    private List<SWFCall> delayedSWFCalls = new List<SWFCall>();
    public Dictionary<string, Value[]> valueCache = new Dictionary<string, Value[]>();
    protected char serializeSeparator = '|';

    private Value channelObj;
    private Value channelArr;
    private Value channelFunc;
    private Value channelArgCount;
    protected Value root;

    private SFCamera parent;

    private string swfPath;
    /// <summary>
    /// Counts successful invokes since the last _Update, which resets it to zero.
    /// </summary>
    private int invokesInThisFrame;

    private UIState owner;

    private bool blured;
    private bool alwaysOnTop;

    private static SetValueFunc[] FUNC_LINKS;

    public SWFMovie(string swfPath = "", ScaleModeType scaleModeType = ScaleModeType.SM_ShowAll)
    {
		// Null, empty or folder-only paths take their file name from the type: a type named
		// SWFAudience with no namespace and the path "DiplomacyView/" give
		// "DiplomacyView/Audience.swf".
		if (swfPath == null || swfPath.Length == 0 || swfPath.EndsWith("/"))
		{
			// get rid of the SWF prefix
			string name = GetType().ToString();
			if (name.StartsWith("SWF"))
			{
				name = name.Substring(3);
			}
			
			if (swfPath == null)
			{
				swfPath = string.Empty;
			}
			
			swfPath = swfPath + name + ".swf";
		}
		else if (!swfPath.Contains(".swf"))
		{
			// Any other path lacking ".swf" gets the extension appended, so "Options" becomes
			// "Options.swf".
			swfPath += ".swf";
		}
		

        this.swfPath = swfPath;

         SFCamera sfCamera = UnityEngine.Object.FindObjectOfType(typeof(SFCamera)) as SFCamera;

         if (sfCamera == null)
         {
             Debug.Log("SFCamera not found!");
         }

		SFMovieCreationParams par = LoadSWF(swfPath, scaleModeType);
		MovieInit(sfCamera.GetSFManager(), par);

		// If root is not set yet, this call is queued and replayed after OnRegisterSWFCallback.
		this.CallSWFMethod("SetLogEnabled", false);
    }

    public UIState Owner
    {
        get
        {
            return owner;
        }
    }

    public override bool Visible
    {
        get { return base.Visible; }
        set 
        { 
            if (root != null)
            {
                root.SetMember("visible", new Value(value, MovieID));

                // Hiding while mouseDownSent is set clears the flag and sends one
                // HandleMouseEvent. Visible is read before base.Visible changes, so the check sees
                // the old state.
                if (mouseDownSent)
                {
                    if (!value && Visible)
                    {
                        mouseDownSent = false;
                        HandleMouseEvent(0f, 0f, 2, 0, 0f);
                    }
                }

            }
            base.Visible = value; 
        }
    }

    public bool AlwaysOnTop
    {
        get
        {
            return alwaysOnTop;
        }
        set
        {
            alwaysOnTop = value;
            // Every assignment triggers UIManager.ReorderMovies, even when the value is unchanged.
            UIManager.Get().ReorderMovies();
        }
    }

    public string Name
    {
        get
        {
            // Strips the folder and the last four characters, so "DiplomacyView/Audience.swf"
            // gives "Audience". Without a slash, LastIndexOf returns -1 and unwantedLength is 0.
            int unwantedLength = this.MovieName.LastIndexOf('/') + 1;
            return this.MovieName.Substring(unwantedLength, this.MovieName.Length - unwantedLength - 4);
        }
    }

    public virtual void Blur(bool value)
    {
        // Repeating the current value, or a screen whose AcceptsBlur returns false, leaves both
        // blured and the movie untouched.
        if (blured == value) 
        {
            return;
        }

        if (!AcceptsBlur()) 
        {
            return;
        }

        blured = value;
		CallSWFMethod("BlurScreen", value);

    }

    /// <summary>
    /// Subclasses override this to opt out of Blur.
    /// </summary>
    public virtual bool AcceptsBlur()
    {
        return true;
    }

    public void SetOwner(UIState state)
    {
        owner = state;
    }

    /// <summary>
    /// Unlike the Visible setter, this never changes base.Visible. When root is set, it fires the
    /// added or removed callbacks on every call, even if the value has not changed.
    /// </summary>
    private void SetVisible(bool value)
    {
        if (root != null)
        {
            root.SetMember("visible", new Value(value, MovieID));

            if (!value)
            {
                if (mouseDownSent)
                {
                    if (!value && Visible)
                    {
                        mouseDownSent = false;
                        HandleMouseEvent(0f, 0f, 2, 0, 0f);
                    }
                }
                Advance(0.0001f);
            }

            if (value) OnAddedToStage();
            else OnRemovedFromStage();
        }
    }

	private void SetAddedToStage(bool addedToStage)
	{
		this.addedToStage = addedToStage;
	}

    public bool IsReady()
    {
        return root != null;
    }

    public Value GetRoot()
    {
        return this.root;
    }

    /// <summary>
    /// Queued calls are replayed before OnLoaded and the loaded notifications, so they reach the
    /// movie first. Visibility is then applied as addedToStage &amp;&amp; Visible. If UIManager
    /// lacks focus, the queue stays for OnUpdateEx.
    /// </summary>
    public void OnRegisterSWFCallback(Value movieRef)
    {
        
        this.root = movieRef;
        this.PumpDelayedCalls();
        this.SetVisible(addedToStage && Visible);
        OnLoaded();
        UIManager.Get().OnSWFLoaded(this);
        UIManager.Get().DispatchMessage<UIState>(new MessageSWFLoaded(this));
    }

    public void PumpDelayedCalls()
    {
        if (root == null || !UIManager.Get().HasFocus)
            return;

        // Stops at the first failing invoke and leaves that call at the head, so later calls never
        // overtake it; it is retried on the next pump.
        while (delayedSWFCalls.Count > 0)
        {
            try
            {
                root.Invoke(delayedSWFCalls[0].methodName, delayedSWFCalls[0].parameters);
                delayedSWFCalls.RemoveAt(0);
            }
            catch (Exception)
            {
                Backend.Core.Client.LogWarning("CallSWFMethod exception, retrying... method name: " + delayedSWFCalls[0].methodName);
                break;
            }
        }
    }

    public void OnRegisterSWFEscapeCallback(string method)
    {
        UIState cur = UIManager.Get().GetCurrentState();

        if (cur != null)
        {
            // An empty method name registers null instead of a callback.
            cur.RegisterEscapeCallback(method.Length > 0 ? new UIState.EscapeCallback(this, method) : null);
        }
    }

    public virtual void OnMatchInitialized() 
	{

	}

    public virtual void OnInit() { }

    public virtual void OnDeinit() { }

    public virtual void PushCursor(uint cursor)
    {
        UIManager.Get().GetCurrentState().PushCursor(((CursorManager.VelnotoCursors)cursor));
    }

    public virtual void PopCursor()
    {
		UIManager.Get().GetCurrentState().PopCursor();
    }

	public virtual void SetTooltipDelay(float delay)
	{
		CallSWFMethod("SetTooltipDelay", delay);
	}
    public void PlaySound(string soundKey, string callee)
    {
        AudioManager.Ref.Play(soundKey);
		

    }

    public string GetSWFPath()
    {
        return swfPath;
    }

    /// <summary>
    /// Order: the movie's OnAdded runs first, then the online flag, then the subclass hook, and
    /// finally the MessageSWFAdded dispatch to UI states.
    /// </summary>
    private void OnAddedToStage()
    {
        CallSWFMethod("OnAdded");
        SetIsOnline();
        OnAdded(null);
        UIManager.Get().DispatchMessage<UIState>(new MessageSWFAdded(this));
    }

    protected virtual void SetIsOnline()
    {
        if (VelnotoGame.Get() != null)
        {
            // Online means a network mode other than SinglePlayer while the game state is Game.
            CallSWFMethod("SetOnline", NetworkLayer.Get().GetMode() != NetworkLayer.Mode.SinglePlayer && VelnotoGame.Get().GetState() == GameState.Game);
        }
    }

    private void OnRemovedFromStage()
    {
        CallSWFMethod("OnRemoved");
        OnRemoved(null);
        UIManager.Get().DispatchMessage<UIState>(new MessageSWFRemoved(this));
    }

    public void OnFocusCallback(bool focused)
    {
    }

    public virtual void OnLoaded()
    {
    }

    public virtual void OnAdded(UIState byState)
    {
    }

    public virtual void OnRemoved(UIState byState)
    {
    }

    public virtual void OnPopped(UIState byState)
    {
    }

    public override void OnClickFocusChange(bool hasFocus)
    {
        UIState cur = UIManager.Get().GetCurrentState();

        if (cur != null)
        {
            cur.DisableMouseDragCallback(hasFocus);
        }
    }

    public override void OnHoverFocusChange(bool hasFocus)
    {
    }

    /// <summary>
    /// Pumps the queue only once the movie has registered, then always runs the subclass OnUpdate
    /// hook.
    /// </summary>
    public void OnUpdateEx()
    {
        if (root != null)
        {
            if (HasDelayedMethodCalls())
                PumpDelayedCalls();
        }
        OnUpdate();
    }

    public virtual void OnUpdate()
    {
    }

    /// <summary>
    /// Resets the per-frame invoke counter and leaves the delayed queue alone.
    /// </summary>
    public void _Update()
    {
        invokesInThisFrame = 0;
    }

    public virtual void OnMessage(Message message)
    {
    }

    protected virtual bool AllowDelayedSWFCalls()
    {
        return true;
    }

    public Value CallSWFMethod(string methodName, params object[] objs)
    {
        Value ret = null;
        // Without a root or UI focus, the call is queued and null is returned. A subclass
        // returning false from AllowDelayedSWFCalls gets only an error log, and the call is not
        // kept.
        if (root == null || !UIManager.Get().HasFocus)
        {
            if (AllowDelayedSWFCalls())
            {
                delayedSWFCalls.Add(new SWFCall(methodName, objs));
            }
            else
            {
                Debug.LogError("Cannot call " + methodName 
					           + ". SWF " + swfPath 
					           + " not initialized.");
            }        
            return ret;
        }

        try
        {
            ret = root.Invoke(methodName, objs);
        }
        catch (Exception)
        {
            Backend.Core.Client.LogWarning("CallSWFMethod exception, retrying... method name: " + methodName);
            delayedSWFCalls.Add(new SWFCall(methodName, objs));
            return ret;
        }

        invokesInThisFrame++;
        return ret;
    }

    public Value CallSWFMethod(string methodName, ASStream ass)
    {
        return CallSWFMethod(methodName, ass.GetData()); 
    }

    /// <summary>
    /// Delegates to the shared SF manager, keyed by this movie's MovieID, and returns its result.
    /// </summary>
    public bool ReplaceTexture(string textureName, Texture texture)
    {
        return UIManager.Get().GetSFManager().ReplaceTexture(this.MovieID, textureName, texture);
    }

    private Value SetString(Value v, object obj)
    {
        v.SetString((string) obj);
        return v;
    }

    private Value SetBool(Value v, object obj)
    {
        v.SetBool((bool) obj);
        return v;
    }

    private Value SetValue(Value v, object obj)
    {
        return (Value) obj;
    }

    /// <summary>
    /// Only float, int, uint and double are written; any other type returns v unchanged.
    /// </summary>
    private Value SetNumber(Value v, object obj)
    {
        if (obj is float)
        {
            v.SetNumber((float) obj);
        }
        else if (obj is int)
        {
            v.SetNumber((int) obj);
        }
        else if (obj is uint)
        {
            v.SetNumber((uint) obj);
        }
        else if (obj is double)
        {
            v.SetNumber((double) obj);
        }
        return v;
    }

    public void OnDisableMouseWheelCallback(bool value)
    {
        UIState cur = UIManager.Get().GetCurrentState();

        if (cur != null)
        {
            cur.DisableMouseWheelCallback(value);
        }
    }

    public void LocalizeText(Value textField)
    {
        Value text = new Value();
        textField.GetText(ref text);
        textField.SetText(Localization.Get().GetText(text));
    }

    public void LocalizeArrayText(Value textfieldArray)
    {
        int arraySize = textfieldArray.GetArraySize();
        Value text = new Value();
        // One Value buffer is reused for every element's text.
        for( uint i = 0; i < arraySize; ++i)
        {
            Value textField = textfieldArray.GetElement(i);
            textField.GetText(ref text);
            textField.SetText(Localization.Get().GetText(text));
        }
    }

    public void DispatchMessage(Message message, IMessageReceiver state)
    {
        UIManager.Get().DispatchMessage(message, state);
    }

    public void DispatchMessage<T>(Message message) where T : IMessageReceiver
    {
        UIManager.Get().DispatchMessage<T>(message);
    }

    private SFMovieCreationParams LoadSWF(string swfPath, ScaleModeType scaleMode = ScaleModeType.SM_ShowAll)
    {
		SFMovieCreationParams mp = new SFMovieCreationParams();

		byte[] movieData = AssetManager.Get().LoadExternalFileToMemory(swfPath);
		// An empty file logs a message and returns default creation params instead of throwing.
		if (movieData.Length > 0)
		{
			mp = SFCamera.CreateMovieCreationParams(swfPath, 1, movieData, new Color32(255, 255, 255, 0), false);
			mp.TheScaleModeType = scaleMode;
			mp.IsInitFirstFrame = false;
		}
		else
		{
			Debug.Log("Unable to load SWF: " + swfPath);
		}

        return mp;
    }
    
    public string Serialize(params object[] objs)
    {
        string element = string.Empty;
        for (int i = 0; i < objs.Length; ++i)
        {
            if (i >= 1)
                element += serializeSeparator;

            // Each element must be non-null because ToString is called on it; Serialize(1, "a",
            // true) yields "1|a|True".
            element += objs[i].ToString();
        }

        return element;
    }

    public string[] DeSerialize(string element)
    {
        // Splitting "1|a|True" gives three parts, and a string with no separator comes back as a
        // one-element array.
        string[] parts = element.Split(serializeSeparator);
        if (parts.Length > 0)
        {
            return parts;
        }
        else
        {
            return new string[1] { element };
        }
    }

    public override bool AcceptKeyEvents()
    {
        if (GameInput.Get().IsInputDisabled(this))
        {
            return false;
        }

        UIState cur = UIManager.Get().GetCurrentState();
        // Key input is accepted only when GameInput has not disabled this movie and the current
        // state contains a SWF of this exact type.
        return cur.ContainsSWF(this.GetType());
    }

    public override bool AcceptCharEvents()
    {
        if (GameInput.Get().IsInputDisabled(this))
        {
            return false;
        }

        UIState cur = UIManager.Get().GetCurrentState();
        return cur.ContainsSWF(this.GetType());
    }

    public override SWFMouseButton AcceptMouseEvents()
    {
        if (GameInput.Get().IsInputDisabled(this))
        {
            return SWFMouseButton.NONE;
        }

        UIState cur = UIManager.Get().GetCurrentState();
        // With no current state, every screen takes all mouse buttons.
        if (cur == null)
        {
            return SWFMouseButton.ALL;
        }

        // get missing only for allow MouseEvents
        List<IUIScreen> missing = cur.CompareMissing(UIManager.Get().GetState(cur.GetType(), -1, string.Empty));
        
        // A modal state gives mouse input only to screens in the CompareMissing result; a
        // non-modal state gives all buttons to every screen.
        if (cur.Modal)
        {
            if (missing.Contains(this))
            {
                return SWFMouseButton.ALL;
            }
            else
            {
                return SWFMouseButton.NONE;
            }
        }
        else
        {
            return SWFMouseButton.ALL;
        }
    }

    public override SWFMouseButton InterceptsMouseEvents()
    {
		return SWFMouseButton.ALL;
    }

    public void OnShowTooltipCallback(string tooltip, string additionalData)
    {
        // Extra data is split on '^', so "a^b" becomes two arguments; an empty string passes null.
        OnShowTooltip(tooltip, additionalData != string.Empty ? additionalData.Split('^') : null);
    }

    public virtual void OnShowTooltip(string tooltip, params object[] additionalData)
    {
        UIManager.Get().ShowTooltip(TooltipGenerator.Get().GetTooltip(tooltip, null, additionalData), this); 
    }

    public virtual void OnHideTooltip()
    {
        UIManager.Get().HideTooltip(this);
    }

    public virtual void HideTooltip()
    {
        CallSWFMethod("RemoveTooltip");
    }

    public override bool HasDelayedMethodCalls()
    {
        return delayedSWFCalls.Count > 0;
    }
}
