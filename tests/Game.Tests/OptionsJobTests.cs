using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The options' key bindings, display settings and language, and the account sign-in screen, clicked through on the booted
// program in the order written; the program quits and starts again in the same folders before the bindings are restored.
[TestCaseOrderer("WrittenOrder", "Game.Tests")]
public class OptionsJobTests : IClassFixture<FrontEnd>
{
	const int Keyboard = 0;
	static bool restarted;

	public OptionsJobTests()
	{
		lock (FrontEnd.Errors) FrontEnd.Errors.Clear();
	}

	static SWFOptions Options()
	{
		if (FrontEnd.Top is UIStateMainMenu)
			FrontEnd.Screen<SWFMainMenu>().onOptionsClicked();
		return FrontEnd.Open<SWFOptions>(() => FrontEnd.Top is UIStateOptions);
	}

	static string ControlsTab(SWFOptions options)
	{
		return (string)FrontEnd.Calls(options, "FillControlsOptions").Last()[0];
	}

	// The player clicks an action's key on the controls tab and presses a key; the tab shows the bindings anew.
	static string Bind(SWFOptions options, string action, KeyCode key)
	{
		options.OnBindingClicked(action, Keyboard);
		EngineHost.SetKey(key, true);
		bool bound = FrontEnd.RunUntil(() => !GameInput.Get().controlMappingCustom.hasActionClicked, 2);
		EngineHost.SetKey(key, false);
		Assert.True(bound);
		return (string)FrontEnd.Calls(options, "UpdateKeyBindings").Last()[0];
	}

	// The player leaves the options and exits the game; the program starts again.
	static void NextStart()
	{
		if (restarted)
			return;
		restarted = true;
		Options().OnBackClicked();
		Assert.True(FrontEnd.RunUntil(() => FrontEnd.Top is UIStateMainMenu));
		FrontEnd.Screen<SWFMainMenu>().onExitGameClicked();
		Assert.True(FrontEnd.RunUntil(() => EngineHost.QuitRequested));
		FrontEnd.Restart();
	}

	// None but a start's on a machine without GOG Galaxy and the sign-in's for its absent client ids (assets/file2.enc).
	static void NoErrors()
	{
		lock (FrontEnd.Errors) Assert.Equal("", string.Join("\n", FrontEnd.Errors.Where(e => !e.Contains("file2.enc") && !e.Contains("GOG Galaxy is not available"))));
	}

	[Fact]
	public void AKeyIsReboundOnTheControlsTab()
	{
		SWFOptions options = Options();
		Assert.Contains("FE_CONTROLS_PASS_TURN@keyBinding@N@PASS_TURN@0", ControlsTab(options));

		Assert.Contains("0^PASS_TURN^F12|", Bind(options, "PASS_TURN", KeyCode.F12));
		Assert.Equal("F12", GameInput.Get().GetKeyForAction(GameInput.StrategyActions.PASS_TURN));
		NoErrors();
	}

	[Fact]
	public void AKeyTakenByAnotherActionIsTakenFromIt()
	{
		string shown = Bind(Options(), "FLEET_SCREEN", KeyCode.E);

		Assert.Contains("0^EMPIRE_SCREEN^FE_NONE|0^FLEET_SCREEN^E|", shown);
		NoErrors();
	}

	// The display settings, and the interface language chosen on an English system (the first scene takes the system's
	// language at the first start only).
	[Fact]
	public void DisplaySettingsAndTheLanguageAreReadBackAtTheNextStart()
	{
		SWFOptions options = Options();
		options.OnQualityChanged("1");
		options.OnResolutionChanged("1280x720");
		FrontEnd.Screen<SWFPopup>().OnPopupButtonClicked("OnPopupOk");
		options.OnLanguageChanged(Localization.Get().GetLanguageList().FindIndex(l => l.ShortName == "ru"));
		FrontEnd.Screen<SWFPopup>().OnPopupButtonClicked("OnPopupOk");

		CultureInfo system = CultureInfo.CurrentUICulture;
		CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
		try
		{
			NextStart();
		}
		finally
		{
			CultureInfo.CurrentUICulture = system;
		}

		Assert.Equal(1, QualitySettings.GetQualityLevel());
		Assert.Equal(1280, Screen.width);
		Assert.Equal(720, Screen.height);
		Assert.StartsWith("FE_OPTIONS_RESOLUTION^1280x720~1600x900~1920x1080~^0|", (string)FrontEnd.Calls(Options(), "FillGraphicsOptions").Last()[0]);
		Assert.Equal("ru", Localization.Get().GetCurrentLanguage().ShortName);
		Assert.Contains("\"Language\": \"ru\"", File.ReadAllText(Path.Combine(Application.persistentDataPath, "UserSettings.json")));
		NoErrors();
		Localization.Get().ChangeLanguage("en");
	}

	[Fact]
	public void BindingsAreKeptAtTheNextStart()
	{
		NextStart();

		string tab = ControlsTab(Options());
		Assert.Contains("FE_CONTROLS_EMPIRE_SCREEN@keyBinding@FE_NONE@EMPIRE_SCREEN@0~FE_CONTROLS_FLEET_SCREEN@keyBinding@E@", tab);
		Assert.Contains("FE_CONTROLS_PASS_TURN@keyBinding@F12@", tab);
		NoErrors();
	}

	[Fact]
	public void TheControlDefaultsAreRestored()
	{
		SWFOptions options = Options();
		options.onControlDefaultsClicked();

		string tab = ControlsTab(options);
		Assert.Contains("FE_CONTROLS_EMPIRE_SCREEN@keyBinding@E@EMPIRE_SCREEN@0~FE_CONTROLS_FLEET_SCREEN@keyBinding@F@", tab);
		Assert.Contains("FE_CONTROLS_PASS_TURN@keyBinding@N@", tab);
		NoErrors();
	}

	static GameObject Layer(string name)
	{
		return GameObject.Find(name);
	}

	static string Text(GameObject layer, string child)
	{
		return layer.transform.Find(child).GetComponent<Text>().text;
	}

	// From the main menu, the player opens the account screen and its sign-in form.
	static GameObject OpenSignInForm()
	{
		Assert.True(FrontEnd.RunUntil(() => FrontEnd.Top is UIStateMainMenu));
		FrontEnd.Screen<SWFMainMenu>().onWGNetClicked();
		((UIStateDravazaNetLogin)FrontEnd.Top).ShowInOptions();
		return Layer("Login Existing Account Layer");
	}

	// The player clicks a button once it is offered.
	static void Click(GameObject layer, string button)
	{
		Button clicked = layer.transform.Find(button).GetComponent<Button>();
		Assert.True(FrontEnd.RunUntil(() => clicked.interactable), button + " is not offered");
		clicked.onClick.Invoke();
	}

	// The player types into a field and leaves it.
	static void Type(GameObject layer, string field, string text)
	{
		InputField input = layer.transform.Find(field).GetComponent<InputField>();
		input.text = text;
		input.onValueChange.Invoke(text);
		input.onEndEdit.Invoke(text);
	}

	[Fact]
	public void TheSignInScreenChecksItsFieldsAndShowsTheServersError()
	{
		if (FrontEnd.Top is UIStateOptions)
			FrontEnd.Screen<SWFOptions>().OnBackClicked();
		Assert.True(FrontEnd.RunUntil(() => FrontEnd.Top is UIStateMainMenu));
		FrontEnd.Screen<SWFMainMenu>().onWGNetClicked();
		UIStateDravazaNetLogin state = Assert.IsType<UIStateDravazaNetLogin>(FrontEnd.Top);
		Assert.Equal("FE_WG_LOGIN_POPUP_HELPER_CHECK_WARGAMING_ACCOUNT_TITLE", Text(Layer("Popup Helper Layer"), "Title Text"));

		// the sign-in form (shown while no account is bound): a password and no e-mail can't be sent, an e-mail needs an @
		state.ShowInOptions();
		EngineHost.RunFrame();
		GameObject form = Layer("Login Existing Account Layer");
		Type(form, "Password Input Field", "secret");
		Assert.False(form.transform.Find("Sign In Button").GetComponent<Button>().interactable);
		Type(form, "E-Mail Input Field", "player");
		Assert.True(form.transform.Find("Email Helper Text").gameObject.activeSelf);

		// the account check finds no server: the screen's own error, then it closes
		Assert.True(FrontEnd.RunUntil(() => Text(Layer("Popup Helper Layer"), "Title Text") == "FE_WG_LOGIN_POPUP_HELPER_UNKNOWN_ERROR_TITLE", 2));
		Assert.True(FrontEnd.RunUntil(() => FrontEnd.Top is UIStateMainMenu && Layer("Popup Helper Layer") == null, 5));
		NoErrors();
	}

	[Fact]
	public void TheSignInScreenListsTheRegionsAndTakesANewAccount()
	{
		GameObject form = OpenSignInForm();

		// the region button lists the regions (Europe, Russia, North America, Asia); back closes the list
		Click(form, "Region Button");
		Assert.True(FrontEnd.RunUntil(() => Layer("Region Layer") != null));
		Assert.Equal(4, Layer("Region Layer").GetComponentInChildren<Dropdown>().options.Count);
		Click(Layer("Region Layer"), "Back Button");
		Assert.True(FrontEnd.RunUntil(() => Layer("Region Layer") == null));

		// register now: the new-account form, filled in, agreed to and sent once confirmed
		Click(form, "Register Now Button");
		Assert.True(FrontEnd.RunUntil(() => Layer("New Account Layer") != null));
		GameObject account = Layer("New Account Layer");
		account.transform.Find("EULA Toggle").GetComponent<Toggle>().isOn = true;
		Type(account, "E-Mail Input Field", "player@example.com");
		Type(account, "In Game Name Input Field", "player");
		Type(account, "In Game Password Input Field", "secret1");
		Type(account, "Confirm Password Input Field", "secret1");
		Click(account, "Register Button");
		Assert.True(FrontEnd.RunUntil(() => Layer("Confirm Popup Layer") != null));
		Click(Layer("Confirm Popup Layer"), "Accept Button");
		Assert.Equal("FE_WG_LOGIN_POPUP_HELPER_CREATING_ACCOUNT_TITLE", Text(Layer("Popup Helper Layer"), "Title Text"));

		// the request first asks GOG Galaxy for its encrypted ticket, which is refused: the progress popup closes and the
		// form is offered again; back on the sign-in form, the registration is skipped and the screen closes
		Assert.True(FrontEnd.RunUntil(() => Layer("Popup Helper Layer") == null));
		Click(account, "Back Button");
		Assert.True(FrontEnd.RunUntil(() => Layer("Login Existing Account Layer") != null));
		Click(form, "Skip Registration Button");
		Assert.True(FrontEnd.RunUntil(() => FrontEnd.Top is UIStateMainMenu && Layer("Login Existing Account Layer") == null, 5));
		NoErrors();
	}

	// the captcha's image finds no server: the loading ends and its reload button is offered, and a press asks again
	[Fact]
	public void TheSignInFormOffersTheCaptchaAgainWhenItsImageFails()
	{
		GameObject form = OpenSignInForm();
		GameObject loading = form.transform.Find("Loading Captcha").gameObject;
		Assert.True(FrontEnd.RunUntil(() => loading.activeSelf));
		Click(form, "Reload Captcha Button");
		Assert.True(loading.activeSelf);
		Assert.True(FrontEnd.RunUntil(() => !loading.activeSelf && form.transform.Find("Reload Captcha Button").GetComponent<Button>().interactable, 5));
		Click(form, "Skip Registration Button");
		Assert.True(FrontEnd.RunUntil(() => FrontEnd.Top is UIStateMainMenu && Layer("Login Existing Account Layer") == null, 5));
		NoErrors();
	}

	[Fact]
	public void TheOptionsAccountButtonsOpenTheSignInScreen()
	{
		SWFOptions options = Options();
		options.onDORMEVIKButtonClicked();
		Assert.IsType<UIStateDravazaNetLogin>(FrontEnd.Top);
		Assert.True(FrontEnd.RunUntil(() => FrontEnd.Top is UIStateOptions && Layer("Popup Helper Layer") == null, 5));

		// a free code is asked for: the request finds no server, the screen says so and closes at OK
		options.onDORMEVIKActionClicked();
		Assert.True(FrontEnd.RunUntil(() => Layer("Confirm Popup Layer") != null));
		GameObject popup = Layer("Confirm Popup Layer");
		Assert.Equal("Failed to get reedem code! Error: [Cannot connect to destination host]", Text(popup, "Message Text"));
		popup.transform.Find("Accept Button").GetComponent<Button>().onClick.Invoke();
		Assert.True(FrontEnd.RunUntil(() => FrontEnd.Top is UIStateOptions && Layer("Confirm Popup Layer") == null));
		NoErrors();
	}

	// the content tab's option to keep the zoom while the camera moves, checked: the tab shows it checked when the options
	// open again, and the galaxy camera reads it among the gameplay settings (GalaxyCamera)
	[Fact]
	public void TheKeptZoomOptionShowsCheckedWhenTheOptionsOpenAgain()
	{
		Options().OnMaintainZoomDuringCameraMoveClicked(true);
		FrontEnd.Screen<SWFOptions>().OnBackClicked();
		Assert.True(FrontEnd.RunUntil(() => FrontEnd.Top is UIStateMainMenu));
		Assert.Contains("FE_MAINTAIN_ZOOM_WHILE_PANNING^True^", (string)FrontEnd.Calls(Options(), "FillContentOptions").Last()[0]);
		Assert.True(UserSettings.GetSettings(UserSettings.Type.Gameplay).GetBool("MaintainZoomDuringCameraMove", false));
		NoErrors();
	}
}
