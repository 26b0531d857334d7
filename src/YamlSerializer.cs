using System.Collections.Generic;

using QiHe.Yaml.Grammar;

/// <summary>
/// Parses YAML resources into documents and hands out their anchored mappings, logging an error and
/// returning null on failure.
/// </summary>
public static class YamlSerializer
{
	/// <summary>
	/// A local cache of existing YAML documents.
	/// </summary>
	private static Dictionary<int, YamlDocument> yamlCache = new Dictionary<int, YamlDocument>();

	/// <summary>
	/// Deserializes a YAML document from the specified path.
	/// </summary>
	/// <param name="path">Resource path.</param>
	public static YamlDocument DeSerializeDocument( string path )
	{
		string contents = AssetManager.Get().Resource<string>( path + ".yaml", true );

		// Cache hit.
		if (contents != null && yamlCache.ContainsKey( contents.GetHashCode() ))
		{
			// The cache is keyed by a hash of the text, not the path, so identical contents under
			// different paths return the same document instance.
			return yamlCache[contents.GetHashCode()];
		}

		// Check if the resource is found
		if( contents == null )
		{
			UnityEngine.Debug.LogError( "Unable to find desired resource at " + path );
			return null;
		}

		// Create an input stream for the YAML serializer
		TextInput	inputStream = new TextInput( contents );

		// Call on the serializer to deserialize our document.
		bool			valid;
		YamlParser		serializer	= new YamlParser();
		YamlStream		stream		= serializer.ParseYamlStream( inputStream, out valid );

		// Check if the serialization was not successful.
		if( !valid )
		{
			UnityEngine.Debug.LogError( path + " contents are not compatible with YAML implementation" );
			return null;
		}

		// Check if the serialized document does not have any documents within it.
		if( stream.Documents.Count < 1 )
		{
			UnityEngine.Debug.LogError( path + " does not contain any YAML document" );
			return null;
		}

		// Check if there are multiple documents defined within the file
		if( stream.Documents.Count > 1 )
		{
			// Only the first document is returned and cached; the rest are discarded.
			UnityEngine.Debug.LogWarning( path + " contains multiple documents, this method will return only the first" );
		}

		// Return our YAML document
		YamlDocument doc = stream.Documents[0];
		// Only reached on a cache miss, so the key is new here. Failed or empty parses are never
		// cached and are re-parsed on every call.
		yamlCache.Add( contents.GetHashCode(), doc );
		return doc;
	}

	/// <summary>
	/// Deserializes the contents under mappings entry.
	/// </summary>
	/// <returns>The contents of a YAML mapping.</returns>
	/// <param name="path">Resource path.</param>
	public static Mapping[] DeSerializeMappings( string path )
	{
		// Deserialize the YAML document from the input file
		YamlDocument	document = DeSerializeDocument( path );

		// Check if we have failed to load the document.
		if( document == null )
		{
			UnityEngine.Debug.LogError( "Unable to find YAML document within " + path );
			return null;
		}

		// Deserialize the mappings
		Mapping[]		mappings = new Mapping[ document.AnchoredItems.Values.Count ];
		// The array is typed Mapping[], so every anchored value must be a Mapping or this copy
		// throws.
		document.AnchoredItems.Values.CopyTo( mappings, 0 );
		return mappings;
	}

	/// <summary>
	/// Deserializes a contents under the specified identifier.
	/// </summary>
	/// <returns>The contents of a YAML mapping, such as translations or configurational 
	/// contents under the specific identifier.</returns>
	/// <param name="identifier">An YAML anchor association.</param>
	/// <param name="path">Resource path.</param>
	public static Mapping DeSerializeMapping( string identifier, string path )
	{
		YamlDocument	document = DeSerializeDocument( path );

		// Check if we have failed to load the document.
		if( document == null )
		{
			UnityEngine.Debug.LogError( "Unable to find YAML document within " + path );
			return null;
		}

		// Cycle through the anchored items
		foreach( KeyValuePair<string, DataItem> key in document.AnchoredItems )
		{
			// An anchor with this name whose value is not a Mapping is skipped, ending in the
			// not-found error.
			if( key.Key == identifier && key.Value is Mapping )
				return key.Value as Mapping;
		}

		// Check if the identifier was not found within our resource
		UnityEngine.Debug.LogError( "No mapping under the name of " + identifier + " has been found within the resource" );
		return null;
	}
}
