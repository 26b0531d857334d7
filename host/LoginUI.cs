// The placeholder prefab ContentPrefabs/UI/Wargaming Login UI (the account sign-in screen; art stays blank): the front end
// on its root, with the caps-lock helper its layers look for on their parent, and the layers it finds by name, each with
// the children the layer looks up by name (a "... Button" with its "Text" label, an input field, a "... Text", else an
// image, unless the component is given after the name; texts have a blank font). The layers' animator plays blank Enter
// and Exit clips that end at once with the event the layers wait for (OnAnimationEventEnd). Also the two layers the first
// scene (LoginScreen) builds under its canvas: ContentPrefabs/UI/EULA UI Layer and ContentPrefabs/UI/UI Popup Helper Layer.
using System;
using UnityEngine;
using UnityEngine.UI;

static class LoginUI
{
	public static readonly Font Font = new Font { name = "Font" };
	static readonly RuntimeAnimatorController controller = new RuntimeAnimatorController { animationClips = new[] { Clip("Enter"), Clip("Exit") } };

	public static void Register()
	{
		GameObject root = Placeholders.Resource("ContentPrefabs/UI/Wargaming Login UI", typeof(RectTransform), typeof(WargamingLoginFrontend), typeof(CapsLockOnHelper));
		Layer(root, "Blur Layer", typeof(UIWGLoginBlurLayer), "Blur Image").GetComponentInChildren<Image>(true).material = new Material(Shader.Find("Blur"));
		Layer(root, "Popup Helper Layer", typeof(UIWGPopupHelperLayer), "Title Text", "Message Text");
		Layer(root, "Confirm Popup Layer", typeof(UIWGLoginConfirmPopupLayer), "Title Text", "Message Text", "Back Button", "Accept Button", "Cancel Button");
		Layer(root, "Reedem Code Popup Layer", typeof(UIWGReedemCodePopupLayer), "Title Text", "Message Text", "Copy Button", "Ok Button", "Reedem Inputfield");
		Layer(root, "Activation Popup Layer", typeof(UIWGLoginActivationPopupLayer), "Title Text", "Message Text", "Back Button", "Check Activation Button",
			"Create New Account Button");
		Layer(root, "Login Existing Account Layer", typeof(UIWGLoginExistingAccountLayer), "E-Mail Input Field", "Password Input Field", "Captcha Input Field",
			"CaptchaImage", "Loading Captcha", "Reload Captcha Button", "Skip Registration Button", "Sign In Button", "Register Now Button", "Logo Button", "Region Button",
			"Captcha Error Text", "Grant Error Text", "Email Helper Text", "Caps Lock On Password Text", "Your Region Text", "Region Flag Russia", "Region Flag Europe",
			"Region Flag Asia", "Region Flag North America", "Region Flag BRILALIO");
		Layer(root, "New Account Layer", typeof(UIWGNewAccountLayer), "E-Mail Input Field", "In Game Name Input Field", "In Game Password Input Field",
			"Confirm Password Input Field", "Back Button", "Register Button", "Wargamning.net Logo Button", "EULA Button", "Region Button", "Email Helper Text",
			"Nickname Helper Text", "Password Helper Text", "Confirm Password Helper Text", "EULA Toogle Text", "Caps Lock On Password Text",
			"Caps Lock On Confirm Password Text", "EULA Toggle", typeof(Toggle), "Your Region Text", "Region Flag Russia", "Region Flag Europe", "Region Flag Asia",
			"Region Flag North America", "Region Flag NGD");
		// the realms' options in the order of the layer's realms (eu, ru, na, asia, ngd), labelled with the keys the code names; it
		// removes the last two
		Dropdown realms = Layer(root, "Region Layer", typeof(UIWGRegionLayer), "Dropdown", typeof(Dropdown), "Back Button", "Next Button", "Flag", "Message Text Down",
			typeof(Text), "DataSize", typeof(InputField)).GetComponentInChildren<Dropdown>(true);
		foreach (string region in new[] { "EUROPE", "RUSSIA", "NORTHAMERICA", "ASIA", "NGD", "SOUTHKOREA" })
			realms.options.Add(new Dropdown.OptionData { text = "FE_WG_LOGIN_REGION_" + region });
		Lines(Layer(root, "EULA Layer", typeof(UIWGLoginEULALayer), "Back Button", "Scroll View", typeof(ScrollRect), "Scrollbar Vertical", typeof(Scrollbar)));
		Layer(root, "Unbind Account Layer", typeof(UIWGLoginUnbindAccountLayer), "E-Mail Input Field", "Password Input Field", "Captcha Input Field", "CaptchaImage",
			"Loading Captcha", "Reload Captcha Button", "Unbind Button", "Back Button", "Logo Button", "Grant Error Text", "Captcha Error Text", "Email", typeof(Text),
			"Caps Lock On Password Text");
	}

	// The layers the first scene's LoginScreen builds under its canvas.
	public static void FirstScene()
	{
		Lines(Layer(Placeholders.Resource("ContentPrefabs/UI/EULA UI Layer", typeof(RectTransform)), null, typeof(UISecureLoginEULALayer), "Ok Button", "No Button",
			"Scroll View", typeof(ScrollRect), "Scrollbar Vertical", typeof(Scrollbar)));
		Layer(Placeholders.Resource("ContentPrefabs/UI/UI Popup Helper Layer", typeof(RectTransform)), null, typeof(UIWGPopupHelperLayer), "Title Text", "Message Text");
	}

	static AnimationClip Clip(string name)
	{
		return new AnimationClip { name = name, events = new[] { new AnimationEvent { functionName = "OnAnimationEventEnd" } } };
	}

	// The layer as a child of root named name, or (name null) on root itself. A child named in children gets the component
	// its name tells, or the type that follows it.
	public static GameObject Layer(GameObject root, string name, Type layer, params object[] children)
	{
		GameObject go = name == null ? root : Scenes.Child(root, name);
		Placeholders.Add(go, layer);
		go.GetComponent<Animator>().runtimeAnimatorController = controller;
		for (int i = 0; i < children.Length; i++)
		{
			var child = (string)children[i];
			Type given = i + 1 < children.Length ? children[i + 1] as Type : null;
			if (given != null)
			{
				Scenes.Child(go, child, typeof(RectTransform), given);
				i++;
			}
			else if (child.EndsWith("Button"))
				Scenes.Child(Scenes.Child(go, child, typeof(RectTransform), typeof(Button)), "Text", typeof(RectTransform), typeof(Text));
			else
				Scenes.Child(go, child, typeof(RectTransform), child.ToLower().Replace(" ", "").EndsWith("inputfield") ? typeof(InputField) : child.EndsWith("Text") ? typeof(Text) : typeof(Image));
		}
		foreach (Text text in go.GetComponentsInChildren<Text>(true))
			text.font = Font;
		return go;
	}

	// The scroll view's Viewport/Content and the "Item" text that the layer copies for each line of its text.
	static void Lines(GameObject layer)
	{
		GameObject content = Scenes.Child(Scenes.Child(layer.transform.Find("Scroll View").gameObject, "Viewport", typeof(RectTransform)), "Content", typeof(RectTransform));
		Scenes.Child(content, "Item", typeof(RectTransform), typeof(Text)).GetComponent<Text>().font = Font;
	}
}
