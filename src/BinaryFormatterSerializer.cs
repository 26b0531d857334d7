using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

/// <summary>
/// This class will serialize/deserialize any object that implements the [Serializable] attribute or in a wrapper as a Byte[] or MemoryStream
/// </summary>
public static class BinaryFormatterSerializer
{
    /// <summary>
    /// Perform a deep Copy of the object.
    /// </summary>
    /// <typeparam name="T">The type of object being copied.</typeparam>
    /// <param name="source">The object instance to copy.</param>
    /// <returns>The copied object.</returns>
    public static T Clone<T>(T source)
    {
        // The check uses the static type T, so passing a serializable object through a
        // non-serializable declared type still throws.
        if (!typeof(T).IsSerializable)
        {
            throw new ArgumentException("The type " + typeof(T) + " must be serializable.", "source");
        }

        // Don't serialize a null object, simply return the default for that object
        if (Object.ReferenceEquals(source, null))
        {
            // Null input yields default(T) without touching the formatter.
            return default(T);
        }

        IFormatter formatter = new BinaryFormatter();
        Stream stream = new MemoryStream();
        using (stream)
        {
            formatter.Serialize(stream, source);
            // The stream must be rewound, since deserializing from the end position would read
            // nothing.
            stream.Seek(0, SeekOrigin.Begin);
            return (T)formatter.Deserialize(stream);
        }
    }


    #region Alternative ways
    /// <summary>
    /// Serializes a object into a MemoryStream
    /// </summary>
    /// <typeparam name="T">Type</typeparam>
    /// <param name="source">The object to serialize</param>
    /// <returns>a Memory stream</returns>
    public static MemoryStream ToStream<T>(T source)
    {
        // Same static-type check as Clone; a null source returns null rather than an empty stream.
        if (!typeof(T).IsSerializable)
        {
            throw new ArgumentException("The type must be serializable.", "source");
        }

        // Don't serialize a null object, simply return the default for that object
        if (Object.ReferenceEquals(source, null))
        {
            return null;
        }

        IFormatter formatter = new BinaryFormatter();
        MemoryStream stream = new MemoryStream();

        formatter.Serialize(stream, source);

        // The returned stream is positioned at its end; the caller owns it and must rewind or use
        // FromStream.
        return stream;
    }

    /// <summary>
    /// Derializes a object
    /// </summary>
    /// <typeparam name="T">Type family</typeparam>
    /// <param name="stream">stream</param>
    public static T FromStream<T>(MemoryStream stream)
    {
        IFormatter formatter = new BinaryFormatter();
        // Always rewinds first, so the stream is read from the start whatever its position.
        stream.Seek(0, SeekOrigin.Begin);
        return (T)formatter.Deserialize(stream);
    }
    #endregion
}
