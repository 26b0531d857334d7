/*
 * Per-race disposition settings: the three factors default to 1, initialDisposition to zero.
 */
namespace Backend.Civilizations {
	public class RacialBias : SerializedData<RacialBias> {

		public float initialDisposition;
		public float positiveFactor = 1;
		public float negativeFactor = 1;
		public float grudgeFactor = 1;

		public RacialBias() {

		}
	}
}
