using Backend.Galaxy;
using Backend.Fleets;

namespace Backend {
	// When a star goes supernova
	public class MessageOnSupernovaStar : MessageOnNodeChanged {
		private bool ended;

		// ended: the supernova event is over for this star
		public MessageOnSupernovaStar(Star appliedOnStar, bool ended) : base(appliedOnStar) {
			// Only the final, ended message blocks the queue.
			blocking = ended;
			this.ended = ended;

			// supernova destroyed everything around it
			if (ended) {
				// When the event ends, every child node of the star becomes a target, because all
				// of them are affected.
				foreach (NavigationNode child in RelatedStar.Childs) {
					targets.Add(child.ID);
				}
			}
		}

		public Star RelatedStar{ get { return NodeChanged as Star; } }

		public bool IsEnded() { return ended; }
	}
}
