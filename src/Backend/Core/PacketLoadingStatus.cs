/*
 * Reports one loading progress value; both constructors tag the packet LoadingProgress, and the
 * default one leaves progress at 0.
 */
namespace Backend.Core
{
    [GameDataAttribute]
    public class PacketLoadingStatus : Packet
    {
        public float loadProgress;

        public PacketLoadingStatus() : base(PacketType.LoadingProgress) {}

        public PacketLoadingStatus(float loadProgress): base(PacketType.LoadingProgress)
        {
            this.loadProgress = loadProgress;
        }
	}
}
