/*
 * Builds tooltip content as three parallel columns: left, center and right. Every Push method adds
 * exactly one entry to each list, so a given index always refers to the same row. Left text from
 * PushLine and PushFullLine is prefixed with the current indentation, which PushTab and PopTab
 * change by four spaces. Serialize joins each row's columns with '|' and the rows with '^'.
 */
using System.Collections.Generic;

public class TooltipData : TooltipDataBase
{
    private List<string> dataLeft = new List<string>();
    private List<string> dataCenter = new List<string>();
    private List<string> dataRight = new List<string>();
    public readonly string tab = "    ";

    /// <summary>
    /// Current indentation, holding as many copies of tab as there are unmatched PushTab calls.
    /// </summary>
    private string tabBuilder = string.Empty;

    public TooltipData()
    {

    }

    public void PushLine(string left, string right = "")
    {
        dataLeft.Add(tabBuilder+left);
        dataCenter.Add(string.Empty);
        dataRight.Add(right);
    }

    public void PushFullLine(string left, string center, string right)
    {
        dataLeft.Add(tabBuilder + left);
        dataCenter.Add(center);
        dataRight.Add(right);
    }

    /// <summary>
    /// Centered lines are never indented.
    /// </summary>
    public void PushLineCentered(string center)
    {
        dataLeft.Add(string.Empty);
        dataCenter.Add(center);
        dataRight.Add(string.Empty);
    }

    public void PushSeparator()
    {
        // A separator row puts the word "separator" in all three columns.
        dataLeft.Add("separator");
        dataCenter.Add("separator");
        dataRight.Add("separator");
    }

    public void PushEmptyLine()
    {
        dataLeft.Add(string.Empty);
        dataCenter.Add(string.Empty);
        dataRight.Add(string.Empty);
    }

    public void PushTab()
    {
        tabBuilder += tab;
    }

    public void PopTab()
    {
        // Popping with no indentation left does nothing, so extra PopTab calls are harmless.
        if (tabBuilder.Length >= tab.Length)
        {
            tabBuilder = tabBuilder.Remove(tabBuilder.Length - tab.Length, tab.Length);
        }
    }

    public override string Serialize()
    {
        string ret = string.Empty;

        for (int i = 0; i < dataLeft.Count; ++i)
        {
            if (i>0)
                ret += "^";

            // For example, a row ("A", "", "1") followed by a separator serializes to
            // "A||1^separator|separator|separator"; no rows give an empty string.
            ret += dataLeft[i] + "|" + dataCenter[i] + "|" + dataRight[i];
        }

        return ret;
    }
}
