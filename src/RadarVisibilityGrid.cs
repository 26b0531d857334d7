using System.Collections.Generic;
using System.Linq;
using Backend.Core;
using UnityEngine;

/// <summary>
/// Bitmap of radar coverage over the universe: pings fill circles of cells, and queries test cells
/// near a position.
/// </summary>
public class RadarVisibilityGrid : MonoBehaviour
{
    /// <summary>
    /// Each axis covers universeSize / 256 world units per cell.
    /// </summary>
    private const int GRID_SIZE = 256; // arbitrary.  lower numbers run faster because scanlines are shorter AND crappier because radar accuracy goes down

    private float universeSize;
    private float halfUniverseSize;

    private bool[] grid = new bool[GRID_SIZE*GRID_SIZE];

    private class Scanline
    {
        public int x, y, width;
        public void Set(int x, int y, int width)
        {
            this.x = x;
            this.y = y;
            this.width = width;
        }
    }

    public bool IsPositionVisible(Vector3 pos, float radius = 1)
    {
        // add on the diagonal width of a square grid cell
        float halfGridWidth = (universeSize / GRID_SIZE * (universeSize / GRID_SIZE)) * 2.0f;

        // use eternal radius for various scaling
        radius = Mathf.Abs(radius) * Universe.scale;

        float MinX = pos.x - radius;
        float MinZ = pos.z - radius;
        float MaxX = pos.x + radius;
        float MaxZ = pos.z + radius;

        // precompute squared radius test
        float radiusSq = radius * radius;

        // iterate starfield and sample block area to determine if it's empty or not
        int startGridX = ToGridPos(MinX);
        int startGridY = ToGridPos(MinZ);
        int endGridX = ToGridPos(MaxX);
        int endGridY = ToGridPos(MaxZ);

        for (int y = startGridY; y <= endGridY; y++)
        {
            for (int x = startGridX; x <= endGridX; x++)
            {
                float worldX = FromGridPos(x);
                float worldZ = FromGridPos(y);

                // distance to the position in question
                float dX = worldX - pos.x;
                float dZ = worldZ - pos.z;

                // non-radius test with padding for grid quantization
                float dSq = dX*dX + dZ*dZ;
                // Cells are sampled at their corners, so this padding lets a cell that overlaps
                // the circle still count.
                if (dSq > radiusSq + halfGridWidth) // we're past the radius for this block to be considered
                {
                    continue;
                }

                // if we're in the radius of this point, we can see stuff
                if (GetGrid(x, y))
                {
                    return true;
                }
            }
        }

        return false;
    }

    internal void RemoveAllRadars()
    {
        for(int i = 0, size = GRID_SIZE * GRID_SIZE; i < size; i++)
        {
            grid[i] = false;
        }
    }

    internal void AddRadarPing(Vector3 pos, float range)
    {
        // The grid extent is taken from the universe on the first ping and padded by 25%, so
        // radars near the edges still map inside the grid.
        if(universeSize == 0)
        {
            universeSize = Mathf.Max(Client.GetUniverse().sizeX, Client.GetUniverse().sizeY) * Universe.scale * 1.25f;
            halfUniverseSize = universeSize / 2.0f;            
        }

        // draw a circle at this location
        CircleFill(ToGridPos(pos.x), ToGridPos(pos.z), ToGridScale(range), true);
    }

    private void CircleFill(int px, int py, int radius, bool bSet)
    {
        List<Scanline> outScans;
        RasterizeCircleToScanlines(px, py, radius, out outScans);
        BlitScansToGrid(outScans, bSet);
    }

    private int ToGridPos(float x)
    {
        // Shifts world coordinates from [-half, +half] to [0, GRID_SIZE); anything out of range is
        // dropped later by clipping.
        return (int)((x + halfUniverseSize) * GRID_SIZE / universeSize);
    }

    private float FromGridPos(int x)
    {
        return (x * universeSize / GRID_SIZE) - halfUniverseSize;
    }

    private int ToGridScale(float x)
    {
        // Adds 1 so even a tiny range covers at least one cell.
        return (int)(x * GRID_SIZE / universeSize) + 1;
    }

    private void BlitScansToGrid(List<Scanline> scans, bool bSet)
    {
        foreach (var line in scans)
        {
            //blit the scanline to the grid with clipping
            var py = line.y;

            //clip scanline y value
            if (py < 0)
            {
                continue;
            }
            if (py >= GRID_SIZE)
            {
                // Break is valid only if scanlines come in ascending y order, which the prefilled
                // list guarantees.
                break;
            }

            for (var i = 0; i < line.width; i++)
            {
                var px = line.x + i;

                //clip scanline x value
                if (px < 0)
                {
                    continue;
                }
                if (px >= GRID_SIZE)
                {
                    break;
                }

                if (bSet)
                {
                    SetGrid(px, py, true);
                }
                else
                {
                    SetGrid(px, py, false);
                }
            }
        }
    }

    private void SetGrid(int x, int y, bool bSet)
    {
        if (x < 0 || y < 0 || x >= GRID_SIZE || y >= GRID_SIZE)
        {
            return;
        }
        grid[y * GRID_SIZE + x] = bSet;
    }

    private bool GetGrid(int x, int y)
    {
        if (x < 0 || y < 0 || x >= GRID_SIZE || y >= GRID_SIZE)
        {
            return false;
        }
        return grid[y*GRID_SIZE + x];
    }

    private void RasterizeCircleToScanlines(int x, int y, int radius, out List<Scanline> outScanlines)
    {
        outScanlines = new List<Scanline>();
        
        //Bresenham's circle rasterization

        //https://www.cs.helsinki.fi/group/goa/mallinnus/ympyrat/ymp1.html

        int px = 0;
        int py = radius;
        int delta = -radius;
        // One slot per row from y - radius to y + radius, indexed by row offset plus radius.
        int numLines = radius * 2 + 1;

        // prefill out scan line rep in order and with empty data
        for (int i = 0; i < numLines; i++)
        {
            Scanline s = new Scanline();
            s.x = 0;
            s.y = 0;
            s.width = 0;
            outScanlines.Add(s);
        }

        // Each octant step writes four rows, so the whole circle is covered by the time px passes
        // py.
        while (px <= py)
        {
            //x coords of the left and right of this octant
            int xl = x - px;
            // Left edge of the wide row at height px; width py+py makes it span to the right edge.
            int xr = x - py;

            //widths of the scan lines for the left and right of this octant
            int width1 = px + px;
            int width2 = py + py;

            //set scanline data to our set
            outScanlines[radius + py].Set(xl, y + py, width1);
            outScanlines[radius - py].Set(xl, y - py, width1);
            outScanlines[radius + px].Set(xr, y + px, width2);
            outScanlines[radius - px].Set(xr, y - px, width2);

            delta += px + px;
            px++;
            if (delta >= 0)
            {
                py--;
                delta -= py + py;
            }
        }
    }

}
