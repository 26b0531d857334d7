/*
 * Displays the EULA and privacy policy for the current language in a scroll view, with one cloned
 * Text item per non-blank line. A nested class loads both texts, falls back to the English files,
 * splits them into lines and is cached per language. When localization ends, OnLocalizateEnd
 * destroys the old clones, rebuilds them from the cache and flags the next OnEnterAction to reset
 * the scroll. The back button and Escape both run OnExitAction, which opens the new account layer
 * after the Exit animation, whereas Close runs only its caller's action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class UIWGLoginEULALayer : UILayer
{
	/// <summary>
	/// Holds one language's EULA and privacy policy text together with their line arrays;
	/// LoadContentFile builds one per language and keeps it in contentData.
	/// </summary>
	private class LanguageContentData
	{
		private byte[] byteData;

		private string eulaString = string.Empty;

		private string privacyPolicyString = string.Empty;

		private string[] splitedEULAString;

		private string[] splitedPrivacyPolicyString;

		public LanguageContentData(string textfilepath)
		{
			string text = AssetManager.Get().Resource<string>(textfilepath, true);
			if (string.IsNullOrEmpty(text))
			{
				text = AssetManager.Get().Resource<string>(eulaFileMap["en"], true);
				if (string.IsNullOrEmpty(text))
				{
					text = string.Empty;
				}
			}
		}

		/// <summary>
		/// Each text falls back to the English file when the requested one is missing or empty, and
		/// to an empty string when that also fails. Every "\n" then gets Environment.NewLine
		/// appended before the split on '\n', which leaves a separator entry between lines. With
		/// "\r\n" as NewLine, "A\nB" becomes "A\n\r\nB" and splits into "A", "\r", "B"; with "\n"
		/// it splits into "A", "", "B". LoadContentFile skips both kinds, and an empty text splits
		/// into one empty entry.
		/// </summary>
		public LanguageContentData(string eulaFilePath, string privacyPolicyFilePath)
		{
			string text = AssetManager.Get().Resource<string>(eulaFilePath, true);
			if (text == null || text == string.Empty)
			{
				text = AssetManager.Get().Resource<string>(eulaFileMap["en"], true);
				if (text == null || text == string.Empty)
				{
					text = string.Empty;
				}
			}
			if (text != null && text != string.Empty)
			{
				text = text.Replace("\n", "\n" + Environment.NewLine);
			}
			string privacyText = AssetManager.Get().Resource<string>(privacyPolicyFilePath, true);
			if (privacyText == null || privacyText == string.Empty)
			{
				privacyText = AssetManager.Get().Resource<string>(privacyPolicyFileMap["en"], true);
				if (privacyText == null || privacyText == string.Empty)
				{
					privacyText = string.Empty;
				}
			}
			if (privacyText != null && privacyText != string.Empty)
			{
				privacyText = privacyText.Replace("\n", "\n" + Environment.NewLine);
			}
			eulaString = text;
			privacyPolicyString = privacyText;
			splitedEULAString = eulaString.Split('\n');
			splitedPrivacyPolicyString = privacyPolicyString.Split('\n');
		}

		public string GetEULAString()
		{
			return eulaString;
		}

		public string GetPrivacyPolicySting()
		{
			return privacyPolicyString;
		}

		public string[] GetEULASplitedString()
		{
			return splitedEULAString;
		}

		public string[] GetPrivacyPolicySplitedString()
		{
			return splitedPrivacyPolicyString;
		}

		public byte[] GetByteData()
		{
			return byteData;
		}
	}

	private Button backButton;

	private ScrollRect scrollRect;

	private Scrollbar scrollBar;

	private Transform viewPort;

	private Transform content;

	private const string defaultLanguage = "en";

	private bool switchLanguage;

	private GameObject itemPlaceHolder;

	private Vector3 initPosition = Vector3.zero;

	/// <summary>
	/// Clones made by LoadContentFile; DestroyInstanciateItems is where this class removes them.
	/// </summary>
	private List<GameObject> instanciateItems = new List<GameObject>();

	/// <summary>
	/// Keyed by language short name, so each language's files are read at most once per layer
	/// instance.
	/// </summary>
	private Dictionary<string, LanguageContentData> contentData = new Dictionary<string, LanguageContentData>();

	/// <summary>
	/// Keys are the short names of the current language. The "en" entry is the fallback for
	/// LoadContentFile and LanguageContentData, so it must stay present.
	/// </summary>
	private static Dictionary<string, string> eulaFileMap = new Dictionary<string, string>
	{
		{ "en", "Localization/eula_en.txt" },
		{ "ru", "Localization/eula_ru.txt" },
		{ "de", "Localization/eula_de.txt" },
		{ "fr", "Localization/eula_fr.txt" },
		{ "pl", "Localization/eula_pl.txt" },
		{ "cs", "Localization/eula_cs.txt" },
		{ "tr", "Localization/eula_tr.txt" },
		{ "es-es", "Localization/eula_es-es.txt" },
		{ "es-la", "Localization/eula_es-la.txt" },
		{ "pt-br", "Localization/eula_pt-br.txt" },
		{ "ko", "Localization/eula_ko.txt" },
		{ "jp", "Localization/eula_jp.txt" }
	};

	private static Dictionary<string, string> privacyPolicyFileMap = new Dictionary<string, string>
	{
		{ "en", "Localization/privacy_policy_en.txt" },
		{ "ru", "Localization/privacy_policy_ru.txt" },
		{ "de", "Localization/privacy_policy_de.txt" },
		{ "fr", "Localization/privacy_policy_fr.txt" },
		{ "pl", "Localization/privacy_policy_pl.txt" },
		{ "cs", "Localization/privacy_policy_cs.txt" },
		{ "tr", "Localization/privacy_policy_tr.txt" },
		{ "es-es", "Localization/privacy_policy_es-es.txt" },
		{ "es-la", "Localization/privacy_policy_es-la.txt" },
		{ "pt-br", "Localization/privacy_policy_pt-br.txt" },
		{ "ko", "Localization/privacy_policy_ko.txt" },
		{ "jp", "Localization/privacy_policy_jp.txt" }
	};

	/// <summary>
	/// Name of the template item's font, or empty when the template has no Text or no font.
	/// </summary>
	private string fontSource = string.Empty;

	protected override void OnAwake()
	{
		backButton = GetUIComponent<Button>("Back Button");
		scrollRect = GetUIComponent<ScrollRect>("Scroll View");
		scrollBar = GetUIComponent<Scrollbar>("Scrollbar Vertical");
		viewPort = scrollRect.transform.FindChild("Viewport");
		content = viewPort.FindChild("Content");
		// initPosition keeps the content's authored x and z; y is forced to 0 here and after every
		// rebuild.
		initPosition = content.GetComponent<RectTransform>().localPosition;
		content.GetComponent<RectTransform>().localPosition = new Vector3(initPosition.x, 0f, initPosition.z);
		// The "Item" child is the template cloned for every line, so it must carry a Text
		// component, which each clone is read for.
		itemPlaceHolder = content.transform.FindChild("Item").gameObject;
		itemPlaceHolder.transform.localPosition = Vector3.zero;
		itemPlaceHolder.transform.localScale = Vector3.one;
		if (itemPlaceHolder != null && itemPlaceHolder.GetComponent<Text>() != null && itemPlaceHolder.GetComponent<Text>().font != null)
		{
			fontSource = itemPlaceHolder.GetComponent<Text>().font.name;
		}
		RegistryInputListener(KeyCode.Escape, UILayer.InputListener.ButtonState.DOWN, OnEscapeInput);
	}

	public void OnDestroy()
	{
		UnregistryInputListener(KeyCode.Escape, UILayer.InputListener.ButtonState.DOWN);
	}

	/// <summary>
	/// Uses the cached texts for the current language, loading them first if needed; a language
	/// missing from either map uses the English path for that document.
	/// </summary>
	private void LoadContentFile()
	{
		string shortName = Localization.Get().GetCurrentLanguage().ShortName;
		if (!contentData.ContainsKey(shortName))
		{
			string text = eulaFileMap["en"];
			string privacyPolicyPath = privacyPolicyFileMap["en"];
			if (eulaFileMap.ContainsKey(shortName))
			{
				text = eulaFileMap[shortName];
			}
			if (privacyPolicyFileMap.ContainsKey(shortName))
			{
				privacyPolicyPath = privacyPolicyFileMap[shortName];
			}
			LanguageContentData value = new LanguageContentData(text, privacyPolicyPath);
			contentData.Add(shortName, value);
		}
		// The template is active while cloning so the clones start active, and it is hidden again
		// at the end so it does not show as an extra line.
		itemPlaceHolder.SetActive(true);
		itemPlaceHolder.transform.localPosition = Vector3.zero;
		itemPlaceHolder.transform.localScale = Vector3.one;
		string[] eULASplitedString = contentData[shortName].GetEULASplitedString();
		List<int> list = null;
		// Highlighted lines get a maximum auto-size of 24 and a fixed colour. For "ru" only the
		// first kept EULA line is highlighted, otherwise the first two. keptLineCount counts kept
		// lines only, so lines "Title", "", "Sub", "Body" highlight "Title" and "Sub".
		if (Localization.Get().GetCurrentLanguage().ShortName == "ru")
		{
			list = new List<int> { 0 };
		}
		else
		{
			list = new List<int> { 0, 1 };
		}
		int keptLineCount = 0;
		for (int i = 0; i < eULASplitedString.Length; i++)
		{
			if (string.IsNullOrEmpty(eULASplitedString[i]) || (eULASplitedString[i] == "\n") | (eULASplitedString[i] == "\r"))
			{
				continue;
			}
			GameObject gameObject = UnityEngine.Object.Instantiate(itemPlaceHolder);
			gameObject.transform.SetParent(content.transform);
			gameObject.transform.localPosition = Vector3.zero;
			gameObject.transform.localScale = Vector3.one;
			gameObject.transform.localRotation = default(Quaternion);
			Text component = gameObject.GetComponent<Text>();
			component.text = eULASplitedString[i];
			if (list.Contains(keptLineCount))
			{
				component.resizeTextMaxSize = 24;
				component.color = new Color(0.08627451f, 0.972549f, 0.8666667f, 1f);
			}
			instanciateItems.Add(gameObject);
			keptLineCount++;
		}
		// A single item holding a newline separates the EULA from the privacy policy.
		for (int j = 0; j < 1; j++)
		{
			GameObject gameObject2 = UnityEngine.Object.Instantiate(itemPlaceHolder);
			gameObject2.transform.SetParent(content.transform);
			gameObject2.transform.localPosition = Vector3.zero;
			gameObject2.transform.localScale = Vector3.one;
			gameObject2.transform.localRotation = default(Quaternion);
			gameObject2.GetComponent<Text>().text = "\n";
			instanciateItems.Add(gameObject2);
		}
		// The list is reused for the privacy policy, where only the first kept line is
		// highlighted.
		list.Clear();
		list.Add(0);
		keptLineCount = 0;
		string[] privacyPolicySplitedString = contentData[shortName].GetPrivacyPolicySplitedString();
		for (int k = 0; k < privacyPolicySplitedString.Length; k++)
		{
			if (string.IsNullOrEmpty(privacyPolicySplitedString[k]) || (privacyPolicySplitedString[k] == "\n") | (privacyPolicySplitedString[k] == "\r"))
			{
				continue;
			}
			GameObject gameObject3 = UnityEngine.Object.Instantiate(itemPlaceHolder);
			gameObject3.transform.SetParent(content.transform);
			gameObject3.transform.localPosition = Vector3.zero;
			gameObject3.transform.localScale = Vector3.one;
			gameObject3.transform.localRotation = default(Quaternion);
			Text component2 = gameObject3.GetComponent<Text>();
			component2.text = privacyPolicySplitedString[k];
			if (list.Contains(keptLineCount))
			{
				component2.resizeTextMaxSize = 24;
				component2.color = new Color(0.08627451f, 0.972549f, 0.8666667f, 1f);
			}
			instanciateItems.Add(gameObject3);
			keptLineCount++;
		}
		itemPlaceHolder.SetActive(false);
		content.GetComponent<RectTransform>().localPosition = new Vector3(initPosition.x, 0f, initPosition.z);
	}

	private string GetStringFromBytes(byte[] bytes)
	{
		// StreamReader with default settings honours a byte order mark and otherwise reads UTF-8.
		using (MemoryStream input = new MemoryStream(bytes))
		{
			using (StreamReader streamReader = new StreamReader(input))
			{
				return streamReader.ReadToEnd();
			}
		}
	}

	public override void OnEnterAction(Action action = null)
	{
		SetActive(true);
		PlayAnimation("Enter", delegate
		{
			EnableButtons();
			EnableInput();
			if (action != null)
			{
				action();
			}
		});
		// After a language switch, the first entry resets the scrollbar value and the content
		// position once. The flag is then cleared, so later entries keep the scroll position.
		if (switchLanguage)
		{
			switchLanguage = false;
			scrollBar.value = 1f;
			content.GetComponent<RectTransform>().localPosition = new Vector3(initPosition.x, 0f, initPosition.z);
		}
	}

	public override void OnExitAction(Action action = null)
	{
		DisableButtons();
		DisableInput();
		DisableInputFields();
		// After the Exit animation, control passes to the new account layer before this layer
		// deactivates.
		PlayAnimation("Exit", delegate
		{
			WargamingLoginFrontend.Instance.ShowNewAccountLayer();
			SetActive(false);
		});
	}

	protected override void OnButtonPressed(Button button)
	{
		if (button == backButton)
		{
			OnExitAction();
		}
	}

	public override void Close(Action actionOnCloseEnd = null)
	{
		// Does nothing when already inactive, and in that case actionOnCloseEnd is never called.
		if (IsActive())
		{
			DisableButtons();
			DisableInput();
			PlayAnimation("Exit", delegate
			{
				if (actionOnCloseEnd != null)
				{
					actionOnCloseEnd();
				}
				SetActive(false);
			});
		}
	}

	private void DestroyInstanciateItems()
	{
		for (int itemIndex = instanciateItems.Count - 1; itemIndex >= 0; itemIndex--)
		{
			// Destroy only removes an object at the end of the frame, so detaching first takes
			// each clone out of the content at once and the rebuild does not lay out old and new
			// items together.
			instanciateItems[itemIndex].transform.SetParent(null);
			UnityEngine.Object.Destroy(instanciateItems[itemIndex]);
		}
		instanciateItems.Clear();
	}

	protected override void OnLocalizateEnd()
	{
		// Old clones go before the new language loads, and switchLanguage makes the next
		// OnEnterAction reset the scroll.
		DestroyInstanciateItems();
		LoadContentFile();
		switchLanguage = true;
		scrollBar.value = 1f;
	}

	private void OnEscapeInput()
	{
		OnExitAction();
	}
}
