public class GameVersion
{
    public const int	MAJOR = 2;						// Major release (pretty much starts a new game each time)
    public const int	MINOR = 1;								// Separate game series; can be resumed with mapped data.
    public const int	LATEST = 1;					// Format in which latest version of saved games is stored in.
    public const ProductType	ProductType = ProductType.PRODUCT_TYPE_GALAXY_GOG;	// NetworkLayer runs on the GOG Galaxy network only.

    /// <summary>
    /// Read at run time, unlike the constants above, so it cannot appear in const expressions or
    /// attribute arguments.
    /// </summary>
    static public int	REVISION
	{
		get { return UIVersion.Revision; }
	}
}
