/*
 * Collects this object's Text and, when recursive, all child Texts including inactive ones. It
 * records each Text's starting font name as a lookup key, then loads "Fonts/" plus the current
 * language's text for that key and assigns it. If that font does not load, the current font is
 * kept. A main-language-changed message reapplies the fonts; the observer is registered in Awake
 * and removed in OnDestroy.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class FontLocalizator : MonoBehaviour, IMessageReceiver
{
	private const string fontsRelativePath = "Fonts/";

	public bool recursive = true;

	private List<Text> texts = new List<Text>();

	private Dictionary<Text, string> languageFontMap = new Dictionary<Text, string>();

	private void Awake()
	{
		Text component = base.transform.GetComponent<Text>();
		if (component != null)
		{
			this.texts.Add(component);
		}
		if (this.recursive)
		{
			// The object's own Text is left out here because it was already added, and a second
			// Add of it to languageFontMap would throw.
			Text[] collection = (from m in base.transform.GetComponentsInChildren<Text>(true)
			where m != component
			select m).ToArray<Text>();
			this.texts.AddRange(collection);
		}
		foreach (Text current in this.texts)
		{
			if (current == null)
			{
				continue;
			}
			// The key is taken once, from the font the Text has at Awake, so later font swaps
			// still look up the original name.
			this.languageFontMap.Add(current, current.font.name);
		}
		this.ChangeFonts();
		Localization.Get().Messages.RegisterObserver<Message>(this, -1);
	}

	public void OnDestroy()
	{
		Localization.Get().Messages.UnregisterObserver<Message>(this, -1);
	}

	public void ChangeFonts()
	{
		this.ChangeFonts(Localization.Get().GetCurrentLanguage());
	}

	public void ChangeFonts(Language language)
	{
		foreach (Text current in this.texts)
		{
			if (current == null)
			{
				continue;
			}
			string key = this.languageFontMap[current];
			string text = "Fonts/" + language.GetText(key);
			Font font = AssetManager.Get().Resource<Font>(text, false);
			if (font != null)
			{
				current.font = font;
			}
		}
	}

	public void OnMessage(Message message)
	{
		if (message.IsType<Localization.MessageOnMainLanguageChanged>())
		{
			this.ChangeFonts();
		}
	}
}
