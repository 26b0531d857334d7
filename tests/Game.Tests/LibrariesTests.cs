using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BenTools.Mathematics;
using ClipperLib;
using QiHe.Yaml.Grammar;
using Xunit;

public class LibrariesTests
{
	private static YamlDocument Parse(string text)
	{
		bool valid;
		YamlStream stream = new YamlParser().ParseYamlStream(new TextInput(text), out valid);
		Assert.True(valid);
		return stream.Documents[0];
	}

	private static string DataFile(string path, [CallerFilePath] string here = "")
	{
		return File.ReadAllText(Path.Combine(Path.GetDirectoryName(here), "../../data", path));
	}

	[Fact]
	public void YamlDataFileGivesAnchoredMappingOfItems()
	{
		YamlDocument document = Parse(DataFile("Resources/GameplayData/Difficulties.yaml"));

		var mappings = new Mapping[document.AnchoredItems.Values.Count];
		document.AnchoredItems.Values.CopyTo(mappings, 0);
		Assert.Equal("Backend.Core.Difficulty", Assert.Single(mappings).Property.Anchor);
		var items = (Sequence)mappings[0].Entries.Single(e => ((Scalar)e.Key).Text == "items").Value;
		Assert.Equal(new[] { "difficulty_easy", "difficulty_average", "difficulty_hard" },
			items.Entries.Select(i => ((Mapping)i).Entries[0].Value.ToString()));
		Assert.Equal("-0.2", ((Mapping)items.Entries[0]).Entries[2].Value.ToString());
	}

	[Fact]
	public void YamlKeepsRepeatedKeysInOrderAndResolvesAliases()
	{
		YamlDocument document = Parse("First: &A.One\n  key: x\n  key: \"y z\"\nSecond: &B.Two\n  list: [1, 2]\n  same: *A.One\n");

		Assert.Equal(new[] { "A.One", "B.Two" }, document.AnchoredItems.Keys);
		Mapping first = (Mapping)document.AnchoredItems["A.One"];
		Assert.Equal(new[] { "x", "y z" }, first.Entries.Select(e => ((Scalar)e.Value).Text));
		Mapping second = (Mapping)document.AnchoredItems["B.Two"];
		Assert.Equal(new[] { "1", "2" }, ((Sequence)second.Entries[0].Value).Entries.Select(e => e.ToString()));
		Assert.Same(first, second.Entries[1].Value);
	}

	[Fact]
	public void YamlReportsInvalidText()
	{
		bool valid;
		new YamlParser().ParseYamlStream(new TextInput("a: [1, 2\nb: *missing"), out valid);
		Assert.False(valid);
	}

	[Fact]
	public void Lz4RoundTrip()
	{
		byte[] data = Enumerable.Range(0, 5000).Select(i => (byte)(i % 7 + i / 1000)).ToArray();
		byte[] packed = LZ4s.LZ4Codec.Encode32HC(data, 0, data.Length);
		Assert.True(packed.Length < data.Length / 4);
		Assert.Equal(data, LZ4s.LZ4Codec.Decode32(packed, 0, packed.Length, data.Length));

		byte[] output = new byte[data.Length];
		Assert.Equal(data.Length, LZ4s.LZ4Codec.Decode32(packed, 0, packed.Length, output, 0, data.Length, true));
		Assert.Equal(data, output);
		Assert.NotEqual(data.Length, LZ4s.LZ4Codec.Decode32(packed, 0, packed.Length / 2, output, 0, data.Length, true));
	}

	private static List<IntPoint> Square(int x, int y, int size)
	{
		return new List<IntPoint> { new IntPoint(x, y), new IntPoint(x + size, y), new IntPoint(x + size, y + size), new IntPoint(x, y + size) };
	}

	[Fact]
	public void ClipperUnionIntersectionAndOffset()
	{
		var clipper = new Clipper();
		var union = new List<List<IntPoint>>();
		clipper.AddPaths(new List<List<IntPoint>> { Square(0, 0, 10), Square(5, 5, 10), Square(100, 100, 1) }, PolyType.ptSubject, true);
		Assert.True(clipper.Execute(ClipType.ctUnion, union, PolyFillType.pftNonZero, PolyFillType.pftNonZero));
		Assert.Equal(2, union.Count);
		Assert.Equal(8, union.Single(p => p.Count > 4).Count);

		clipper.Clear();
		var cut = new List<List<IntPoint>>();
		clipper.AddPaths(new List<List<IntPoint>> { Square(0, 0, 10) }, PolyType.ptSubject, true);
		clipper.AddPaths(new List<List<IntPoint>> { Square(5, 5, 10) }, PolyType.ptClip, true);
		clipper.Execute(ClipType.ctIntersection, cut, PolyFillType.pftNonZero, PolyFillType.pftNonZero);
		Assert.Equal(new long[] { 5, 10 }, new[] { cut.Single().Min(p => p.X), cut.Single().Max(p => p.Y) });

		var grown = new List<List<IntPoint>>();
		var offset = new ClipperOffset(2, 0.25);
		offset.AddPaths(new List<List<IntPoint>> { Square(0, 0, 100) }, JoinType.jtRound, EndType.etClosedPolygon);
		offset.Execute(ref grown, 10);
		List<IntPoint> ring = grown.Single();
		Assert.Equal(new long[] { -10, 110, -10, 110 }, new[] { ring.Min(p => p.X), ring.Max(p => p.X), ring.Min(p => p.Y), ring.Max(p => p.Y) });
		Assert.True(ring.Count > 8);
	}

	[Fact]
	public void VoronoiOfThreePointsIsThreeRaysFromTheCircumcentre()
	{
		var a = new Vector(0, 0);
		var b = new Vector(2, 0);
		var c = new Vector(0, 2);
		List<VoronoiEdge> edges = Fortune.ComputeVoronoiGraph(new[] { a, b, c, new Vector(0, 0) }).Edges.ToList();

		Assert.Equal(3, edges.Count);
		Vector centre = edges[0].VVertexA;
		Assert.Equal(new Vector(1, 1), centre);
		Assert.All(edges, e => Assert.Same(centre, e.VVertexA));
		Assert.All(edges, e => Assert.True(double.IsPositiveInfinity(e.Length) && double.IsInfinity(e.VVertexB[0])));

		VoronoiEdge bottom = edges.Single(e => new[] { e.LeftData, e.RightData }.Contains(a) && new[] { e.LeftData, e.RightData }.Contains(b));
		Assert.Equal(new Vector(0, -1), bottom.DirectionVector);
		Assert.Equal(a, bottom.RightData);
		Vector site = new Vector(2);
		site[0] = 2;
		Assert.True(bottom.LeftData.Equals(site));
	}

	[Fact]
	public void VoronoiOfASquareHasFourRaysAndOfTwoPointsOneLine()
	{
		var square = Fortune.ComputeVoronoiGraph(new[] { new Vector(0, 0), new Vector(4, 0), new Vector(4, 4), new Vector(0, 4) }).Edges;
		Assert.Equal(4, square.Count);
		Assert.All(square, e => Assert.Equal(new Vector(2, 2), e.VVertexA));

		VoronoiEdge line = Fortune.ComputeVoronoiGraph(new[] { new Vector(0, 0), new Vector(4, 2) }).Edges.Single();
		Assert.True(double.IsInfinity(line.VVertexA[0]) && double.IsInfinity(line.VVertexB[0]));
		Assert.Equal(new Vector(2, 1), line.FixedPoint);

		var row = Fortune.ComputeVoronoiGraph(new[] { new Vector(0, 0), new Vector(1, 0), new Vector(2, 0) }).Edges;
		Assert.Equal(new[] { 0.5, 1.5 }, row.Select(e => e.FixedPoint[0]).OrderBy(x => x));
	}
}
