using System.IO;
using System;

/// <summary>
/// Wraps the shared protobuf-net model. Model must be assigned before any call, and every type used
/// must be registered in it.
/// </summary>
public static class GameSerializer
{

    public static ProtoBuf.Meta.RuntimeTypeModel Model;
    /// <summary>
    /// Performs a deep copy of the specified target.
    /// </summary>
    /// <typeparam name="T">Type of the wrapper</typeparam>
    /// <param name="source">
    /// The target, or subject of the copy process.
    /// </param>
    /// <returns>
    /// A deep copy of the target object.
    /// </returns>
    public static T Clone<T>(T source)
    {
        if (object.ReferenceEquals(source, null))
        {
            return default(T);
        }

        if (!Model.IsDefined(typeof(T)))
        {
            throw new ArgumentException("The type " + typeof(T) + " must be added to serialization model in ProtoBufModelBuilder.GenerateAdditionalTypes", "source");
        }
        // The flag is set only while a Universe is cloned. An exception in DeepClone leaves it
        // set, because there is no finally block.
        if (source is Backend.Core.Universe)
        {
            Backend.Core.ObjectBase.bSerializingGame = true;

        }
        T ret = (T)Model.DeepClone(source);
        if (source is Backend.Core.Universe)
        {
            Backend.Core.ObjectBase.bSerializingGame = false;
        }
        return ret;
    }


    /// <summary>
    /// Performs a serialization of the specified source.
    /// </summary>
    /// <typeparam name="T">Type of the wrapper</typeparam>
    /// <param name="source">
    /// The target, or subject of the serialization process.
    /// </param>
    /// <returns>
    /// Binary stream with serialized data.
    /// </returns>
    public static MemoryStream ToStream<T>(T source)
    {
        if (object.ReferenceEquals(source, null))
        {
            return null;
        }

        if (!Model.IsDefined(typeof(T)))
        {
            throw new ArgumentException("The type " + typeof(T) + " must be added to serialization model in ProtoBufModelBuilder.GenerateAdditionalTypes", "source");
        }
        MemoryStream stream = new MemoryStream();
        Model.Serialize(stream, source);
        return stream;
    }


    /// <summary>
    /// Performs a deserialization of the specified source stream.
    /// </summary>
    /// <typeparam name="T">Type of the wrapper</typeparam>
    /// <param name="stream">
    /// Binary stream with serialized data.
    /// </param>
    public static T FromStream<T>(System.IO.MemoryStream stream)
    {
        if (!Model.IsDefined(typeof(T)))
        {
            throw new ArgumentException("The type " + typeof(T) + " must be added to serialization model in ProtoBufModelBuilder.GenerateAdditionalTypes", "source");
        }
        stream.Seek(0, SeekOrigin.Begin);
        return (T)Model.Deserialize(stream, null, typeof(T));
    }
}
