/*
 * Draws a civilization's empire borders on the galaxy map and tints its star rings and warp gates
 * in the race colour. Star areas become circles (AddColonyEmpirePing), and neighbouring stars get
 * four-point bridges (JoinAdjacentEmpireZoneAreas); both are stored in clips. AddVoronoiEdges
 * turns each area's Voronoi cell into a polygon in subsets. RefreshRadarZones unions the circles,
 * cuts them to the widened union of the cells, and builds one OutlineRenderer per resulting path.
 * All polygon work uses integers: world x and z times CONVERT_PRECISION, divided back for
 * rendering. RefreshAll clears clips, areas and outlines first, and LateUpdate fades the border
 * alpha with camera zoom.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using BenTools.Data;
using BenTools.Mathematics;
using ClipperLib;
using UnityEngine;
using Backend.Galaxy;
using Backend.Civilizations;
using Backend.Settlements;

using Polygons = System.Collections.Generic.List<System.Collections.Generic.List<ClipperLib.IntPoint>>;
using Point = System.Drawing.Point;
using Color = UnityEngine.Color;

/// <summary>
/// AssignCivilization must run before RefreshAll or LateUpdate, since both read focusedCivilization
/// without a null check.
/// </summary>
public class EmpireZone : MonoBehaviour
{
    /// <summary>
    /// Scale between world units and Clipper's integer coordinates: a world x of 12.3456 becomes
    /// 12345 after the multiply and int truncation, so detail below 0.001 units is lost.
    /// </summary>
    private const float CONVERT_PRECISION = 1000;

    public GalaxyVisualSettings setup;
    public Material zoneMaterial;
    public bool debugNoMerge;

    public float lineOffset;
    private GalaxyCamera galaxyCamera;

    /// <summary>
    /// Copy of zoneMaterial made in Awake, so tinting one empire's border does not change the
    /// shared asset or other empires.
    /// </summary>
    private Material instancedZoneMaterial;

    /// <summary>
    /// Alpha the border fades toward, chosen each frame from camera zoom.
    /// </summary>
    private float targetAlpha;
    /// <summary>
    /// Alpha last written to the material; each fade step starts from it.
    /// </summary>
    private float savedAlpha;

    private Civilization focusedCivilization;
    private bool knowPlanetActive;
    private Clipper clipper = new Clipper();
    /// <summary>
    /// Circles and neighbour bridges in scaled integer coordinates, unioned into the outer limit of
    /// the border.
    /// </summary>
    private List<List<IntPoint>> clips = new List<List<IntPoint>>();

    /// <summary>
    /// Voronoi cell polygons, rebuilt by AddVoronoiEdges; widened and used to cut the circle union.
    /// </summary>
    private List<List<IntPoint>> subsets = new List<List<IntPoint>>();

    //Radar zones
    List<OutlineRenderer> zones = new List<OutlineRenderer>();

    /// <summary>
    /// One entry per star added through AddToEmpireArea; read for positions and radii by the
    /// Voronoi and bridge steps.
    /// </summary>
    List<Area> areas = new List<Area>();
    /// <summary>
    /// Vertices of every outline built by the last successful RefreshRadarZones.
    /// </summary>
    List<Vector3> dots = new List<Vector3>();
    public List<Area> Areas
    {
        get { return areas; }
    }
 
    public void AssignCivilization(Civilization civ)
    {
        focusedCivilization = civ;
        gameObject.name = "EmpireZone " + civ.Name + "(" + civ.race.Name + ")"; 
    }
    
    /// <summary>
    /// Disabling the component stops Unity from calling LateUpdate, which would otherwise read the
    /// missing settings or camera.
    /// </summary>
    public virtual void Awake()
    {
        if (setup == null)
        {
            Debug.LogWarning("GalaxyVisualSettings not defined for RadarZone. Disabling.");
            enabled = false;
            return;
        }

        if (setup.empireBorderDisabled)
        {
            enabled = false;
            return;
        }
        galaxyCamera = GameStage.Ref.GetStage<StageGalaxyView>().galaxyCameraController;

        instancedZoneMaterial = new Material(zoneMaterial);
    }

    public void RefreshAll()
    {
        clips.Clear();
        foreach (OutlineRenderer or in zones)
        {
            Destroy(or.gameObject);
        }
        zones.Clear();
        areas.Clear();

        var stageGalaxy = GameStage.Ref.GetStage<StageGalaxyView>();
        Civilization playerCiv = Backend.Core.Client.GetUniverse().GetLocalPlayerCivilization();
        // Stays false here, so the early return depends on showTheirBorder alone.
        bool usingRadarFilter = false;

        bool showTheirBorder = (playerCiv.HasRelationshipWith(focusedCivilization) || playerCiv == focusedCivilization) && focusedCivilization.IsAlive;
        if (!showTheirBorder && !usingRadarFilter)
            return;
        
        // full ring for claimed stars
        foreach (Star s in focusedCivilization.claimedStars)
        {
            // Claimed stars go first: SetFullEmpireRing sets their arc index to -1, which makes
            // the development loop below skip them instead of drawing arcs over a full ring.
            StarIcon sv = stageGalaxy.stars[s.ID];
            SetFullEmpireRing(stageGalaxy, s, sv);
        }

        // trunks (arcs) on stars for the warpgate of every claimed development
        foreach (NodeDevelopment nodeDevelopment in focusedCivilization.developments)
        {
            // Only developments whose placement this civilization still claims get a gate colour
            // and arc.
            if (!nodeDevelopment.Placement.ClaimedBy(focusedCivilization))
                continue;

            WarpGateVisual warpGateVisual = stageGalaxy.warpGates[nodeDevelopment.Placement.ID];
            if (warpGateVisual == null) continue;
            
            Color color = Utils.IntToColor(focusedCivilization.race.color);
            warpGateVisual.color = color;

            Star starDestination = warpGateVisual.WarpgateSource.GetStar();
            int starIDdestination = starDestination.ID;
            if (!stageGalaxy.stars.ContainsKey(starIDdestination)) continue;
            StarIcon starIconDestination = stageGalaxy.stars[starIDdestination];
            if (starIconDestination.empireRingArcIndex == -1) continue;
            Vector3 directionVector = starIconDestination.gameObject.transform.position - warpGateVisual.gameObject.transform.position;
            // Angle of the gate-to-star direction with x negated; a direction of (-1, 0, 0) gives
            // atan2(0, 1) = 0.
            float arcOffsetAngle = Mathf.Atan2(directionVector.z, -directionVector.x);
            float arcSegment = starIconDestination.CalculateWarpgateAngle();

            // Post-increment: the current index is the arc slot used, and the next gate aimed at
            // this star gets the following slot.
            starIconDestination.SetEmpireRing(starIconDestination.empireRingArcIndex++, warpGateVisual.color, arcOffsetAngle, arcSegment);
        }
    }   

    /// <summary>
    /// Colours each existing warp gate icon of the star, then switches the ring shader to full mode
    /// with the race colour in _ArcA's rgb and 0 in its w.
    /// </summary>
    private void SetFullEmpireRing(StageGalaxyView galaxyView, Star s, StarIcon sv)
    {
        foreach (var gate in s.GetWarpgates())
        {
            var warpgateIcon = galaxyView.warpGates[gate.ID];
            if (warpgateIcon != null)
                warpgateIcon.color = Utils.IntToColor(focusedCivilization.race.color);
        }

        var renderer = sv.empireRing.GetComponent<Renderer>();
        sv.empireRingArcIndex = -1;
        renderer.material.SetFloat("_Full", 1f);
        var color = Utils.IntToColor(focusedCivilization.race.color);
        renderer.material.SetVector("_ArcA", new Vector4(color.r, color.g, color.b, 0f));
    }

    void LateUpdate()
    {
        // Zoomed out past empireBorderZoomDist shows borders at the default alpha; at or below it
        // they fade to zero.
        if (galaxyCamera.zoom > setup.empireBorderZoomDist)
        {
            targetAlpha = setup.empireBorderDefaultAlpha;
        }
        else if (galaxyCamera.zoom <= setup.empireBorderZoomDist)
        {
            targetAlpha = 0;
        }

        if (knowPlanetActive)
        {
            knowPlanetActive = false;
            // With current and target both savedAlpha, SmoothDamp returns that value, so this
            // frame rewrites the same alpha and skips the fade.
            SetEmpireBorderColor(Mathf.SmoothDamp(savedAlpha, savedAlpha, ref blendSpeed, 0));
            return;
        }

        if(targetAlpha != savedAlpha)
        {
            // Steps the fade each frame while the two floats differ, over empireBorderBlendTime.
            SetEmpireBorderColor(Mathf.SmoothDamp(savedAlpha, targetAlpha, ref blendSpeed, setup.empireBorderBlendTime));
        }
    }

    /// <summary>
    /// SmoothDamp velocity kept between frames so successive steps form one smooth fade.
    /// </summary>
    private float blendSpeed;
    void SetEmpireBorderColor(float alpha)
    {
        Color zoneColor = Utils.IntToColor(focusedCivilization.race.color);
        zoneColor.a = alpha;
        instancedZoneMaterial.SetColor("_TintColor", zoneColor);
        savedAlpha = alpha;
    }
    
    /// <summary>
    /// Adds a four-point polygon to clips between each pair of areas on different stars that are
    /// neighbours, so their circles join in the union.
    /// </summary>
    void JoinAdjacentEmpireZoneAreas()
    {
        for (int ai1 = 0; ai1 < areas.Count; ai1++)
        {
            Area a1 = areas[ai1];
            for (int ai2 = ai1 + 1; ai2 < areas.Count; ai2++)
            {
                
                Area a2 = areas[ai2];

                if (a1.star == a2.star)
                    continue;

                // Pairs whose second star is a black hole get no bridge.
                bool bh = a2.star.StarData.obj.IsBlackHole();
                if (bh)
                    continue;

                var nStars = a1.star.StarData.obj.GetNeighbouringStars(null);
                foreach (Star s in nStars)
                {
                    if (s.ID == a2.star.StarData.obj.ID)
                    {
                        var tp = TrapezoidBuilder.Calculate(a1.Pos, a2.Pos, a1.influence, a2.influence);

                        List<Point> points = new List<Point>();
                        // Points from TrapezoidBuilder, listed C1A, C1B, C2B, C2A, each x and z
                        // scaled by CONVERT_PRECISION.
                        points.Add(new Point((int)(tp.tangentC1A.x * CONVERT_PRECISION), (int)(tp.tangentC1A.z * CONVERT_PRECISION)));
                        points.Add(new Point((int)(tp.tangentC1B.x * CONVERT_PRECISION), (int)(tp.tangentC1B.z * CONVERT_PRECISION)));
                        points.Add(new Point((int)(tp.tangentC2B.x * CONVERT_PRECISION), (int)(tp.tangentC2B.z * CONVERT_PRECISION)));
                        points.Add(new Point((int)(tp.tangentC2A.x * CONVERT_PRECISION), (int)(tp.tangentC2A.z * CONVERT_PRECISION)));

                        var subsetClip = BuildPolygonClip(points);
                        clips.Add(subsetClip);
                        // One bridge per pair even if the neighbour list repeats the star.
                        break;
                    }
                }
            }  
        }    
    }

    /// <summary>
    /// Uses the same default influence for the area and its circle, so bridge and circle radii
    /// match.
    /// </summary>
    private void AddToEmpireArea(StarIcon sv)
    {
        areas.Add(new Area(sv, setup.defaultEmpireInfluence));
        AddColonyEmpirePing(sv.transform.position, setup.defaultEmpireInfluence);
    }
    
    /// <summary>
    /// Sites are matched by comparing each area's x and z with an edge's LeftData or RightData, so
    /// the edges must come from a diagram built on exactly those positions.
    /// </summary>
    public void AddVoronoiEdges(BenTools.Data.HashSet<VoronoiEdge> edges)
    {
        subsets.Clear();
        foreach (Area a in areas)
        {
            Vector v = new Vector(2);
            v[0] = a.Pos.x; v[1] = a.Pos.z;
            List<VoronoiEdge> subsetEdges = new List<VoronoiEdge>();
            foreach (VoronoiEdge edge in edges)
            {
                if (edge.LeftData.Equals(v) || edge.RightData.Equals(v))
                {
                    subsetEdges.Add(edge);
                }
            }
            
            if (subsetEdges.Count == 0)
                continue;

            // The orientation flag only matters with a single edge, where edge 0 is also the last
            // edge the walk starts from.
            List<Point> subsetPoints = GetPoligonVertsFromVoronoiEdges(subsetEdges, subsetEdges[0].RightData.Equals(v));
            
            // Fewer than three points cannot enclose an area, so the cell is dropped.
            if (subsetPoints.Count > 2)
            {
                var subsetClip = BuildPolygonClip(subsetPoints);
                subsets.Add(subsetClip);
            }
        }
    }
    
    /// <summary>
    /// Expects points already scaled by CONVERT_PRECISION and only truncates them, so the flatten
    /// tolerance here is in scaled units, unlike AddColonyEmpirePing.
    /// </summary>
    private List<IntPoint> BuildPolygonClip(List<Point> verts)
    {
        GraphicsPath gm = new GraphicsPath();

        gm.Reset();
        gm.AddPolygon(verts.ToArray());

        gm.Flatten(new Matrix(), setup.empireBorderPrecision);
        List<IntPoint> clip = new List<IntPoint>(gm.PathPoints.Length);
        foreach (PointF p in gm.PathPoints)
        {
            clip.Add(new IntPoint((int)p.X, (int)p.Y));
        }
        return clip;
    }

    /// <summary>
    /// Walks a cell's edges end to end: starts at the last edge's B point, then repeatedly takes
    /// the remaining edge touching the open vertex and appends its far point. Removes edges from
    /// the caller's list.
    /// </summary>
    List<Point> GetPoligonVertsFromVoronoiEdges(List<VoronoiEdge> edges, bool rightOriented = true)
    {
        List<Point> points = new List<Point>();

        VoronoiEdge voronoiEdge = edges[edges.Count - 1];
        edges.Remove(voronoiEdge);        
        Vector3 point = Utils.VoronoiEdgePointBToVector3(voronoiEdge);
        points.Add(new Point((int)(point.x * CONVERT_PRECISION), (int)(point.z * CONVERT_PRECISION)));

        Vector lastPoint = voronoiEdge.VVertexA;

        // A single edge becomes a rectangle beside it. With rightOriented, B at the origin and off
        // = (1, 0) in x/z give corners (0,0), (0,-1000), (-2000,-1000), (-2000,0); the other
        // branch gives (0,0), (-2000,0), (-2000,1000), (0,1000).
        if (edges.Count == 0)
        {
            Vector3 f = Utils.VoronoiEdgePointAToVector3(voronoiEdge);
            Vector3 off = point - f;

            if (rightOriented)
            {
                points.Add(new Point(points[0].X + (int)(off.z * CONVERT_PRECISION), points[0].Y + (int)(-off.x * CONVERT_PRECISION)));
                points.Add(new Point(points[1].X + (int)(-off.x * CONVERT_PRECISION * 2), points[1].Y + (int)(-off.z * CONVERT_PRECISION * 2)));
                points.Add(new Point(points[2].X + (int)(-off.z * CONVERT_PRECISION), points[2].Y + (int)(off.x * CONVERT_PRECISION)));
            }
            else
            {
                points.Add(new Point(points[0].X + (int)(-off.x * CONVERT_PRECISION * 2), points[0].Y + (int)(-off.z * CONVERT_PRECISION * 2)));
                points.Add(new Point(points[1].X + (int)(-off.z * CONVERT_PRECISION), points[1].Y + (int)(off.x * CONVERT_PRECISION)));
                points.Add(new Point(points[2].X + (int)(off.x * CONVERT_PRECISION * 2), points[2].Y + (int)(off.z * CONVERT_PRECISION * 2)));
            }
        }
        
        while(edges.Count > 0)
        {
            voronoiEdge = FindNextEdge(lastPoint, edges);
            edges.Remove(voronoiEdge);
          
            lastPoint = AddNextPolygonPoint(points, voronoiEdge, lastPoint);
            // An infinite vertex means the edge leaves the diagram; the same edge is passed again
            // with that vertex, adding one more point.
            if (double.IsInfinity(lastPoint[0]))
            {
                AddNextPolygonPoint(points, voronoiEdge, lastPoint);
            }
        }
        return points;
    }

    /// <summary>
    /// Appends the scaled x/z of the endpoint matching nextEdgeVertex and returns the opposite
    /// vertex for the next lookup; when neither matches, the origin is appended and the vertex
    /// returned unchanged.
    /// </summary>
    private static BenTools.Mathematics.Vector AddNextPolygonPoint(List<System.Drawing.Point> points, BenTools.Mathematics.VoronoiEdge currentEdge, BenTools.Mathematics.Vector nextEdgeVertex)
    {
        Vector3 nextPos = Vector3.zero;
        if (currentEdge.VVertexB == nextEdgeVertex)
        {
            nextPos = Utils.VoronoiEdgePointBToVector3(currentEdge);
            nextEdgeVertex = currentEdge.VVertexA;
        }
        else if (currentEdge.VVertexA == nextEdgeVertex)
        {
            nextPos = Utils.VoronoiEdgePointAToVector3(currentEdge);
            nextEdgeVertex = currentEdge.VVertexB;
        }
        points.Add(new System.Drawing.Point((int)(nextPos.x * CONVERT_PRECISION), (int)(nextPos.z * CONVERT_PRECISION)));

        return nextEdgeVertex;
    }

    /// <summary>
    /// Returns the first edge with either vertex equal to subject, or null when none touches it.
    /// </summary>
    private VoronoiEdge FindNextEdge(Vector subject, List<VoronoiEdge> edges)
    {
        foreach (VoronoiEdge edge in edges)
        {
            if (edge.VVertexA.Equals(subject) || edge.VVertexB.Equals(subject))
            {
                return edge;
            }
        }
        return null;
    }

    /// <summary>
    /// Flattens a circle of radius range around pos in the x/z plane, tolerance in world units,
    /// then scales it; range 2 at (10, y, 5) spans x 8..12, z 3..7, and (12, 5) becomes (12000,
    /// 5000). The final two flattened points are not copied.
    /// </summary>
    private void AddColonyEmpirePing(Vector3 pos, float range)
    {
        GraphicsPath gm = new GraphicsPath();

        gm.Reset();
        gm.AddEllipse(pos.x - range, pos.z - range, range * 2, range * 2);

        gm.Flatten(new Matrix(), setup.empireBorderPrecision);
        List<IntPoint> clip = new List<IntPoint>(gm.PathPoints.Length);
        for (int i = 0; i < gm.PathPoints.Length - 2; i++)
        {
            PointF p = gm.PathPoints[i];
            clip.Add(new IntPoint((int)(p.X * CONVERT_PRECISION), (int)(p.Y * CONVERT_PRECISION)));
        }
        clips.Add(clip);
    }

    /// <summary>
    /// Does not destroy earlier outlines, so RefreshAll must clear them, and clips and subsets must
    /// be filled, before this runs.
    /// </summary>
    public void RefreshRadarZones()
    {
        bool clipperComplete = false;

        List<List<IntPoint>> merged = new List<List<IntPoint>>();
        Polygons cl = new Polygons();

        Polygons res = new Polygons();
        Polygons resRings = new Polygons();
        
        clipper.Clear();
        clipper.AddPaths(clips, PolyType.ptSubject, true);        
        // Nonzero fill merges overlapping paths regardless of winding.
        clipper.Execute(ClipType.ctUnion, resRings, PolyFillType.pftNonZero, PolyFillType.pftNonZero);

        if(subsets.Count > 0)
        {
            clipper.Clear();
            clipper.AddPaths(subsets, PolyType.ptSubject, true);
            clipper.Execute(ClipType.ctUnion, res, PolyFillType.pftNonZero, PolyFillType.pftNonZero);
            

            // Round joins widen the cells by empireBorderWidth in scaled units, so 500 widens by
            // 0.5 world units; 2 is the miter limit and 0.25 the arc tolerance.
            ClipperOffset co = new ClipperOffset(2, 0.25);
            co.AddPaths(res, JoinType.jtRound, EndType.etClosedPolygon);
            co.Execute(ref merged, setup.empireBorderWidth);

            clipper.Clear();
            clipper.AddPaths(resRings, PolyType.ptClip, true);
            clipper.AddPaths(merged, PolyType.ptSubject, true);
            
            cl.Clear();
            // Keeps only circle area inside the widened cells; the return value decides whether
            // outlines are built.
            clipperComplete = clipper.Execute(ClipType.ctIntersection, cl, PolyFillType.pftNonZero, PolyFillType.pftNonZero);
        }
        else
        {
            cl = resRings;
            clipperComplete = true;
        }

        // Draws every raw circle, bridge and cell instead of the merged result.
        if (debugNoMerge)
        {
            cl.Clear();
            cl.AddRange(clips);
            cl.AddRange(subsets);            
        }

        if (clipperComplete == true)
        {
            dots.Clear();
            for(int c = 0; c < cl.Count; c++)
            {
                List<IntPoint> path = cl[c];
                List<Vector3> vertices = new List<Vector3>();
                int prev = 0;
                for(int x = 0; x < path.Count; x++)
                {
                    prev = vertices.Count;
                    Vector3 vec = new Vector3(path[x].X / CONVERT_PRECISION, 0, path[x].Y / CONVERT_PRECISION);
                    // Once two points are kept, a point within 0.1 world units of the last is
                    // dropped: after (0,0,0) and (1,0,0), (1.05,0,0) is skipped.
                    if(prev >= 2)
                    {  
                        if ((vec - vertices[prev - 1]).magnitude <= 0.1f)
                        {
                            continue;
                        }
                    }
                    vertices.Add(vec);
                }

                GameObject go = new GameObject("RadarZone" + c);
                go.transform.parent = this.transform;
                go.transform.position = Vector3.zero;
                OutlineRenderer r = go.AddComponent<OutlineRenderer>();
                // All outlines share the instanced material, so one tint change in LateUpdate
                // reaches them together.
                r.SharedMaterial = instancedZoneMaterial;
                r.Build(vertices, setup.empireBorderWidth, lineOffset, true, 0);
                dots.AddRange(vertices);
                zones.Add(r); 
            }
                
        }
    }

    /// <summary>
    /// Star icon plus influence radius; Pos reads the icon's current transform.
    /// </summary>
    public class Area {
        public StarIcon star;
        public float influence;

        public Area(StarIcon star, float influence)
        {
            this.star = star;
            this.influence = influence;
        }

        public Vector3 Pos
        {
            get { return star.transform.position; }
        }
    }
}
