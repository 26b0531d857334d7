/*
 * Game-data object that gives its checksum and a name, plus nested checksum sources that form a
 * tree.
 */
using System.Collections.Generic;
using Backend;
using GameCore;
using LZ4ps;
using ProtoBuf;
using Avro;
using Avro.Specific;
using Avro.File;

[GameData]
public interface IChecksum
{
	CheckSum GetChecksumObject();

	List<IChecksum> GetSubChecksums();

	string GetChecksumName();
}
