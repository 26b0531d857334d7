using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Backend;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Galaxy;
using Geometry;
using Geometry.Structures;
using GameCore.Utils;
using QiHe.Yaml.Grammar;
using UnityEngine;

namespace Backend.Galaxy.GalaxyModels {
	/// <summary>
	/// Places stars per sector by dropping one at a time into a free cell, then pushing stars apart
	/// until no pair overlaps, and rolling the newest star back if the push does not settle.
	/// </summary>
	public class LeastDistanceDistribution : IPositionGenerator {
		public class BakedData {
			public SpaceCell[] sectorAreas;
			public Segment2d[][] meshEdges;
			public Triangle[][] sectorMeshes;
		}

		private BakedData bakedData;

		public int iterations;

		public bool equilibrium = true;

		public static int MAX_ITERATIONFACTOR = 10;
		public static int MAX_ITERATIONS = 1000;
		public static int MAX_POSITION_REROLLS = 5;

		/// <summary>
		/// Setups the generator by using mesh index to separate mesh by index.
		/// </summary>
		/// <param name="trianglesPerSector">Triangles per sector.</param>
		public void InitializeData(Triangle[][] trianglesPerSector, Segment2d[][] segmentsPerSector) {
			bakedData						= new BakedData();
			bakedData.sectorMeshes			= trianglesPerSector;
			bakedData.meshEdges				= segmentsPerSector;
			// One bounding cell per sector, built from the extremes of its triangle vertices.
			// Coordinates beyond ±10000 would not widen the starting bounds.
			bakedData.sectorAreas			= new SpaceCell[trianglesPerSector.Length];

			for (int i = 0; i < trianglesPerSector.Length; i++) {
				float xMax = -10000;
				float yMax = -10000;
				float xMin = 10000;
				float yMin = 10000;

				for (int j = 0; j < trianglesPerSector[i].Length; j++) {
					Vec2[] vertices = trianglesPerSector[i][j].vertices;
					for (int k = 0; k < vertices.Length; k++) {
						xMax = Math.Max(vertices[k].x, xMax);
						xMin = Math.Min(vertices[k].x, xMin);
						yMax = Math.Max(vertices[k].y, yMax);
						yMin = Math.Min(vertices[k].y, yMin);
					}
				}
				bakedData.sectorAreas[i] = new SpaceCell(null, new Vec2(xMin, yMin), new Vec2(xMax, yMax), trianglesPerSector[i]);
				// Subdivides the sector cell down to leaves of the 0.5 size limit, then records
				// which triangles each cell touches. Leaves without triangles are later skipped as
				// candidates.
				bakedData.sectorAreas[i].SplitUntil(0.5f);
				bakedData.sectorAreas[i].StoreCollidingTriangles(trianglesPerSector[i]);
			}
		}

		public  bool SaveBakedData(string targetPath) {
			Benchmark binarizingProfiler	= new Benchmark("GalaxySavingProfiler");
			Debug.Log("Saving baked galaxy data to " + targetPath);

			//Save to file
			System.IO.Stream fileStream					= new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);
			IFormatter formatter							= new BinaryFormatter();
			int sectorCount = bakedData.meshEdges.Length;
			// The file layout is the sector count, then for each sector its triangles, edges and
			// cell tree, in that order. LoadBakedData reads them back in the same order, so the
			// two must change together.
			formatter.Serialize(fileStream, bakedData.sectorAreas.Length);
			for(int i = 0; i < sectorCount; i++) {
				formatter.Serialize(fileStream, bakedData.sectorMeshes[i]);
				formatter.Serialize(fileStream, bakedData.meshEdges[i]);
				formatter.Serialize(fileStream, bakedData.sectorAreas[i]);
			}
			fileStream.Close();

			binarizingProfiler.Done();
			binarizingProfiler.Print(0);

			return true;
		}

		public bool LoadBakedData(string sourcePath) {
			if (!File.Exists(sourcePath)) {
				Debug.LogError("Unable to find " + sourcePath);
				return false;
			}
			Benchmark loadingProfiler	= new Benchmark("GalaxyLoadingProfiler");
			Debug.Log("Loading baked galaxy data from " + sourcePath);
			bakedData					= new BakedData();
			IFormatter formatter		= new BinaryFormatter();
			System.IO.Stream fileStream	= new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
			int count					= (int)formatter.Deserialize(fileStream);
			bakedData.sectorAreas		= new SpaceCell[count];
			bakedData.meshEdges			= new Segment2d[count][];
			bakedData.sectorMeshes		= new Triangle[count][];
			for (int i = 0; i < count; i++) {
				bakedData.sectorMeshes[i]	= (Triangle[])formatter.Deserialize(fileStream);
				bakedData.meshEdges[i]		= (Segment2d[])formatter.Deserialize(fileStream);
				bakedData.sectorAreas[i]	= (SpaceCell)formatter.Deserialize(fileStream);
			}
			fileStream.Close();

			loadingProfiler.Done();
			loadingProfiler.Print(0);

			// Loading does not check the count against any sector list; GeneratePositions rejects
			// a mismatch later.
			return IsDataReady;
		}

		#region Position Generation
		
		public bool IsDataReady {
			get {
				return bakedData.sectorAreas != null && bakedData.sectorAreas.Length != 0;
			}
		}

		/// <summary>
		/// Generates the global positions.
		/// </summary>
		/// <returns>The global positions.</returns>
		/// <param name="RNGSeed">RNG seed.</param>
		/// <param name="galacticSectors">Galactic sectors.</param>
		public Vec2[][] GeneratePositions(int RNGSeed, GalacticSectorData[] galacticSectors) {
			Benchmark totalProfiler			= new Benchmark("Galaxy Position Generation Profiler");
			Debug.Log("========== Generating positions within mesh through least distance ==========");
			// Each baked sector pairs with the galactic sector at the same index, so a count
			// mismatch aborts with null.
			if (!IsDataReady || bakedData.sectorAreas.Length != galacticSectors.Length) {
				Debug.LogError("least distance position generator has no source data (or insufficient) to pick positions from");
				return null;
			}

			Debug.Log("Reseting cell distances");
			// Two solar system radii, so two systems at this distance just touch.
			float minPositionDistance = SolarSystemGenerator.GetSolarSystemRadius()*2;

			for(int i = 0; i < bakedData.sectorAreas.Length; i++) {
				bakedData.sectorAreas[i].ResetDistances();
				// Distances are reset on every run because the cells keep obstacle distances from
				// the previous generation.
				bakedData.sectorAreas[i].ProcessEdgeDistances(bakedData.meshEdges[i], minPositionDistance);
			}

			//Generate a random seed for each sector to use
			GameRandom seedRng						= new GameRandom(RNGSeed);
			List<Vec2[]> startPositions				= new List<Vec2[]>(bakedData.sectorAreas.Length);
			List<ProtoStar[]> starPrototypes		= new List<ProtoStar[]>(bakedData.sectorAreas.Length);
			for (int i = 0; i < bakedData.sectorAreas.Length; i++) {
				// Sectors are filled in order. Each sector sees the stars of earlier sectors as
				// fixed obstacles, so later sectors adapt to earlier ones.
				starPrototypes.Add(GenerateSectorPositions(starPrototypes, 
					i, 
					galacticSectors[i].GetStarCount(seedRng.Next()),
					minPositionDistance + galacticSectors[i].MinSolarDistance,
					seedRng.Next()));
			}
			// Transform prototypes to actual positions
			for (int i = 0; i < bakedData.sectorAreas.Length; i++) {
				Vec2[] sectorPoints		= new Vec2[starPrototypes[i].Length];
				for (int j = 0; j < starPrototypes[i].Length; j++) {
					sectorPoints[j]		= starPrototypes[i][j].GetPosition();
				}
				startPositions.Add(sectorPoints);
			}
			
			Debug.Log("========== Done ==========");
			totalProfiler.Done();
			totalProfiler.Print(0);
			return startPositions.ToArray();
		}

		private ProtoStar[] GenerateSectorPositions(List<ProtoStar[]> preExistingStars, int sectorIndex, uint positionCount, float minPositionDistance, int RNGSeed) {
			Benchmark generationProfiler	= new Benchmark("Sector Position Generation Profiler");
			Debug.Log("========== Generating positions within mesh through least distance ==========");
			if (bakedData.sectorAreas[sectorIndex] == null) {
				Debug.LogError("Triangle picking position generator has no source data (or insufficient) to pick positions from");
				return null;
			}
			Debug.Log("Target stars: " + positionCount);
			GameRandom rng								= new GameRandom(RNGSeed);
			// Precalculate obstacle distances
			for(int i = 0; i < preExistingStars.Count; i++) {
				for(int j = 0; j < preExistingStars[i].Length; j++) {
					// Passes the whole sector array once per star in it, so each earlier sector is
					// processed as many times as it has stars.
					bakedData.sectorAreas[sectorIndex].ProcessObstacleDistances(preExistingStars[i], true);
				}
			}
						
			// Get all cells
			List<SpaceCell> cells							= bakedData.sectorAreas[sectorIndex]
				.GetAllLeafs().Where(m => m.HasCollidingTriangles && m.LeastDistance > minPositionDistance*0.5f)
				.OrderByDescending(m => m.LeastDistance)
				.ToList();
			
			List<ProtoStar> tempPositions				= new List<ProtoStar>((int)positionCount);
			
			int rerolls									= MAX_POSITION_REROLLS;
			Circle cellCircle							= null;
			
			//Loop positions
			isEquilibrated								= true;
			iterations									= 0;
			while (tempPositions.Count < positionCount && cells.Count > 0) {
				SpaceCell cell							= cells[rng.Next(0, cells.Count)];
				
				// The sampling circle is capped by the cell's free distance and by its larger
				// side, so a point rarely lands far outside the cell.
				cellCircle								= new Circle(cell.Center, Math.Min(cell.LeastDistance, Math.Max(cell.Bounds.Width, cell.Bounds.Height)));
				Vec2 pos								= Vec2.Zero;
				bool done								= false;
				// Resamples until the point hits a triangle of this cell, at most MAX_ITERATIONS
				// attempts. A cell that never yields a point is dropped as a candidate.
				int attempts							= 0;
				while (!done && attempts < MAX_ITERATIONS) {
					pos									= cellCircle.GetInnerPoint((float)rng.NextDouble(), (float)rng.NextDouble());
					done								= CollisionTests.PointToAnyTriangle(pos, cell.CollidingTriangles);
					attempts++;
				}
				if (!done) {
					cells.Remove(cell);
					continue;
				}
				
				// Found a pos, we add it to the list and repeat
				ProtoStar star							= new ProtoStar(pos, minPositionDistance/2f);
				tempPositions.Add(star);
				
				// Assigning through the property also resets the iteration counter, giving each
				// new star a fresh balancing budget.
				isEquilibrated							= false;
				// The budget is the smaller of factor × target count and the global cap. For
				// example, 50 stars with factor 10 and cap 1000 gives 500 iterations.
				while(!isEquilibrated && iterations < Math.Min(MAX_ITERATIONFACTOR * positionCount, MAX_ITERATIONS)) {
					BalanceStarDistribution(preExistingStars, tempPositions, sectorIndex);
				}

				// If the system went too unstable we remove the star to try again with a new one
				if (iterations >= Math.Min(MAX_ITERATIONFACTOR * positionCount, MAX_ITERATIONS)) {
					if (rerolls <= 0) {
						tempPositions.Remove(tempPositions.Last());
						break;
					}
					rerolls--;
					tempPositions.Remove(tempPositions.Last());
				} else {
					rerolls								= MAX_POSITION_REROLLS;
				}
				//Recalculate new cells, since we changed the balance in the system, only cells that are candidates at least 0.5 of our current minimal distance 
				//to accomodate for new positions values
				bakedData.sectorAreas[sectorIndex].ProcessObstacleDistances(tempPositions.ToArray(), false);
				// Filters only the existing list again, so cells that dropped out are never
				// brought back.
				cells									= cells
					.Where(m => m.HasCollidingTriangles && m.LeastDistance > minPositionDistance*0.5f)
					.OrderByDescending(m => m.LeastDistance)
					.ToList();
			}
			//If the process was interrupted before reaching the desired number of positions
			if (tempPositions.Count < positionCount) {
				Debug.LogWarning("Generated " + tempPositions.Count + " out of the target " + positionCount + ".");
				// The reason shown is taken from the iteration count, so it is only a guess at
				// what stopped the loop.
				Debug.LogWarning("Process was interrupted due to " + ((iterations >= MAX_ITERATIONFACTOR * positionCount || iterations == MAX_ITERATIONS) ? "Unstable repulsion system" : "Lack of cells at target distance"));
			}

			Debug.Log("========== Done ==========");
			generationProfiler.Done();
			generationProfiler.Print(0);
			return tempPositions.ToArray();
		}

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="Backend.Galaxy.GalaxyModels.LeastDistanceDistribution"/> is equilibrated.
		/// </summary>
		/// <value><c>true</c> if is equilibrated; otherwise, <c>false</c>.</value>
		private bool isEquilibrated {
			get { return equilibrium; }
			set {
				iterations			= 0;
				equilibrium			= value;
			}
		}

		/// <summary>
		/// Balances the distribution.
		/// </summary>
		/// <param name="preExistingStars">Pre-existing stars.</param>
		/// <param name="localStars">Local stars.</param>
		/// <param name="sectorIndex">Sector index.</param>
		private void BalanceStarDistribution(List<ProtoStar[]> preExistingStars, List<ProtoStar> localStars, int sectorIndex) {
			iterations													= iterations + 1;
			equilibrium													= true;
			for (int i = 0; i < localStars.Count; i++) {
				ProtoStar first											= localStars[i];
				for (int j = i+1; j < localStars.Count; j++) {
					ApplyProportionalRepulsion(first, localStars[j]);
				}
				for(int j = 0; j < preExistingStars.Count; j++) {
					for (int k = 0; k < preExistingStars[j].Length; k++) {
						ApplyFullRepulsion(first, preExistingStars[j][k]);
					}
				}
				// The movement range is clipped by the sector edges it crosses before the move is
				// applied.
				first.UpdatePosition(CollisionTests.CircleToSegments(first.GetMotionRange(), bakedData.meshEdges[sectorIndex]).ToList());
				if (!TestInclusion(first.GetPosition(), sectorIndex)) {
					equilibrium											= false;
					// A star pushed outside the mesh is moved back and the pass is marked
					// unsettled, which can stall until the budget runs out.
					first.RevertMovement();
				}
			}
		}

		/// <summary>
		/// Applies repulsion between positions based on a damping factor.
		/// </summary>
		/// <param name="firstStar">First star.</param>
		/// <param name="secondStar">Second star.</param>
		private void ApplyProportionalRepulsion(ProtoStar firstStar, ProtoStar secondStar) {
			//Get range of both positions to test collision and balance
			float overlay												= 0f;
			float firstStarRange										= firstStar.GetRadiusOfInfluence();
			float secondStarRange										= secondStar.GetRadiusOfInfluence();

			//Normalized direction of repulsion
			Vec2 direction												= secondStar.GetPosition()-firstStar.GetPosition();
			float totalRange											= secondStarRange + firstStarRange;
			if (direction == Vec2.Zero) {
				// When two stars sit at the same point, the direction is zero, so the forces have
				// no effect and the pair stays overlapped until the budget runs out.
				direction												= new Vec2(0);
				overlay													= totalRange;
			} else {
				overlay													= Math.Max(0, totalRange - direction.Length);
				direction												= direction.Normal();
			}

			//If we do not test collision, we balance positions based on the range they can move in
			//The heavier they are, the less they move
			if (overlay > 0.001f) {
				equilibrium												= false;
				// The overlap is split in inverse proportion to each star's own range. With ranges
				// 1 and 3 and overlap 4, the first star moves 3 and the second moves 1.
				firstStar.ApplyForce(direction * -((overlay * secondStarRange) / totalRange));
				secondStar.ApplyForce(direction * ((overlay * firstStarRange) / totalRange));
			}
		}

		private void ApplyFullRepulsion(ProtoStar mobileStar, ProtoStar staticStar) {
			float overlay												= 0f;
			Vec2 direction												= staticStar.GetPosition()-mobileStar.GetPosition();
			float totalRange											= staticStar.GetRadiusOfInfluence() + mobileStar.GetRadiusOfInfluence();
			if (direction == Vec2.Zero) {
				direction												= new Vec2(0);
				overlay													= totalRange;
			} else {
				overlay													= Math.Max(0, totalRange - direction.Length);
				direction												= direction.Normal();
			}

			//Only the mobile star is pushed away by the full overlap
			if (overlay > 0.001f) {
				equilibrium												= false;
				mobileStar.ApplyForce(direction * -overlay);
			}
		}

		/// <summary>
		/// Test collision of a position with a mesh
		/// </summary>
		/// <returns><c>true</c> if inside the mesh; otherwise, <c>false</c>.</returns>
		/// <param name="vec2">Vector2.</param>
		/// <param name="sectorIndex">Sector index.</param>
		private bool TestInclusion(Vec2 vec2, int sectorIndex) {
			return CollisionTests.PointToAnyTriangle(vec2, bakedData.sectorMeshes[sectorIndex]);
		}
		#endregion
		#region YAML Serialization

		/// <summary>
		/// Overrides the static limits for every instance. Values that are not integers make
		/// int.Parse throw.
		/// </summary>
		public static void DeSerializeGlobalMapping(Mapping source) {
			if (source == null) {
				Debug.LogError("Unable to deserialize null mapping");
				return;
			}
			foreach (MappingEntry mappingProperty in source.Entries) {
				switch (((Scalar)mappingProperty.Key).Text) {
				case "MAX_ITERATIONFACTOR":
					MAX_ITERATIONFACTOR		= int.Parse(mappingProperty.Value.ToString ());
					break;
				case "MAX_ITERATIONS":
					MAX_ITERATIONS			= int.Parse(mappingProperty.Value.ToString ());
					break;
				case "MAX_POSITION_REROLLS":
					MAX_POSITION_REROLLS	= int.Parse(mappingProperty.Value.ToString ());
					break;
				default:
					Debug.LogWarning("Unknown property " + ((Scalar)mappingProperty.Key).Text + " in " + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName);
					break;
				}
			}
			
		}
		#endregion

	}
}
