/*
 * Builds rich-text UI strings made of font and img tags from localized text. A lazily created
 * shared instance keeps a dictionary from lowercase keys to icon markup, optionally followed by a
 * colored localized label; Parse and GetLoc replace %key tokens with those bindings, creating
 * missing ones on demand, while ParseAlternative swaps tokens for bare icons and fills {0} and {1}
 * with a colored value and its percentage. Colors come from LinkTable by a color_ key, icon paths
 * from AssetManager's external path, and Format wraps string.Format so malformed patterns are
 * logged instead of thrown.
 */
using System.Collections.Generic;
using Backend;
using Backend.Core;
using UnityEngine;

public class StringEnrichment 
{
    /// <summary>
    /// StrColor turns a member into its link key by lowercasing its name, so GOLD looks up
    /// color_gold.
    /// </summary>
    public enum ColorKey {NONE, CREDITS, GOLD, GEMS, BUILDINGS, POPULATION, FOOD, PRODUCTION, RESEARCH, FARMERS, WORKERS, POLLUTION, NEGATIVE, ACHIEVEMENTS, MORALE, ARTIFACTS, GROUND_DEFENSES, TECHAPP, BLOCKADE, INDUSTRY, SHIPS, RESOURCE, SCANNER, UNIQUE, POPULATION_GROWTH, POSITIVE, TOOLTIP_WEAPON_STAT_BONUS };

    private static StringEnrichment self = null;
    /// <summary>
    /// Keys are stored lowercase; because of Dictionary.Add, registering the same key twice throws.
    /// </summary>
    public Dictionary<string, string> bindings = new Dictionary<string, string>();

    public StringEnrichment() 
    {
        // Only None gets a label after its icon; every other preset binding here is icon only.
        AddFastBinding("None", true);

        AddFastBinding("adamantium", false);
        AddFastBinding("artifact", false);
        AddFastBinding("deuterium", false);
        AddFastBinding("iridium", false);
        AddFastBinding("neutronium", false);
        AddFastBinding("thorium", false);
        AddFastBinding("titanium", false);
        AddFastBinding("tritanium", false);
        AddFastBinding("uridium", false);
        AddFastBinding("xentronium", false);
        AddFastBinding("zortrium", false);

        AddFastBinding("Plus", false);
        AddFastBinding("Minus", false);

        AddFastBinding("colonial_revenue_services", false);
        AddFastBinding("astro_university", false);
        AddFastBinding("tech_fuelcells", false);
        AddFastBinding("tech_governor", false);
        AddFastBinding("tech_bombs", false);
        AddFastBinding("tech_engines", false);
        AddFastBinding("tech_weapons", false);
        AddFastBinding("tech_achievement", false);
        AddFastBinding("tech_ships", false);
        AddFastBinding("metro", false);
        AddFastBinding("neutron_collider", false);
        AddFastBinding("weather_controller", false);
        AddFastBinding("toxics_processor", false);
        AddFastBinding("food_replicators", false);
        AddFastBinding("atmospheric_renewer", false);
        AddFastBinding("alien_management_center", false);
        AddFastBinding("planetary_stock_exchange", false);
        AddFastBinding("space_port", false);
        AddFastBinding("research_laboratory", false);
        AddFastBinding("deep_sea_cooling", false);
        AddFastBinding("holo_simulator", false);
        AddFastBinding("autolab", false);
        AddFastBinding("androids", false);
        AddFastBinding("galactic_cybernet", false);
        AddFastBinding("pleasure_dome", false);
        AddFastBinding("hydroponic_farm", false);
        AddFastBinding("anaerobic_colonies", false);
        AddFastBinding("fungal_farms", false);
        AddFastBinding("high_orbit_sonar", false);
        AddFastBinding("biospheres", false);
        AddFastBinding("advance_data_center", false);
        AddFastBinding("soil_enrichment", false);
        AddFastBinding("subterranean_farms", false);
        AddFastBinding("matter_converter", false);
        AddFastBinding("planetary_radiation_shield", false);
        AddFastBinding("warp_interdictor", false);
        AddFastBinding("orbital_shipyard", false);
        AddFastBinding("automated_factory", false);
        AddFastBinding("geosynchronic_wharf", false);
        AddFastBinding("missile_base", false);
        AddFastBinding("armor_barracks", false);
        AddFastBinding("fighter_garrison", false);
        AddFastBinding("ground_batteries", false);
        AddFastBinding("robotic_factory", false);
        AddFastBinding("deep_core_mine", false);
        AddFastBinding("tech_miniaturization", false);

        AddFastBinding("aoedamage", false);
        AddFastBinding("beamaccuracy", false);
        AddFastBinding("beamdefense", false);
        AddFastBinding("pdaccuracy", false);
        AddFastBinding("rateoffire", false);
        AddFastBinding("speed", false);
        AddFastBinding("commandpoint", false);
        AddFastBinding("space", false);
        AddFastBinding("marine", false);
        AddFastBinding("spy", false);
        AddFastBinding("tiles", false);
        AddFastBinding("damage", false);
        AddFastBinding("cooldown", false);
        AddFastBinding("basehullpoints", false);
        AddFastBinding("dronesPerGroup", false);
    }

    public static StringEnrichment Get() 
    {
        // Created on first use and reused afterwards.
        if (self == null)
            self = new StringEnrichment();

        return self;
    }

    public void AddFastBinding(string s, bool appendText = true)
    {
         // Capitalizes the first letter before icon and label are built, e.g. gold becomes Gold:
         // key gold, icon icon_gold.png, label GetText("Gold") colored with color_gold. An empty
         // string with appendText set throws in Substring.
         if (appendText)
            s = s.Substring(0, 1).ToUpper() + s.Substring(1);

        bindings.Add(s.ToLower(), ToFlashIcon(s) + (appendText ? "\u00A0" + ToFlashColored(Localization.Get().GetText(s), "color_" + s.ToLower()) : string.Empty));
    }

    public string GetLoc(string s)
    {
        return Parse(Localization.Get().GetText(s));
    }

    private bool IsCharAlpha(char c) 
    {
        // ASCII letters only: 97–122 is a–z and 65–90 is A–Z, so digits and accented letters
        // cannot start a key.
        if ((c >= 97) && (c <= 122))
            return true;
        if ((c >= 65) && (c <= 90))
            return true;
        return false;
    }

    public string ParseAlternative(string s, string val)
    {
        string newStr = string.Empty;
        string key = string.Empty;
      
        char[] chars = s.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            // A % followed by a letter starts a key that runs to a space, period, comma, colon or
            // the end; it is replaced by a bare icon and the terminator is kept.
            if (i != chars.Length - 1 && chars[i] == '%' && IsCharAlpha(chars[i + 1]))
            {
                int startIndex = i;
                while (true)
                {
                    i++;
                    if (i >= chars.Length || chars[i] == ' ' || chars[i] == '.' || chars[i] == ',' || chars[i] == ':')
                    {
                        key = s.Substring(startIndex + 1, i - startIndex - 1);
                        newStr += ToFlashIcon(key);
                        if (i < chars.Length)
                        {
                            newStr += chars[i];
                        }
                        break;
                    }
                }
            }
            else
            {
                newStr += chars[i];
            }
        }
        // Only the last key found sets the value's color, and ToFlashColored passes the value
        // string through localization.
        string valColored = val.ToString();

		string valColorKey = "color_" + key.ToLower();
        string colorized = ToFlashColored(valColored, valColorKey);

        float perVal = 0;
        // Numeric values get a second slot: placeholders touching % move from {0} to {1}, which
        // receives the value times 100, rounded. For "+{0}% %food" and val 0.25 the result is +
        // then 25 in food color, then % and the food icon.
        if (float.TryParse(val, out perVal))
        {
            // A negative value drops the + written before its placeholder, so -0.1 yields -10%
            // rather than +-10%.
            if (perVal < 0) 
            {
                newStr = newStr.Replace("+{0}", "{0}");
                newStr = newStr.Replace("+%{0}", "%{0}");
            }
            newStr = newStr.Replace("{0}%", "{1}%");
            newStr = newStr.Replace("{0} %", "{1} %");
            newStr = newStr.Replace("{0}\u00A0%", "{1}\u00A0%");
            newStr = newStr.Replace("%{0}", "%{1}");
            string perNum = Mathf.RoundToInt(perVal * 100).ToString();
            string numColored = ToFlashColored(perNum, valColorKey);
            newStr = Format(newStr, colorized, numColored);
        }
        else
        {
            newStr = Format(newStr, colorized);
        }
        // Collapses doubled signs left in the plain text after formatting.
        newStr = newStr.Replace("+-", "-");
        newStr = newStr.Replace("--", "-");
        return newStr;
    }

    public string Parse(string s)
    {
        string newStr = string.Empty;
        char[] chars = s.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            // Same token rule as ParseAlternative, but a colon does not end a key and terminators
            // inside parentheses are ignored, so "%gold(5 BC)." keeps gold(5 BC) whole before the
            // period.
            if (i != chars.Length - 1 && chars[i] == '%' && IsCharAlpha(chars[i + 1]))
            {
                int startIndex = i;
                int depth = 0;
                while (true)
                {
                    i++;
                    //Not found ended parenthesis, breaking loop
                    if (i >= chars.Length)
                    {
                        // An unclosed parenthesis thus makes the rest of the string the key.
                        depth = 0;
                    }
                    else
                    {
                        if (chars[i] == '(')
                            depth++;

                        if (chars[i] == ')')
                            depth--;
                    }

                    if (depth == 0)
                    {
                        if (i >= chars.Length || chars[i] == ' ' || chars[i] == '.' || chars[i] == ',')
                        {
                            string key = s.Substring(startIndex + 1, i - startIndex - 1);
                            newStr += GetBinding(key);
                            if (i < chars.Length)
                            {
                                newStr += chars[i];
                            }
                            break;
                        }
                    }
                }
            }
            else
            {
                newStr += chars[i];
            }
        }
        return newStr;
    }

    public string StrBinding(string binding, params string[] toAppend) 
    {
        // The binding's icon and label come first; each extra string follows, colored with color_
        // plus the binding name as given, not lowercased.
        string res  =   GetBinding(binding); 

        for (int i = 0; i < toAppend.Length; i++) 
        {
            res         +=  ToFlashColored (toAppend [i], "color_" + binding); 
        }

        return res; 
    }

    public string StrColor(string s, ColorKey color) 
    {
        return ToFlashColored(s, "color_" + color.ToString().ToLower());
    }

    public string ToFlashColored(string s, string color)
    {
        // Text goes through localization before coloring, and the color name is resolved through
        // LinkTable.
        return ToFlashColored(Localization.Get().GetText(s), LinkTable.Get().GetLinkAsColor(color));
    }

    public string ToFlashColored(string s, Color color)
    {
        return "<font color='#" + ColorToHex(color) + "'>" + s + "</font>";
    }

    public string ToFlashColored(string s, uint color)
    {
        // Uppercase hex without leading zeros, so 0x00FF00 prints as FF00.
        return "<font color='#" + color.ToString("X") + "'>" + s + "</font>";
    }

    public string ToFlashIcon(string s)
    {
        // Both width and height attributes use w (16); h only sets vspace to (16 − 15) / 2 = 0.5.
        float w = 16;
        float h = 15;

        string externalPath = AssetManager.Get().GetExternalPath();

        return "<img width='" + w + "' height='" + w + "' src='img://" + externalPath + "assets/icons/tooltip/icon_" + s.ToLower() + ".png' hspace='2' vspace='" + (w - h) / 2 + "'/>";
    }

    public string ToFlashImage(string s, int width, int height)
    {
        float w = width;
        float h = height;

        string externalPath = AssetManager.Get().GetExternalPath();

        // The path is relative to assets/, lowercased, with .png appended.
        return "<img width='" + w + "' height='" + h + "' src='img://" + externalPath + "assets/" + s.ToLower() + ".png' />";
    }

    public string ToFlashIconWithPath(string s)
    {
        float w = 16;
        float h = 15;

        string externalPath = AssetManager.Get().GetExternalPath();

        // s is a full path under the external path, lowercased, with no extension added.
        return "<img width='" + w + "' height='" + w + "' src='img://" + externalPath + s.ToLower() + "' hspace='2' vspace='" + (w - h) / 2 + "'/>";
    }

    public string GetHex(int clr)
    {
        string hex = "0123456789ABCDEF";
        // clr must be 0–15; anything else falls outside the digit string and throws.
        return string.Empty + hex[clr];
    }

    public string ColorToHex(Color color)
    {
        // Components are expected in 0–1; each is scaled by 255 and truncated, and alpha is
        // ignored.
        int red = (int)(color.r * 255);
        int green = (int)(color.g * 255);
        int blue = (int)(color.b * 255);

        // Each channel becomes a high and a low hex digit: 0.5 × 255 = 127 gives 127 / 16 = 7 and
        // 127 % 16 = 15, so 7F. Integer division already floors, so Floor and Round change
        // nothing.
        return GetHex((int)(Mathf.Floor(red / 16))) + GetHex((int)(Mathf.Round(red % 16))) +
            GetHex((int)(Mathf.Floor(green / 16))) + GetHex((int)(Mathf.Round(green % 16))) +
            GetHex((int)(Mathf.Floor(blue / 16))) + GetHex((int)(Mathf.Round(blue % 16)));
    }
    public string GetBinding(string key)
    {
        // Keys like gold(5 BC) are rendered on the spot and not cached: icon for gold, a
        // non-breaking space, then 5 BC localized and colored with color_gold. The first ( must
        // come before the first ).
        if (key.Contains("(") && key.Contains(")"))
        {
            int startContent = key.IndexOf("(") + 1;
            int endContent = key.IndexOf(")");
            string iconKey = key.Substring(0, startContent - 1).ToLower();
            string content = key.Substring(startContent, endContent - startContent);

            return ToFlashIcon(iconKey) + "\u00A0"+ ToFlashColored(content, "color_" + iconKey);
        }
        key = key.ToLower();
        // Unknown keys are registered with a label, so %credits becomes the icon for Credits plus
        // the localized Credits text, stored under credits.
        if (!bindings.ContainsKey(key.ToLower()))
            AddFastBinding(key);
        return bindings[key];
    }

    public static string Format(string text, object value)
    {
        // The fixed-arity overloads pack their values into an array for the params overload.
        return StringEnrichment.Format(text, new object[] { value });
    }

    public static string Format(string text, object value1, object value2)
    {
        return StringEnrichment.Format(text, new object[] { value1, value2 });
    }

    public static string Format(string text, object value1, object value2, object value3)
    {
        return StringEnrichment.Format(text, new object[] { value1, value2, value3 });
    }

    public static string Format(string text, params object[] values)
    {
        string returnString = text;

        try {
            // Any exception from string.Format, such as {1} with one value, is logged and the
            // unformatted text is returned.
            returnString = string.Format(text, values);
        } catch (System.Exception) {
            Client.LogWarning("Parsing Failed: " + text + " has invalid parsing data");
        }
        return returnString;
    }
}
