/*
 * Shows a build watermark on the sibling Text component. Start reads the build date, name and
 * changelist from LinkTable, draws the formatted string and shows or hides it. SetSeed stores a
 * seed that is appended on the next draw. Ref points to the latest instance to run Awake.
 */
using UnityEngine;

/// <summary>
/// Assumes that UIVersion is on an object with a Text component on it
/// </summary>
[RequireComponent(typeof(UnityEngine.UI.Text))]
public class UIVersion : MonoBehaviour
{
    /// <summary>
    /// Static and set from the CHANGELIST link; TryParse leaves it 0 when the link is not a number.
    /// </summary>
    public static int Revision = 0;

    [SerializeField]
    private bool omitTimeOnDate = false;

    private UnityEngine.UI.Text uiVersion = null;
    public static UIVersion Ref;
    static string seed;

    private string build_date = "";
    private string build_name = "";
    private string platform = "";
    private string network = "";

    public enum WatermarkShowMode
    {
        Never,
        Always,
        OnlyInMainMenu,
    }

    public WatermarkShowMode watermarkShowMode = WatermarkShowMode.OnlyInMainMenu;

    public bool forceShowOnDEBUG_BRILALIO= true;

    void Awake()
    {
        Ref = this;
    }

    public void Hide()
    {
        uiVersion.enabled = false;
    }

    public void Show()
    {
        uiVersion.enabled = true;
    }

    // Use this for initialization
    void Start()
    {        
        uiVersion = GetComponent<UnityEngine.UI.Text>();
        seed = string.Empty;
        // A link that comes back as its own key means no build date was filled in. Only the
        // component is disabled; the rest of Start still runs.
        if (LinkTable.Get().GetLink("BUILD_DATE", 0).Equals("BUILD_DATE"))
        {
            //This isn't a build created by the build pipeline
            //Disable this UIVersion object
            enabled = false;
        }

        build_date = LinkTable.Get().GetLink("BUILD_DATE", 0);
        // Keeps text before the first space. The > 0 test means a leading space at index 0 causes
        // no cut.
        if (omitTimeOnDate && build_date.IndexOf(" ") > 0)
        {
            build_date = build_date.Substring(0, build_date.IndexOf(" "));
        }
        build_name = LinkTable.Get().GetLink("BUILD_NAME", 0);
        int.TryParse(LinkTable.Get().GetLink("CHANGELIST", 0), out Revision);

        platform = "W64";
        network = "S";

       // These overwrite the previous pair, so the build string carries OSX and G.
       platform = "OSX";
       network = "G";

        if (uiVersion != null && build_name != null && build_date != null)
        {
            DrawVersion();
        }
        // Only Never hides the text; Always and OnlyInMainMenu both show it here.
        if (watermarkShowMode == WatermarkShowMode.Never)
        {
            Hide();
        }
        else
        {
            Show();
        }
    }

    /// <summary>
    /// The seed is static and cleared by Start. Before Start has found the Text component the seed
    /// is stored without redrawing.
    /// </summary>
    public void SetSeed(string currentSeed)
    {
        seed = currentSeed;
        if (uiVersion != null)
        {
            DrawVersion();
        }
    }

    public string GetUCPVersion() 
    {
        return "UCP-O.0.6.3b";
    }

    public string GetBuildString()
    {
        // With name N, revision R, date D and seed S this gives "N  2.1.ROSXG   (D) ****
        // UCP-O.0.6.3b **** Seed: S"; an empty seed drops the last part.
        return string.Format("{0}  {1}.{2}.{3}{4}{5}   ({6}){7}{8}", build_name, 2, 1, UIVersion.Revision, platform, network, build_date, " **** " + GetUCPVersion() + " ****", (string.IsNullOrEmpty(seed)) ? string.Empty : " Seed: " + seed);
    }

    void DrawVersion()
    {
        uiVersion.text = GetBuildString();
        uiVersion.color = new Color(1, 1, 1, 1.0f);

        UnityEngine.Debug.Log("Currrent Build: " + uiVersion.text);
    }
}
