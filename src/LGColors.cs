/*
 * Holds named UnityEngine.Color values shared by the UI, tactical view and keyboard lighting code,
 * grouped by a prefix naming where each is used. Each channel is written as a 0–255 byte divided
 * by 255f, which gives the 0–1 float range Color expects; the three-argument constructor leaves
 * alpha at 1. The fields are public static and not readonly, so an assignment anywhere changes the
 * value every later reader sees. Reading one yields a copy, because Color is a struct.
 */
using UnityEngine;

public static class LGColors {
    /// <summary>
    /// The division is done in float: 25f / 255f is about 0.098, so this color is roughly (0.098,
    /// 1, 0.914). Writing 25 / 255 without the f suffix would be integer division and give 0.
    /// </summary>
    public static Color GENERIC_LightBlue         = new Color( 25f / 255f, 255f / 255f, 233f / 255f );
    /// <summary>
    /// Race colors, one per race name. If one is passed to LogitechKey.Set, it is scaled by the
    /// intensity and then by 100 and truncated to int, so RACE_HumanBlue at full intensity becomes
    /// (0, 59, 90) from 59.6 and 90.6.
    /// </summary>
    public static Color RACE_HumanBlue            = new Color(  0f / 255f, 152f / 255f, 231f / 255f );
    public static Color RACE_AlkariYellow         = new Color(255f / 255f, 222f / 255f,  0f / 255f );
    public static Color RACE_BulrathiRed          = new Color(219f / 255f,  27f / 255f, 27f / 255f );
    public static Color RACE_DarlokPurple         = new Color(178f / 255f,  47f / 255f, 202f / 255f );
    public static Color RACE_KlackonGreen         = new Color(190f / 255f,  72f / 255f,  0f / 255f );
    public static Color RACE_MeklarBlue           = new Color(  0f / 255f, 108f / 255f, 255f / 255f );
    public static Color RACE_MrrshanOrange        = new Color(255f / 255f, 132f / 255f,  0f / 255f );
    public static Color RACE_PsilonPink           = new Color(227f / 255f,  91f / 255f, 243f / 255f );
    public static Color RACE_SakkraGreen          = new Color( 79f / 255f, 184f / 255f, 43f / 255f );
    public static Color RACE_SilicoidLightBlue    = new Color(128f / 255f, 162f / 255f, 201f / 255f );
    /// <summary>
    /// Pure white (1, 1, 1). SHIP_White_Selected and FLEET_ACTION_White_Enabled hold the same value
    /// in separate fields, so changing one does not change the others.
    /// </summary>
    public static Color GENERIC_White_BigBangSeed = new Color(255f / 255f, 255f / 255f, 255f / 255f );
    /// <summary>
    /// Some trait colors repeat values from other groups: TRAIT_Yellow equals NOTIFICATION_Yellow
    /// and TRAIT_Green equals NOTIFICATION_Green. Each is still its own field.
    /// </summary>
    public static Color TRAIT_Purple              = new Color(158f / 255f,  68f / 255f, 243f / 255f );
    public static Color TRAIT_Yellow              = new Color(231f / 255f, 213f / 255f,  0f / 255f );
    public static Color TRAIT_Grey                = new Color(183f / 255f, 191f / 255f, 159f / 255f );
    public static Color TRAIT_Green               = new Color(166f / 255f, 230f / 255f, 75f / 255f );
    public static Color TRAIT_YellowArid          = new Color(213f / 255f, 188f / 255f, 53f / 255f );
    public static Color TRAIT_YellowDesert        = new Color(233f / 255f, 236f / 255f, 19f / 255f );
    public static Color TRAIT_RedToxic            = new Color(218f / 255f,  51f / 255f, 51f / 255f );
    public static Color TRAIT_OrangeVolcanic      = new Color(213f / 255f,  94f / 255f, 53f / 255f );
    public static Color TRAIT_OrangeProduction    = new Color(198f / 255f, 136f / 255f, 50f / 255f );
    public static Color TRAIT_LightBlue           = new Color(  0f / 255f, 170f / 255f, 200f / 255f );
    public static Color TRAIT_DarkGreen           = new Color(135f / 255f, 147f / 255f,  0f / 255f );
    public static Color TRAIT_DarkRed             = new Color(213f / 255f,  94f / 255f, 53f / 255f );
    /// <summary>
    /// Empty/Filled pairs, here and in the RESEARCH, FOOD, PRODUCTION, CREDITS, MILITARY, MORALE
    /// and TAX_RATE groups, give two shades of one hue. In each pair the Filled value is the
    /// brighter one.
    /// </summary>
    public static Color LOADING_BAR_Empty         = new Color(  6f / 255f, 110f / 255f, 156f / 255f );
    public static Color LOADING_BAR_Filled        = new Color(  0f / 255f, 193f / 255f, 255f / 255f );
    /// <summary>
    /// The unselected and disabled whites use 127/255, about 0.498, which is roughly half of full
    /// white. The red disabled variant uses 136 instead.
    /// </summary>
    public static Color SHIP_White_Selected       = new Color(255f / 255f, 255f / 255f, 255f / 255f );
    public static Color SHIP_WhiteUnselected      = new Color(127f / 255f, 127f / 255f, 127f / 255f );
    public static Color FLEET_ACTION_White_Enabled    = new Color(255f / 255f, 255f / 255f, 255f / 255f );
    public static Color FLEET_ACTION_White_Disabled   = new Color(127f / 255f, 127f / 255f, 127f / 255f );
    public static Color FLEET_ACTION_Red_Enabled      = new Color(255f / 255f,   0f / 255f,   0f / 255f );
    public static Color FLEET_ACTION_Red_Disabled     = new Color(136f / 255f,   0f / 255f,   0f / 255f );
    public static Color NOTIFICATION_Yellow       = new Color(231f / 255f, 213f / 255f,  0f / 255f );
    public static Color NOTIFICATION_Red          = new Color(211f / 255f,  46f / 255f, 49f / 255f );
    public static Color NOTIFICATION_Green        = new Color(166f / 255f, 230f / 255f, 75f / 255f );
    public static Color NOTIFICATION_Orange       = new Color(198f / 255f, 136f / 255f, 50f / 255f );
    /// <summary>
    /// Resource colors that reuse or sit close to the notification shades. For example,
    /// GENERIC_Red_Pollution equals NOTIFICATION_Red at (211, 46, 49).
    /// </summary>
    public static Color GENERIC_Green_Population  = new Color(165f / 255f, 229f / 255f, 90f / 255f );
    public static Color GENERIC_Yellow_Credits    = new Color(225f / 255f, 213f / 255f, 22f / 255f );
    public static Color GENERIC_Purple_Defense    = new Color(176f / 255f, 135f / 255f, 246f / 255f );
    public static Color GENERIC_Grey_Morale       = new Color(181f / 255f, 193f / 255f, 167f / 255f );
    public static Color GENERIC_Red_Pollution     = new Color(211f / 255f,  46f / 255f, 49f / 255f );
    public static Color RESEARCH_LightBlue_Empty  = new Color(  0f / 255f, 139f / 255f, 180f / 255f );
    public static Color RESEARCH_LightBlue_Filled = new Color(  0f / 255f, 255f / 255f, 255f / 255f );
    public static Color FOOD_Green_Empty          = new Color( 75f / 255f, 128f / 255f,  35f / 255f );
    public static Color FOOD_Green_Filled         = new Color(  0f / 255f, 255f / 255f,  0f / 255f );
    public static Color PRODUCTION_Orange_Empty   = new Color(177f / 255f,  93f / 255f,  32f / 255f );
    /// <summary>
    /// The green channel is given directly as 0.5 in the 0–1 range rather than as a byte over 255.
    /// Since 0.5 equals 127.5/255, it falls between the byte values 127 and 128.
    /// </summary>
    public static Color PRODUCTION_Orange_Filled  = new Color(255f / 255f, 0.5f,  0f / 255f );
    public static Color CREDITS_Yellow_Empty      = new Color(222f / 255f, 197f / 255f,  0f / 255f );
    public static Color CREDITS_Yellow_Filled     = new Color(255f / 255f, 255f / 255f,  0f / 255f );
    public static Color MILITARY_Purple_Empty     = new Color(150f / 255f,  82f / 255f, 242f / 255f );
    public static Color MILITARY_Purple_Filled    = new Color(251f / 255f, 248f / 255f, 254f / 255f );
    public static Color MORALE_Grey_Empty         = new Color(157f / 255f, 167f / 255f, 124f / 255f );
    public static Color MORALE_Grey_Filled        = new Color(253f / 255f, 253f / 255f, 252f / 255f );
    public static Color PRODUCTION_POPUP_TAB_LightBlue_Selected   = new Color( 18f / 255f, 215f / 255f, 189f / 255f);
    public static Color PRODUCTION_POPUP_TAB_LightBlue_Unselected = new Color(  5f / 255f,  56f / 255f,  53f / 255f);
    /// <summary>
    /// The ten DISPOSITION steps run in declaration order from red through orange, yellow and light
    /// green to green. Red and green channels trade off step by step.
    /// </summary>
    public static Color DISPOSITION_Red1          = new Color(254f / 255f,  29f / 255f,  0f / 255f );
    public static Color DISPOSITION_Red2          = new Color(255f / 255f,  66f / 255f,  0f / 255f );
    public static Color DISPOSITION_Orange1       = new Color(255f / 255f, 114f / 255f,  0f / 255f );
    public static Color DISPOSITION_Orange2       = new Color(255f / 255f, 156f / 255f,  0f / 255f );
    public static Color DISPOSITION_Yellow1       = new Color(255f / 255f, 198f / 255f,  0f / 255f );
    public static Color DISPOSITION_Yellow2       = new Color(255f / 255f, 234f / 255f,  1f / 255f );
    public static Color DISPOSITION_LightGreen1   = new Color(210f / 255f, 255f / 255f,  0f / 255f );
    public static Color DISPOSITION_LightGreen2   = new Color(139f / 255f, 255f / 255f, 94f / 255f );
    public static Color DISPOSITION_Green1        = new Color(109f / 255f, 226f / 255f, 24f / 255f );
    public static Color DISPOSITION_Green2        = new Color(  1f / 255f, 191f / 255f, 23f / 255f );
    public static Color DISPOSITION_Yellow_Arrow  = new Color(255f / 255f, 235f / 255f,  1f / 255f );
    /// <summary>
    /// The victory-chance colors are the pure primaries and their mix: green (0, 1, 0), yellow (1,
    /// 1, 0) and red (1, 0, 0).
    /// </summary>
    public static Color VICTORY_CHANCE_Green      = new Color(  0f / 255f, 255f / 255f,  0f / 255f );
    public static Color VICTORY_CHANCE_Yellow     = new Color(255f / 255f, 255f / 255f,  0f / 255f );
    public static Color VICTORY_CHANCE_Red        = new Color(255f / 255f,   0f / 255f,  0f / 255f );
    public static Color TAX_RATE_Yellow_Empty     = new Color(222f / 255f, 197f / 255f,  0f / 255f );
    public static Color TAX_RATE_Yellow_Filled    = new Color(254f / 255f, 254f / 255f,  0f / 255f );
    /// <summary>
    /// These repeat values from other groups: LightBlue equals GENERIC_LightBlue, Red equals
    /// NOTIFICATION_Red, Orange equals NOTIFICATION_Orange and Purple equals TRAIT_Purple.
    /// </summary>
    public static Color BLOCKING_BUTTON_LightBlue = new Color( 25f / 255f, 255f / 255f, 233f / 255f );
    public static Color BLOCKING_BUTTON_Red       = new Color(211f / 255f,  46f / 255f, 49f / 255f );
    public static Color BLOCKING_BUTTON_Orange    = new Color(198f / 255f, 136f / 255f, 50f / 255f );
    public static Color BLOCKING_BUTTON_Purple    = new Color(158f / 255f,  68f / 255f, 243f / 255f );
    public static Color GENERIC_Green_Anomaly     = new Color( 36f / 255f, 210f / 255f, 210f / 255f );

    /// <summary>
    /// These two are written directly in the 0–1 range with no byte division. ShipNormal is white
    /// and ShipDamage is pure red (1, 0, 0).
    /// </summary>
    public static Color TACTICAL_White_ShipNormal = new Color(1f, 1f, 1f);
    public static Color TACTICAL_White_ShipDamage = new Color(1f, 0f, 0f);
}
