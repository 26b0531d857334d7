/*
 * Turns a fleet's list of navigation nodes and per-node turn counts into a polyline of world
 * points (fullPath), one marker point per turn (etaPath), and one EtaNodeSegments record per hop
 * giving that hop's point range and turns. Setup must supply the owner and parking provider before
 * CreateFullPath, which clears the old path and calls BuildPath. BuildPath chooses a shape for
 * each hop, and BuildSegments, GetCtrPoint and BuildETAPoints fill the lists. GetPathSnapShot then
 * maps a progress value to a point and heading, with the whole part as hop index and the fraction
 * as position inside the hop. It stores that progress for GetFullETA, Dot and the next rebuild.
 */
using System.Collections.Generic;
using Backend.Core;
using Backend.Galaxy;
using UnityEngine;
using Backend.Civilizations;

public class PathBuilder
{
    public bool isGalaxyView;
    /// <summary>
    /// Extra clearance added to each obstacle's x scale when GetCtrPoint places detour candidates.
    /// </summary>
    public float deviationRadio = 1f;               
    public float obstacleRadio = 1f;
    /// <summary>
    /// Point count per turn of travel for the curved and gate pieces; also the stride used when
    /// sampling turn markers.
    /// </summary>
    public int numberOfSegments = 20;               
    List<EtaNodeSegments> segments = new List<EtaNodeSegments>();
    List<Vector3> fullPath = new List<Vector3>();
    List<Vector3> etaPath = new List<Vector3>();
    /// <summary>
    /// Progress stored by GetPathSnapShot, with segmentIdx the hop, segmentStep the fraction
    /// through it and drawStep the fullPath index reached. The initial -1 makes GetFullETA count
    /// every hop in full.
    /// </summary>
    int segmentIdx = -1;

    Civilization owner;
    float segmentStep;
    int drawStep;
    /// <summary>
    /// Whether the fleet is in its final turn; CheckLastETA derives it from the previous path,
    /// BuildPath can raise it, and Reset clears it.
    /// </summary>
    bool isLastETA = false;
    NavigationNode destinyNode;
    IParkingProvider parkingProvider;

    public PathBuilder() { }

    public void Setup(Civilization c, IParkingProvider parkingProvider, bool isGalaxyView = false)
    {
        this.owner = c;
        this.parkingProvider = parkingProvider;
        this.isGalaxyView = isGalaxyView;
    }

    public IParkingProvider ParkingProvider { get { return parkingProvider; } }
    public List<Vector3> FullPathPosition { get { return fullPath; } }
    public List<Vector3> ETAPathPosition { get { return etaPath; } }

    /// <summary>
    /// Sums the remaining turns: hops before segmentIdx add nothing, the current hop adds its
    /// unused fraction rounded up, and later hops add all their turns. With hops of 3 and 2 turns,
    /// segmentIdx 0 and segmentStep 0.5, that is ceil(1.5)=2 plus 2, so 4.
    /// </summary>
    public int GetFullETA()
    {
        int eta = 0;
        int idx = 0;
        foreach (EtaNodeSegments nodeSeg in segments)
        {
            if (segmentIdx == idx)
            {
                eta += Mathf.CeilToInt(nodeSeg.Etas * (1-segmentStep));
            }
            else if (segmentIdx < idx)
            {
                eta += nodeSeg.Etas;
            }
            idx++;
        }
        return eta;
    }
    public int SegmentDataCount { get { return segments.Count; } }
    public EtaNodeSegments GetSegmentData(int index)
    {
        if (index >= segments.Count || index < 0)
        {
            Debug.LogWarning("Ops!! index param to get segment data it's out of range!!! Returning null.");
            // Callers must handle null for any index outside 0 to SegmentDataCount-1.
            return null;
        }
        
        return segments[index];
    }

    public bool HasCourseStablished () {
        return FullPathPosition.Count > 0;
    }

    public struct SnapData {
        public Vector3 pathPosition;
        public Vector3 pathDirection;

        /// <summary>
        /// A point one unit ahead along the heading, since GetPathSnapShot either normalizes
        /// pathDirection or leaves it zero.
        /// </summary>
        public Vector3 LookAt
        {
            get
            {
                return pathPosition + pathDirection;
            }
        }
    }

    public SnapData GetPathSnapShot(float advanceFactor)
    {
        return GetPathSnapShot(advanceFactor, true);
    }
    /// <summary>
    /// updatePath false reads a point without moving the stored progress.
    /// </summary>
    public SnapData GetPathSnapShot(float advanceFactor, bool updatePath)
    {
        SnapData data = new SnapData();
        if (advanceFactor < 0 || (int)advanceFactor < 0)
        {
            // Negative progress, or a path too short to give a direction, yields a zeroed
            // SnapData.
            return data;
        }
        if (fullPath.Count <= 1)
        {
            return data;
        }

        int segIdx = (int)advanceFactor;
        // Past the last hop the fleet sits on the final point facing along the last step; this
        // branch records the end as progress whether or not updatePath is set.
        if (segIdx >= segments.Count)
        {
            int lastPos = Mathf.Max(0, fullPath.Count-1);
            data.pathPosition = fullPath[lastPos];
            data.pathDirection = (fullPath[lastPos] - fullPath[lastPos - 1]).normalized;

            segmentIdx = segIdx;
            segmentStep = 1.0f;
            drawStep = fullPath.Count;
            return data;
        }
        EtaNodeSegments nodeSeg = segments[segIdx];

        float advInSeg = advanceFactor - segIdx;

        // The fraction scales the hop's point count: for advanceFactor 1.25 on a hop over points
        // 20 to 39, segIdxSum is 20*0.25+20=25.
        int segmentCount = nodeSeg.end - nodeSeg.start + 1;
        float segIdxSum = segmentCount * advInSeg + nodeSeg.start;

        int currIdx = (int)segIdxSum;
        if (currIdx >= fullPath.Count)
        {
            Debug.LogWarning("Mmm! some correction was done, sending fleet to last position!!!");
            currIdx = fullPath.Count - 1;
        }


        // The leftover fraction blends toward the next point; at the last point the position stays
        // there.
        float tInterpolation = segIdxSum - currIdx;
        if (tInterpolation > 0)
        {
            if (currIdx + 1 >= fullPath.Count)
            {
                data.pathPosition = fullPath[fullPath.Count-1];
            }
            else
            {
                data.pathPosition = Vector3.Lerp(fullPath[currIdx], fullPath[currIdx + 1], tInterpolation);
            }
        }
        else
        {
            data.pathPosition = fullPath[currIdx];
        }

        if (currIdx >= fullPath.Count - 1)
        {
            int lastPos = Mathf.Max(0, fullPath.Count - 1);

            data.pathPosition = fullPath[lastPos];
            data.pathDirection = (fullPath[lastPos] - fullPath[lastPos-1]).normalized;
        }
        else if (fullPath[currIdx + 1] == fullPath[currIdx] && currIdx + 1 < fullPath.Count - 1)
        {
            data.pathDirection = (fullPath[currIdx + 2] - fullPath[currIdx + 1]).normalized;
        }
        else
        {
            data.pathDirection = (fullPath[currIdx + 1] - fullPath[currIdx]).normalized;
        }

        if (updatePath)
        {
            // Stored progress feeds GetFullETA, Dot, CheckLastETA and the moveAfterSplit test in
            // BuildSegments.
            segmentIdx = segIdx;
            segmentStep = advInSeg;
            drawStep = currIdx;
        }

        return data;
    }

    /// <summary>
    /// all false only rewinds progress to the start of hop 0; all true also empties fullPath and
    /// etaPath and forgets the destination, while segments is left as is.
    /// </summary>
    public void Reset(bool all) {
        segmentIdx = 0;
        segmentStep = 0;
        isLastETA = false;
        
        if (all) {
            drawStep = 0;
            fullPath.Clear();
            etaPath.Clear();
            destinyNode = null;
        }
    }
    
    public int Step
    {
        get {
            return drawStep; 
        }
        set 
        {
            drawStep = value;
        }
    }

    /// <summary>
    /// Maps drawStep onto the turn markers with integer division: 60 points, 3 markers and drawStep
    /// 30 give 90/60-1=0, and drawStep 60 gives 2. -1 means no path or no marker reached yet.
    /// </summary>
    public int Dot
    {
        get
        {
            if (fullPath.Count == 0) {
                return -1;
            }

            int dot = (drawStep * etaPath.Count) / fullPath.Count - 1;
            return dot;
        }
    }

    public NavigationNode DestinyNode {
        get { return destinyNode; }
    }

    public void CreateFullPath(Vector3 currentPos, VisualFleet visualFleet)
    {
        // A fleet with one turn left counts as on its last ETA, which lets the final piece end at
        // its orbit slot.
        bool onLastETA = visualFleet.TravelRemainingETA == 1;
        CreateFullPath(currentPos, visualFleet.TravelPath, visualFleet.EstimatedTravelTimes, onLastETA, visualFleet.IsRedirecting());
    }
    public void CreateFullPath(Vector3 currentPos, List<NavigationNode> nodeData, Dictionary<NavigationNode, int> etaData, bool onLastETA=false, bool isRedirected=false)
    {
        StageGalaxyView sgv = GameStage.Ref.GetStage<StageGalaxyView>();
        if (sgv == null) {
            Debug.LogError("Ops!! Getting stage gives null!!, creation called before game created!!. Returning");
            return;
        }

        // Must run before drawStep and the lists are reset, because it reads the previous path to
        // decide isLastETA.
        CheckLastETA();

        drawStep = 0;
        if (fullPath == null || etaPath == null)
        {
            Debug.LogError("Ops!! Something happened with already created list!!! path not created. Returning");
            return;
        }
        if (owner == null)
        {
            Debug.LogWarning("Ops!!! Check SetCivilization call, owner it's null!! path not created. Returning");
            return;
        }
        if (nodeData == null || nodeData.Count <= 0)
        {
            Debug.LogWarning("Ops!!! Invalid parameter(nodeData). Returning");
            return;
        }

        fullPath.Clear();
        etaPath.Clear();
        segments.Clear();

        BuildPath(currentPos, nodeData, etaData, sgv, onLastETA, isRedirected);
        // Set from the last node even when BuildPath stopped early on a missing turn count.
        destinyNode = nodeData[nodeData.Count - 1];
    }

    private void CheckLastETA()
    {
        // The +1 on both counts avoids dividing by zero on an empty path. With 60 points, 3
        // markers and drawStep 40, dot is 160/61-1=1, which is at least 3-2, so the fleet counts
        // as in its last turn. A negative dot keeps the earlier value.
        int dot = (drawStep * (etaPath.Count + 1)) / (fullPath.Count + 1) - 1;
        if (dot >= 0)
        {
            isLastETA = dot >= etaPath.Count - 2;
        }
        // A non-empty previous path with at most one marker has a single turn, so that turn is the
        // last.
        if (!isLastETA && etaPath.Count <= 1 && fullPath.Count > 0)
        {
            isLastETA = true;
        }
    }

    private void BuildPath(Vector3 currentPos, List<NavigationNode> nodeData, Dictionary<NavigationNode,int> etaData, StageGalaxyView sgv, bool onLastETA = false, bool isRedirected = false) {
        int i = 0;
        // Starts true only for a single turn-count entry and is cleared as soon as any hop takes
        // more than one turn.
        bool singleJump = etaData.Keys.Count == 1;
        for (; i < nodeData.Count - 1; i++)
        {
            NavigationNode src = nodeData[i];
            NavigationNode dst = nodeData[i + 1];
            int eta = -1;
            // Turn counts are keyed by each hop's destination node; a missing one aborts and
            // leaves the hops built so far.
            if (!etaData.TryGetValue(dst, out eta))
            {
                Debug.LogError("Navigation Node it's not in the ETA list!!! ABORT");
                return;
            }
            if (eta > 1)
            {
                singleJump = false;
            }

            // In galaxy view a hop inside one system adds no points, only a record anchored at the
            // last point whose end equals its start, because its one turn entry is 0.
            if (isGalaxyView && src.Root == dst.Root)
            {
                int stayIdx = Mathf.Max(0, fullPath.Count - 1);
                segments.Add(new EtaNodeSegments(0, stayIdx, new List<int> { 0 }, dst));
            }
            else if (
                i == 0 &&
                src is Warpgate &&
                dst is Warpgate &&
                src.Root != dst.Root &&
                !isGalaxyView
                ||
                src is AntaranSpawnPortal
            )
            {
                // && binds tighter than ||, so this case covers a first hop between warpgates of
                // different roots in system view, or any hop leaving an AntaranSpawnPortal.
                int bStart = 0;
                int bEnd = numberOfSegments - 1;
                List<int> etas = new List<int>();

                Vector3 sp = currentPos;
                Vector3 bSrc = parkingProvider.GetNavNodeVisualPosition(src);
                Vector3 bDst = parkingProvider.GetNavNodeVisualPosition(dst);
                // parkingPos lies half a turn's share of the gate-to-gate line from the source and
                // landingPos one full share; with eta 4 they sit at 1/8 and 1/4 of the way.
                Vector3 parkingPos = bSrc + (bDst - bSrc) * 0.5f /eta;
                Vector3 landingPos = bSrc + (bDst - bSrc) / eta;

                // A curve from the fleet's position to the parking point, given the source gate
                // for both remaining points, then a straight piece to the landing point, cover the
                // first turn's share.
                Bezier.BuildCubic(fullPath, sp, parkingPos, bSrc, bSrc, numberOfSegments / 2);
                Bezier.BuildStraightCubic(fullPath, parkingPos, landingPos, numberOfSegments / 2);

                etas.Add(numberOfSegments);

                if (eta > 1)
                {
                    // The remaining eta-1 turns run straight on to the destination gate.
                    Bezier.BuildStraightCubic(fullPath, landingPos, bDst, numberOfSegments * (eta - 1));
                }

                BuildETAPoints(bStart, fullPath.Count - bStart - 1, eta);
                // AddSegmentContainer derives the record's end from eta and numberOfSegments,
                // starting at point 0.
                AddSegmentContainer(bStart, bEnd, eta, dst);
            }
            else
            {
                bool lastSegment = i == nodeData.Count - 2;

                // This hop's points begin right after those already built.
                int etaStart = fullPath.Count == 0?0:fullPath.Count;

                // isLastETA is only raised here and never cleared, so a last-turn state found by
                // CheckLastETA carries through.
                isLastETA |= (singleJump || lastSegment) && onLastETA;
                BuildSegments(currentPos, src, dst, eta, lastSegment, sgv, isRedirected);

                int fullEnd = fullPath.Count - 1;
                BuildETAPoints(etaStart, fullEnd, eta);
                AddSegmentContainer(etaStart, fullEnd, eta, dst);
            }
        }
    }

    private void BuildSegments(Vector3 currentPos, NavigationNode src, NavigationNode dst, int eta, bool isLastSegment, StageGalaxyView sgv, bool isRedirected = false) {
        // Only the final hop can get the last-turn treatment.
        bool isOnLastETA = isLastSegment && isLastETA;

        GameCore.Utils.Vec3 from = src.Root.Position;
        GameCore.Utils.Vec3 to = dst.Root.Position;
        
        bool getStarAlways = false;
        getStarAlways |= owner.IsOmniscient();

        Star dstStar = dst.GetStar();
        bool hideOrbitSrc = true;
        bool hideOrbitDst = true;

        if (owner.ID != Backend.Core.Client.GetLocalCivilizationID()) {            
            hideOrbitDst |= Client.GetLocalPlayerCivilization().IsStarKnown(dstStar);
        }

        // Source and destination sharing a root means a move between bodies of one system.
        bool planetMove = src.Root == dst.Root;

        Vector3 sourcePosition = Utils.Vec3ToInvVector3(from) * Universe.scale;
        Vector3 targetPosition = Utils.Vec3ToInvVector3(to) * Universe.scale;

        // hideOrbitSrc and hideOrbitDst start true and are only OR-ed, so in system view both
        // endpoints move from the roots to the nodes' own positions. The start becomes currentPos
        // instead for the first hop built, or when stored progress sits exactly at the start of a
        // later hop.
        if (!isGalaxyView) {
            if (hideOrbitSrc)
            {
                bool moveAfterSplit = ((segmentIdx > 0 && segmentStep == 0));
                bool nodeTravel = segments.Count == 0;
                if (nodeTravel || moveAfterSplit)
                {
                    sourcePosition = currentPos;
                }
                else
                {
                    sourcePosition = Utils.Vec3ToInvVector3(src.Position) * Universe.scale;
                }
            }

            if (hideOrbitDst || isLastSegment || isRedirected)
            {
                targetPosition = Utils.Vec3ToInvVector3(dst.Position) * Universe.scale;
            }
        }

        if (planetMove && !isGalaxyView)
        {
            // src is cast to CelestialBody for its radius, so a move inside one system expects a
            // celestial body as its source.
            float srcPlanetRadio = (src as CelestialBody).GetRadius();
            Vector3 sourceOrbit = Utils.Vec3ToInvVector3(src.Position) * Universe.scale;
            Vector3 targetOrbit = Utils.Vec3ToInvVector3(dst.Position) * Universe.scale;
            Vector3 srcPosition = parkingProvider.GetOrbitingPosition(owner, src);
            Vector3 dstPosition = parkingProvider.GetOrbitingPosition(owner, dst);
            // fixedOrbit is a point beside the source body, offset by (1,0,-0.5) times its radius,
            // from which GetCtrPoint searches for obstacles toward the destination body.
            Vector3 fixedOrbit = sourceOrbit + new Vector3(1, 0, -.5f) * srcPlanetRadio;
            Vector3 ctrPoint = GetCtrPoint(srcPosition, dstPosition, fixedOrbit, targetOrbit, sgv);
            Vector3 capturePoint = ctrPoint;

            // On the last turn the curve ends at the destination orbit slot and the capture point
            // is recomputed from the actual start. It falls back to ctrPoint if the new point
            // lands farther from the slot than the source slot is.
            if (isLastETA)
            {
                capturePoint = GetCtrPoint(sourcePosition, dstPosition, fixedOrbit, dstPosition, sgv);
                
                if (Vector3.Distance(capturePoint, dstPosition) > Vector3.Distance(srcPosition, dstPosition))
                {
                    capturePoint = ctrPoint;
                }
                
                targetPosition = dstPosition;
            }

            // A detour point farther from the destination slot than the source slot is rejected in
            // favour of a straight line.
            if (Vector3.Distance(ctrPoint, dstPosition) > Vector3.Distance(srcPosition, dstPosition))
            {
                Bezier.BuildStraightCubic(fullPath, sourcePosition, targetPosition, eta * numberOfSegments);
            }
            else
            {
                Bezier.BuildCubic(fullPath, sourcePosition, targetPosition, ctrPoint, capturePoint, eta * numberOfSegments);
            }

        }
        else
        {
            // Other hops are cut into eta equal straight pieces, each built with a count of 20; a
            // 30-unit line over 3 turns gives three 10-unit pieces.
            Vector3 delta = (targetPosition - sourcePosition) / eta;

            for (int i = 0; i < eta; i++)
            {
                targetPosition = delta + sourcePosition;
                bool isLastIteration = i == eta - 1;

                if (isLastIteration && isOnLastETA && !isGalaxyView)
                {
                    // In system view the last piece of the final turn ends at the destination
                    // orbit slot instead of the computed end.
                    targetPosition = parkingProvider.GetOrbitingPosition(owner, dst);
                }
                Bezier.BuildStraightCubic(fullPath, sourcePosition, targetPosition, 20);

                int last = fullPath.Count - 1;
                int prev = fullPath.Count - 2;

                // The next piece starts 0.01 past this end along the last step's direction, so
                // consecutive pieces do not share an identical point.
                sourcePosition = targetPosition + (fullPath[last] - fullPath[prev]).normalized * 0.01f;
            }

        }
    }

    private Vector3 GetCtrPoint(Vector3 srcOrbit, Vector3 dstOrbit, Vector3 fixOrbit, Vector3 dstPlanet, StageGalaxyView sgv)
    {
        float obstacleMaxRadius = this.obstacleRadio;

        // Obstacles are gathered along the line from fixOrbit to the destination body and visited
        // in reverse hit order; middle is returned when none applies.
        List<GameObject> obstacles = GetObstacles(fixOrbit, dstPlanet, obstacleMaxRadius);
        obstacles.Reverse();
        Vector3 middle = (srcOrbit + dstPlanet) * .5f;
        Vector3 closestPoint = middle;
        float sphereRadius = 0;
        List<Vector3> possiblePos = new List<Vector3>();
        for (int i = 0; i < obstacles.Count; i++)
        {
            Vector3 planetPos = obstacles[i].transform.position;
            planetPos.y = 0;

            // Bodies at the destination itself are not obstacles; the test is exact equality after
            // flattening y to 0.
            if (dstPlanet == planetPos || dstOrbit == planetPos)
            {
                continue;
            }

            sphereRadius = obstacles[i].transform.localScale.x;
            sphereRadius += deviationRadio;

            Vector3 dir = (planetPos - srcOrbit).normalized;
            // normDir is dir turned sideways in the XZ plane, so left and right sit on either side
            // of the obstacle at its x scale plus deviationRadio.
            Vector3 normDir = new Vector3(-dir.z, dir.y, dir.x).normalized;
            Vector3 perp = normDir * (sphereRadius);
            Vector3 left = planetPos - perp;
            Vector3 right = planetPos + perp;

            possiblePos.Add(left);
            possiblePos.Add(right);

            Vector3 rgtPos = dstPlanet + new Vector3(0.5f, 0, -0.5f);

            // rightDist measures left and leftDist measures right, so each choice below takes
            // whichever candidate is nearer fixOrbit.
            float rightDist = Vector3.Distance(left, fixOrbit);
            float leftDist = Vector3.Distance(right, fixOrbit);

            // The first obstacle considered sets the choice; a later one replaces it only if
            // either of its candidates is nearer rgtPos, a point offset from the destination body,
            // than the current choice.
            if (closestPoint == middle)
            {
                if (rightDist < leftDist)
                {
                    closestPoint = left;
                }
                else
                {
                    closestPoint = right;
                }
            }
            else
            {
                float currentDist = Vector3.Distance(closestPoint, rgtPos);
                float leftDistOrg = Vector3.Distance(left, rgtPos);
                float rightDistOrg = Vector3.Distance(right, rgtPos);

                if (rightDistOrg < currentDist || leftDistOrg < currentDist)
                {
                    if (rightDist < leftDist)
                    {
                        closestPoint = left;
                    }
                    else
                    {
                        closestPoint = right;
                    }
                }
            }
        }
        return closestPoint;
    }

    private void AddSegmentContainer(int start, int end, int dots, NavigationNode dstNode) {
        // The record's end is start plus dots*numberOfSegments minus 1 whatever end is passed; end
        // only bounds the measured distance.
        segments.Add(new EtaNodeSegments(CalculateDistance(start, end), start, dots, numberOfSegments, dstNode));
    }

    /// <summary>
    /// Length of the polyline from point start to point end; 0 when the two are equal or either
    /// index is out of range.
    /// </summary>
    private float CalculateDistance(int start, int end)
    {
        float distance = 0;
        if (start == end)
        {
            return distance;
        }

        bool negativeValue = start < 0 || end < 0;
        bool outOfBounds = start >= fullPath.Count || end >= fullPath.Count;
        if (negativeValue || outOfBounds)
        {
            Debug.LogWarning("Ops!!, Index out of bounds found on distance!! Returning 0.");
            return distance;
        }

        for (int i = start; i < end; i++)
        {
            if (i + 1 == fullPath.Count)
            {
                break;
            }

            distance += Vector3.Distance(fullPath[i], fullPath[i+1]);
        }

        return distance;
    }
    private void BuildETAPoints(int start, int end, int dots)
    {
        // A hop with zero turns gets a single marker at its last point.
        if (dots == 0) {
            etaPath.Add(fullPath[end]);
            return;
        }
        
        // Markers are sampled backwards from end every numberOfSegments points, one more in system
        // view, then appended in forward order: end 62, stride 21 and 3 turns give 62, 41, 20,
        // stored as 20, 41, 62.
        int segmentsPerETA = numberOfSegments;
        if (!isGalaxyView) {
            segmentsPerETA += 1;
        }

        int i = 0;
        List<Vector3> pos = new List<Vector3>();
        for (; i < dots; i++) {
            int idx = end - segmentsPerETA * i;
            // Sampling stops before a negative index; any turn left without a sample is logged
            // below instead of added.
            if (idx < 0 || idx > fullPath.Count)
            {
                break;
            }
            pos.Add(fullPath[idx]);
        }
        i = dots-1;
        for (; i >= 0; i--)
        {
            if (i < 0)
            {
                Debug.LogWarning("Index out of range (negative values)");

            }else if (i >= pos.Count)
            {
                Debug.LogWarning("Index out of range (pos.Count: " + pos.Count + ") (i: "+i+")");
            }
            else
            {
                etaPath.Add(pos[i]);
            }
        }
    }

    private List<GameObject> GetObstacles(Vector3 src, Vector3 dst, float radius)
    {
        // The ray has no length limit, so hits beyond dst are dropped by the XZ bounding-box test
        // below.
        RaycastHit[] hits = Physics.RaycastAll(src, (dst - src).normalized);
        List<GameObject> obstacles = new List<GameObject>();

        float zMin = Mathf.Min(src.z, dst.z);
        float xMin = Mathf.Min(src.x, dst.x);

        float zMax = Mathf.Max(src.z, dst.z);
        float xMax = Mathf.Max(src.x, dst.x);

        foreach (RaycastHit hit in hits)
        {
            if (xMin <= hit.point.x && xMax >= hit.point.x
                && zMin <= hit.point.z && zMax >= hit.point.z)
            {
                obstacles.Add(hit.collider.gameObject);
            }
        }

        return obstacles;
    }
    
    /// <summary>
    /// Per-hop record holding the start and end index into fullPath and one entry per turn in etas.
    /// </summary>
    public class EtaNodeSegments
    {
        public NavigationNode dstNode;
        public float distance;
        public int start;
        public int end;
        public List<int> etas = new List<int>();

        public EtaNodeSegments() { }

        public EtaNodeSegments(float dist, int startIdx, int etasCount, int segmentsPerEta, NavigationNode dstNode) {
            this.dstNode = dstNode;
            distance = dist;
            start = startIdx;
            // end is inclusive: start 0 with 3 turns of 20 points gives end 59.
            end = startIdx + etasCount * segmentsPerEta - 1;

            for (int i = 0; i < etasCount; i++) {
                etas.Add(segmentsPerEta);
            }
        }

        public EtaNodeSegments(float dist, int startIdx, List<int> etas, NavigationNode dstNode)
        {
            this.dstNode = dstNode;
            distance = dist;
            start = startIdx;
            // Here end is start plus the sum of etas with no -1, so a single 0 entry gives end
            // equal to start.
            end = startIdx;
            this.etas = new List<int>(etas);

            for (int i = 0; i < etas.Count; i++)
            {
                end += etas[i];
            }
        }

        /// <summary>
        /// Number of turns in the hop, not of points.
        /// </summary>
        public int Etas { get { return etas.Count; } }
    }
}
