/*
 * Pairs an ICell with a float cost in public fields.
 */
namespace AStar
{
    public struct Neighbor {
        public ICell cell;
        public float cost;
        public Neighbor(ICell cell, float cost) {
            this.cell = cell;
            this.cost = cost;
        }
    }
}
