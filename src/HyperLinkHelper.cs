using Backend;
using Backend.Research;
using System;
using System.Linq;

/// <summary>
/// Turns the first pair of %TechLink markers in a message into an underlined, coloured event link.
/// </summary>
public static class HyperLinkHelper
{
	public static string ToHyperLink(string message, int branchIndex)
	{
		string text = string.Empty;
		string text2 = string.Empty;
		string text3 = "%TechLink";
		// No marker means the message is returned unchanged. The closing marker is looked up after
		// the opening one, so a message with only one marker gives a negative count and Substring
		// throws.
		int num = message.IndexOf(text3);
		if (num == -1)
		{
			return message;
		}
		int num2 = message.IndexOf(text3, num + 1);
		string text4 = message.Substring(0, num);
		num += text3.Length;
		int count = num2 - num;
		num2 += text3.Length;
		text = message.Substring(num, count);
		bool flag = false;
		// Keys starting with "techapp" name a tech application; the link then targets the first
		// technology that unlocks it directly or through a branch. First throws if none does.
		if (text.StartsWith("techapp"))
		{
			flag = true;
		}
		if (flag)
		{
			text2 = Localization.Get().GetText(SerializedData<TechApplication>.Get(text).GetName());
		}
		else
		{
			text2 = Localization.Get().GetText(SerializedData<Technology>.Get(text).Name);
		}
		string arg = message.Substring(num2);
		string[] array = new string[4];
		array[0] = text4;
		Technology[] array2;
		SerializedData<Technology>.ToArray(out array2);
		if (flag)
		{
			array[1] = (from o in array2
			where o.unlocks.Any((TechApplication m) => m.key == text) || o.branches.Any((Technology.TechnologyBranch b) => b.unlocks.Any((TechApplication m) => m.key == text))
			select o).First<Technology>().key;
		}
		else
		{
			array[1] = text;
		}
		array[2] = StringEnrichment.Get().StrColor(text2, StringEnrichment.ColorKey.RESEARCH);
		array[3] = arg;
		// Produces prefix, the link with the technology key as its event argument and the coloured
		// display name, then the rest of the message.
		return StringEnrichment.Format("{0}<u><a href='event:{1}'>{2}</a></u>{3}", array);
	}
}
