/*
 * Replaces the first pair of "%TechLink" markers in a message with an underlined,
 * research-coloured link. The text between the markers is a technology key, or a tech application
 * key if it starts with "techapp". For example, "Learn %TechLinkfoo%TechLink now" becomes the
 * prefix "Learn ", a link to "foo" and the rest " now". A message without the marker is returned
 * unchanged.
 */
using Backend;
using Backend.Research;
using System;
using System.Linq;

public static class HyperLinkHelper
{
	public static string ToHyperLink(string message, int branchIndex)
	{
		string text = string.Empty;
		string displayName = string.Empty;
		string marker = "%TechLink";
		int openIndex = message.IndexOf(marker);
		if (openIndex == -1)
		{
			return message;
		}
		// The closing marker is searched for after the opening one, so only the first pair in the
		// message is converted.
		int closeIndex = message.IndexOf(marker, openIndex + 1);
		string prefix = message.Substring(0, openIndex);
		openIndex += marker.Length;
		int count = closeIndex - openIndex;
		closeIndex += marker.Length;
		text = message.Substring(openIndex, count);
		bool isTechApp = false;
		if (text.StartsWith("techapp"))
		{
			isTechApp = true;
		}
		if (isTechApp)
		{
			displayName = Localization.Get().GetText(SerializedData<TechApplication>.Get(text).GetName());
		}
		else
		{
			displayName = Localization.Get().GetText(SerializedData<Technology>.Get(text).Name);
		}
		string arg = message.Substring(closeIndex);
		string[] formatArgs = new string[4];
		formatArgs[0] = prefix;
		Technology[] technologies;
		SerializedData<Technology>.ToArray(out technologies);
		if (isTechApp)
		{
			// An application link points at the first technology that unlocks the key, either
			// directly or through one of its branches. First throws if no technology unlocks it.
			formatArgs[1] = (from o in technologies
			where o.unlocks.Any((TechApplication m) => m.key == text) || o.branches.Any((Technology.TechnologyBranch b) => b.unlocks.Any((TechApplication m) => m.key == text))
			select o).First<Technology>().key;
		}
		else
		{
			formatArgs[1] = text;
		}
		formatArgs[2] = StringEnrichment.Get().StrColor(displayName, StringEnrichment.ColorKey.RESEARCH);
		formatArgs[3] = arg;
		// The href carries the technology key as an "event:" target, while the visible text is the
		// localized, coloured name.
		return StringEnrichment.Format("{0}<u><a href='event:{1}'>{2}</a></u>{3}", formatArgs);
	}
}
