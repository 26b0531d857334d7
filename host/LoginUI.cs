// The placeholder prefab ContentPrefabs/UI/Wargaming Login UI (the account sign-in screen; art stays blank): the front end
// on its root, and the layers it finds by name, each with the children the layer looks up by name (a "... Button" with its
// "Text" label, an input field, a "... Text", else an image; texts have a blank font). The layers' animator plays blank
// Enter and Exit clips that end at once with the event the layers wait for (OnAnimationEventEnd).
using System;
using UnityEngine;
using UnityEngine.UI;

static class LoginUI
{
	static readonly Font font = new Font { name = "Font" };

	public static void Register()
	{
		GameObject root = Placeholders.Resource("ContentPrefabs/UI/Wargaming Login UI", typeof(RectTransform), typeof(WargamingLoginFrontend));
		var controller = new RuntimeAnimatorController { animationClips = new[] { Clip("Enter"), Clip("Exit") } };
		Layer(root, controller, "Blur Layer", typeof(UIWGLoginBlurLayer), "Blur Image").GetComponentInChildren<Image>(true).material = new Material(Shader.Find("Blur"));
		Layer(root, controller, "Popup Helper Layer", typeof(UIWGPopupHelperLayer), "Title Text", "Message Text");
		Layer(root, controller, "Confirm Popup Layer", typeof(UIWGLoginConfirmPopupLayer), "Title Text", "Message Text", "Back Button", "Accept Button", "Cancel Button");
		Layer(root, controller, "Reedem Code Popup Layer", typeof(UIWGReedemCodePopupLayer), "Title Text", "Message Text", "Copy Button", "Ok Button", "Reedem Inputfield");
		Layer(root, controller, "Activation Popup Layer", typeof(UIWGLoginActivationPopupLayer), "Title Text", "Message Text", "Back Button", "Check Activation Button",
			"Create New Account Button");
		Layer(root, controller, "Login Existing Account Layer", typeof(UIWGLoginExistingAccountLayer), "E-Mail Input Field", "Password Input Field", "Captcha Input Field",
			"CaptchaImage", "Loading Captcha", "Reload Captcha Button", "Skip Registration Button", "Sign In Button", "Register Now Button", "Logo Button", "Region Button",
			"Captcha Error Text", "Grant Error Text", "Email Helper Text", "Caps Lock On Password Text", "Your Region Text", "Region Flag Russia", "Region Flag Europe",
			"Region Flag Asia", "Region Flag North America", "Region Flag BRILALIO");
	}

	static AnimationClip Clip(string name)
	{
		return new AnimationClip { name = name, events = new[] { new AnimationEvent { functionName = "OnAnimationEventEnd" } } };
	}

	static GameObject Layer(GameObject root, RuntimeAnimatorController controller, string name, Type layer, params string[] children)
	{
		GameObject go = Scenes.Child(root, name, layer);
		go.GetComponent<Animator>().runtimeAnimatorController = controller;
		foreach (string child in children)
			if (child.EndsWith("Button"))
				Scenes.Child(Scenes.Child(go, child, typeof(RectTransform), typeof(Button)), "Text", typeof(RectTransform), typeof(Text));
			else
				Scenes.Child(go, child, typeof(RectTransform), child.ToLower().Replace(" ", "").EndsWith("inputfield") ? typeof(InputField) : child.EndsWith("Text") ? typeof(Text) : typeof(Image));
		foreach (Text text in go.GetComponentsInChildren<Text>(true))
			text.font = font;
		return go;
	}
}
