using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using GameCore.Utils;
using UnityEngine;

namespace Backend.Galaxy.GalaxyModels {
    /// <summary>
    /// Splits each sector's area into one cell per star and puts each star at a random point of
    /// its cell. Baked data: per sector the outline of its area (a polygon), written like
    /// TrianglePointPicker's file (BinaryFormatter: sector count, then one Vec2[] per sector).
    /// The outline's bounding box is split again and again, largest cell first, across its
    /// longer side at a random point; a cell whose tries all fall outside the outline gets no star.
    /// </summary>
    public class VoronoidGenerator : IPositionGenerator {
        public Vec2[][] outlinesBySector;

        private const int POINT_ATTEMPTS = 20;

        public bool IsDataReady {
            get { return outlinesBySector != null && outlinesBySector.Length > 0; }
        }

        public bool SaveBakedData(string targetPath) {
            using (Stream fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None)) {
                IFormatter formatter = new BinaryFormatter();
                formatter.Serialize(fileStream, outlinesBySector.Length);
                foreach (Vec2[] outline in outlinesBySector)
                    formatter.Serialize(fileStream, outline);
            }
            return true;
        }

        public bool LoadBakedData(string sourcePath) {
            if (!File.Exists(sourcePath)) {
                Debug.LogError("Unable to find " + sourcePath);
                return false;
            }
            using (Stream fileStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                IFormatter formatter = new BinaryFormatter();
                outlinesBySector = new Vec2[(int)formatter.Deserialize(fileStream)][];
                for (int i = 0; i < outlinesBySector.Length; i++)
                    outlinesBySector[i] = (Vec2[])formatter.Deserialize(fileStream);
            }
            return IsDataReady;
        }

        public Vec2[][] GeneratePositions(int RNGSeed, GalacticSectorData[] galacticSectors) {
            if (!IsDataReady || outlinesBySector.Length != galacticSectors.Length) {
                Debug.LogError("Voronoid position generator has no source data (or insufficient) to pick positions from");
                return null;
            }
            GameRandom rng = new GameRandom(RNGSeed);
            Vec2[][] positions = new Vec2[galacticSectors.Length][];
            for (int i = 0; i < galacticSectors.Length; i++)
                positions[i] = GenerateSectorPositions(outlinesBySector[i], (int)galacticSectors[i].GetStarCount(rng.Next()), new GameRandom(rng.Next()));
            return positions;
        }

        private Vec2[] GenerateSectorPositions(Vec2[] outline, int count, GameRandom rng) {
            Vec2 min = outline[0], max = outline[0];
            foreach (Vec2 p in outline) {
                min = new Vec2(Math.Min(min.x, p.x), Math.Min(min.y, p.y));
                max = new Vec2(Math.Max(max.x, p.x), Math.Max(max.y, p.y));
            }
            // A cell is its min and max corners.
            var cells = new List<Vec2[]> { new[] { min, max } };
            while (cells.Count < count) {
                cells.Sort((a, b) => Area(b).CompareTo(Area(a)));
                Vec2[] cell = cells[0];
                cells.RemoveAt(0);
                Vec2 size = cell[1] - cell[0];
                float ratio = 0.35f + 0.3f * rng.NextFloat();
                if (size.x >= size.y) {
                    float x = cell[0].x + size.x * ratio;
                    cells.Add(new[] { cell[0], new Vec2(x, cell[1].y) });
                    cells.Add(new[] { new Vec2(x, cell[0].y), cell[1] });
                } else {
                    float y = cell[0].y + size.y * ratio;
                    cells.Add(new[] { cell[0], new Vec2(cell[1].x, y) });
                    cells.Add(new[] { new Vec2(cell[0].x, y), cell[1] });
                }
            }
            var positions = new List<Vec2>();
            foreach (Vec2[] cell in cells) {
                for (int attempt = 0; attempt < POINT_ATTEMPTS; attempt++) {
                    Vec2 size = cell[1] - cell[0];
                    Vec2 point = cell[0] + new Vec2(size.x * rng.NextFloat(), size.y * rng.NextFloat());
                    if (IsInside(outline, point)) {
                        positions.Add(point);
                        break;
                    }
                }
            }
            return positions.ToArray();
        }

        private static float Area(Vec2[] cell) {
            Vec2 size = cell[1] - cell[0];
            return size.x * size.y;
        }

        /// <summary>
        /// Even-odd rule: a ray from the point crosses the outline an odd number of times.
        /// </summary>
        private static bool IsInside(Vec2[] outline, Vec2 point) {
            bool inside = false;
            for (int i = 0, j = outline.Length - 1; i < outline.Length; j = i++) {
                if ((outline[i].y > point.y) != (outline[j].y > point.y) &&
                    point.x < (outline[j].x - outline[i].x) * (point.y - outline[i].y) / (outline[j].y - outline[i].y) + outline[i].x)
                    inside = !inside;
            }
            return inside;
        }
    }
}
