// The placeholder prefab ContentPrefabs/UI/Wargaming Login UI (the account sign-in screen; art stays blank): the front end
// on its root, and the layers it finds by name, each with the children the layer looks up by name (a "... Button" with
// its "Text" label, an input field, a "... Text", else an image, unless the component is given after the name; texts have
// a blank font). The layers' animator plays blank Enter and Exit clips that end at once with the event the layers wait for
// (OnAnimationEventEnd). Also the two layers the first scene (LoginScreen) builds under its canvas:
// ContentPrefabs/UI/EULA UI Layer and ContentPrefabs/UI/UI Popup Helper Layer.
using System;
using UnityEngine;
using UnityEngine.UI;

static class LoginUI
{
	public static readonly Font Font = new Font { name = "Font" };
	static readonly RuntimeAnimatorController controller = new RuntimeAnimatorController { animationClips = new[] { Clip("Enter"), Clip("Exit") } };

	public static void Register()
	{
		GameObject root = Placeholders.Resource("ContentPrefabs/UI/Wargaming Login UI", typeof(RectTransform), typeof(WargamingLoginFrontend));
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
