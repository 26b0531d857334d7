using System;
using System.Collections.Generic;
using UnityEngine;

#region Api
/*

How to create a link table:
1) Make a spread sheet and save it as a .csv file in the external LinkTables/ folder
* the first column is the key
* subsequent columns are the links for that key
* all .csv files in that folder are loaded, later keys replace earlier ones

API:

LinkTable.Get().Load();						// Reloads all link tables
LinkTable.Get().LoadFile(path);             // Loads a single link table file
LinkTable.Get().HasLink(key);				// Are there any links for the given key
LinkTable.Get().GetLink(key, index);        // Gets the index's link for the given key
LinkTable.Get().GetLinkList(key);           // Gets all the links the given key has 
LinkTable.Get().GetLinkAsColor(key);        // If the link is in the form of 3 numbers between 0-255, we can convert to a UnityEngine.Color for you
LinkTable.Get().GetLinkAsBool(key);         // "1", "yes" or "true" returns true otherwise false (its also case insensitive)
*/
#endregion

public class LinkTable
{
    /// <summary>
    /// Columns of a galaxy indicator row, counted after the key: icon path, then the flags.
    /// </summary>
    public enum IndicatorData
    {
        Icon,
        NationColor,
        ShowFromFar,
        KeepOffScreen,
        KeepOnScreen,
        Persistent,
        HideOnNotifClick
    }

    public static LinkTable self;
    private Dictionary<string, List<string>> links = new Dictionary<string, List<string>>();

    public LinkTable()
	{
        Load();
	}

    public static LinkTable Get()
    {
        if (self == null)
        {
            self = new LinkTable();
        }
        return self;
    }

	//--------------------------------------------------------------------------------------
  //--------------------------------------------------------------------------------------
    public void Load()
    {
        links.Clear();

        //Load external files
        string[] files = AssetManager.Get().GetExternalFilesList("LinkTables/", "csv");
        // Files load in directory listing order, and a key in a later file replaces the same key
        // from an earlier file.
        foreach (string file in files)
        { LoadFile(file);

        }
    }

        //--------------------------------------------------------------------------------------
  //--------------------------------------------------------------------------------------
    public void LoadFile(string path)
    {
        // Returns the default string resource if loading fails.
        string text = AssetManager.Get().Resource<string>(path, true);
        
        string[,] splitTable = CSVReader.SplitCsvGrid(text);
        // The grid is indexed [column, row]. The loop stops two rows short of the upper bound, so
        // the last two rows are never read.
        for (int i = 0; i < (splitTable.GetUpperBound(1) - 1); i++)
        {
            string key = string.Empty;

            try
            {
                // Rows with no first cell are skipped; a parse exception leaves the key empty, so
                // the row is skipped below.
                if (splitTable[0, i] == null) continue;

                key = splitTable[0, i].Trim().ToLower();
            }
            catch (Exception)
            {
                UnityEngine.Debug.LogError("LINKTABLE PARSING ERROR");
            }
                        
            if (key.Length == 0) continue;
            List<string> keyLinks = new List<string>();

            //Drop trailing empty entries from the row
            int colcount = splitTable.GetUpperBound(0);
            int LastNotNull = splitTable.GetUpperBound(0);
            while((LastNotNull = LastNotNull - 1)  >= 1) {
                    if (string.IsNullOrEmpty(splitTable[LastNotNull,i])) { 
                        colcount = LastNotNull;
                    } else {
                        break;
                    }
            }
            for (int x = 1; x < colcount; x++)
            {
                keyLinks.Add(splitTable[x, i]);
            }

            // Keys are stored lower-cased and trimmed, and a duplicate key replaces the earlier
            // row.
            if (links.ContainsKey(key.ToLower()))
            {
                links.Remove(key.ToLower());
            }
            links.Add(key.ToLower(), keyLinks);
        }
    }

    public bool HasLink(string key)
    {
        string lKey = key.ToLower();
        return links.ContainsKey(lKey);
    }

    /// <summary>
    /// An unknown key returns the key itself. An index past the row's length throws.
    /// </summary>
    public string GetLink(string key, int index = 0)
    {
        List<string> linkList = GetLinkList(key);
        if (linkList != null)
        {
            return linkList[index];
        }
        return key;
    }

    public List<string> GetLinkList(string key)
    {
        string lKey = key.ToLower();
        if (links.ContainsKey(lKey))
        {
            return links[lKey];
        }
        return null;
    }

    /// <summary>
    /// Expects at least three integer links 0-255; too few entries, or text that is not a number,
    /// throws.
    /// </summary>
    public Color GetLinkAsColor(string key)
    {
        string lKey = key.ToLower();
        if (links.ContainsKey(lKey) && lKey.Length > 0)
        {
            return new Color(int.Parse(links[lKey][0]) / 255.0f, int.Parse(links[lKey][1]) / 255.0f, int.Parse(links[lKey][2]) / 255.0f);
        }
        return Color.white;
    }
    public bool GetLinkAsBool(string key, int index = 0)
    {
        // Because an unknown key returns the key itself, a key spelled "yes" or "true" returns
        // true even with no row.
        string lKey = GetLink(key, index).ToLower();
        return (lKey.Equals("1") || lKey.Equals("yes") || lKey.Equals("true")) ? true: false;
    }
}
