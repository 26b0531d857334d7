namespace Backend.Galaxy
{
    /// <summary>
    /// Specificies the characteristics of a wormholes
    /// </summary>
    public struct SectorConnection
    {
        public int sectorAIndex;
        public int sectorBIndex;

        public float wormholeReach;

        // A value of 0 means that we create unhinbited amout of connections
        public int maxConnectionCount;

        /// <summary>
        /// Sector indices identify the two linked sectors; their order is not checked.
        /// </summary>
        public SectorConnection(int sectorAIndex, int sectorBIndex, float wormholeReach, int maxConnectionCount)
        {
            this.sectorAIndex = sectorAIndex;
            this.sectorBIndex = sectorBIndex;
            this.wormholeReach = wormholeReach;
            this.maxConnectionCount = maxConnectionCount;
        }

        /// <summary>
        /// Defaults are a wormhole reach of 4 and no limit on the connection count.
        /// </summary>
        public SectorConnection(int sectorAIndex, int sectorBIndex)
        {
            this.sectorAIndex = sectorAIndex;
            this.sectorBIndex = sectorBIndex;
            this.wormholeReach = 4;
            this.maxConnectionCount = 0;
        }
    }
}
