/*
 * Spreads star positions across the triangles of each galaxy sector by random sampling with
 * retries. Positions must keep a minimum spacing from each other and from positions already placed
 * in earlier sectors. Baked triangle data comes from LoadBakedData or from trianglesBySector being
 * set directly, and IsDataReady must be true before GeneratePositions runs. GeneratePositions
 * handles the sectors in order and passes the growing result list into GenerateSectorPositions.
 * Each sector is filled by rejecting samples that fall too close to another position, and after
 * repeated failures it starts over with an empty set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Geometry.Structures;
using UnityEngine;
using Backend;
using Backend.Galaxy;
using Backend.Galaxy.GalaxyModels;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using GameCore.Utils;

namespace Backend.Galaxy.GalaxyModels {
    public class TrianglePointPicker : IPositionGenerator {
        public Triangle[][] trianglesBySector;
							
        /// <summary>
        /// Number of restarts from an empty set before a sector settles for the largest set found
        /// so far.
        /// </summary>
        private static int MAX_GLOBAL_ATTEMPTS = 100;
        /// <summary>
        /// Rejected samples allowed per restart; the count is not reset when a sample is accepted.
        /// </summary>
        private static int MAX_INDIVIDUAL_ATTEMPTS = 1000;
			
        #region Saved Baking

		public bool SaveBakedData(string targetPath) {
			//Save to file
			System.IO.Stream fileStream					= new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);
			IFormatter formatter						= new BinaryFormatter();
			// The stream holds the sector count followed by one triangle array per sector, and
			// LoadBakedData reads it back in exactly this order.
			formatter.Serialize(fileStream, trianglesBySector.Length);
			for(int i = 0; i < trianglesBySector.Length; i++) {
				formatter.Serialize(fileStream, trianglesBySector[i]);
			}
			fileStream.Close();

			return true;
		}

		public bool LoadBakedData(string sourcePath) {
			if (!File.Exists(sourcePath)) {
				Debug.LogError("Unable to find " + sourcePath);
				return false;
			}

			IFormatter formatter						= new BinaryFormatter();
			System.IO.Stream fileStream					= new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
			// The first value in the stream gives the sector count and sizes the jagged array;
			// every triangle array after it is read in sector order.
			int count									= (int)formatter.Deserialize(fileStream);
			trianglesBySector							= new Triangle[count][];
			for (int i = 0; i < trianglesBySector.Length; i++) {
				trianglesBySector[i]					= (Triangle[])formatter.Deserialize(fileStream);
			}
			fileStream.Close ();

			return IsDataReady;
		}
			
        #endregion
        #region Position Generation

		public bool IsDataReady {
			get {
				return trianglesBySector != null && trianglesBySector.Length > 0;
			}
		}

		/// <summary>
		/// Generates the global positions.
		/// </summary>
		/// <returns>The global positions.</returns>
		/// <param name="RNGSeed">RNG seed.</param>
		/// <param name="galacticSectors">Galactic sectors.</param>
		public Vec2[][] GeneratePositions(int RNGSeed, GalacticSectorData[] galacticSectors) {
			Debug.Log("========== Generating positions within mesh through triangulation ==========");
			if (!IsDataReady || trianglesBySector.Length != galacticSectors.Length) {
				Debug.LogError("Triangle picking position generator has no source data (or insufficient) to pick positions from");
				return null;
			}
			float minPositionDistance					= SolarSystemGenerator.GetSolarSystemRadius()*2;
			GameRandom rng								= new GameRandom(RNGSeed);
			List<Vec2[]> anyPositions					= new List<Vec2[]>(trianglesBySector.Length);
			// The shared rng is drawn twice per sector, first for the star count and then for the
			// sector seed, so the same RNGSeed gives the same output only while this call order
			// stays unchanged.
			for (int i = 0; i < trianglesBySector.Length; i++) {
				anyPositions.Add(GenerateSectorPositions(anyPositions, i, galacticSectors[i].GetStarCount(rng.Next()), minPositionDistance + galacticSectors[i].MinSolarDistance, rng.Next()));
			}
			
			Debug.Log("========== Done ==========");
			return anyPositions.ToArray();
		}

		/// <summary>
		/// Generates the position using triangles as areas.
		/// </summary>
		/// <returns>The positions.</returns>
		/// <param name="RNGSeed">RNG seed.</param>
		/// <param name="positionCount">Position count.</param>
		private Vec2[] GenerateSectorPositions(List<Vec2[]> starPositions, int sectorIndex, uint positionCount, float minPositionDistance, int RNGSeed) {
			Debug.Log("========== Generating positions within mesh through triangulation ==========");
			// An empty sector returns no positions, so later sectors and the caller read an
			// empty array for it.
			if (trianglesBySector[sectorIndex].Length <= 0) {
				Debug.LogError("Triangle picking position generator has no source data (or insufficient) to pick positions from");
				return new Vec2[0];
			}
			Triangle[] trianglesInSector				= trianglesBySector[sectorIndex];
			GameRandom rng								= new GameRandom(RNGSeed);
			Debug.Log("Target stars: " + positionCount);
			List<Vec2> bestPositions					= new List<Vec2>();
			List<Vec2> tempPositions					= new List<Vec2>((int)positionCount);
			int bestAttempts							= MAX_GLOBAL_ATTEMPTS;
			int attempts								= MAX_INDIVIDUAL_ATTEMPTS;
			do {
				// Each triangle has the same chance of being picked whatever its area, and the
				// point is then taken inside it from two random values.
				int meshIndex							= rng.Next(trianglesInSector.Length);			
				Vec2 position							= trianglesInSector[meshIndex].GetInnerPoint((float)rng.NextDouble(), (float)rng.NextDouble());
				bool hasOverlap							= false;
				for (int j = 0; j < tempPositions.Count; j++) {
					// A candidate is rejected if it lies closer than minPositionDistance, counted
					// strictly, to a point already accepted in this sector.
					if ((position - tempPositions[j]).Length < minPositionDistance) {
						hasOverlap						= true;
						break;
					}
				}
				if (!hasOverlap) {
					// A candidate is also checked against every position from earlier sectors, so
					// sectors placed later must fit around sectors placed earlier.
					for (int j = 0; j < starPositions.Count; j++) {
						for (int k = 0; k < starPositions[j].Length; k++) {
							if ((position - starPositions[j][k]).Length < minPositionDistance) {
								hasOverlap				= true;
								break;
							}
						}
					}
				}
				if (hasOverlap) {
					attempts							= attempts - 1;
					// After 1000 rejections the current set is kept as the best if it is larger,
					// and the search starts again from empty. With the defaults this allows up to
					// 100 × 1000 rejections before the loop gives up.
					if (attempts == 0) {
						attempts						= MAX_INDIVIDUAL_ATTEMPTS;
						bestAttempts					= bestAttempts - 1;
						if (tempPositions.Count > bestPositions.Count) {
							bestPositions.Clear();
							bestPositions.AddRange(tempPositions);
						}
						tempPositions.Clear();
					}
				} else {
					tempPositions.Add(position);
				}
			} while (bestAttempts > 0 && tempPositions.Count < tempPositions.Capacity);
			//If the process was interrupted before reaching the desired number of positions
			//then we return the best set found so far
			if (bestAttempts <= 0) {
				// This branch runs only after all restarts are used up, and the result is the
				// largest set found.
				Debug.LogWarning("Unable to generate " + positionCount + " stars with " + minPositionDistance + " units of distance from each other. Returning best set closest to target with " + bestPositions.Count + " valid positions.");
				tempPositions.Clear();
				tempPositions.AddRange(bestPositions);
			} else {
				Debug.Log("Position generation process triggered " + (MAX_GLOBAL_ATTEMPTS - bestAttempts) + " position overlaps, if number is too high, the mesh might be too tight");
			}
			//Found our values !
			Debug.Log("========== Done ==========");
			return tempPositions.ToArray();
		}
        #endregion

    }
}
