/// <summary>
/// Store the build was made for.
/// </summary>
public enum ProductType
{
	PRODUCT_TYPE_GALAXY_GOG
}
