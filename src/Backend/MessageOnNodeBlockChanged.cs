using Backend.Civilizations;
using Backend.Fleets;
using Backend.Galaxy;

namespace Backend {
	public class MessageOnNodeBlockChanged : MessageOnNodeChanged {

		private Civilization	blocker;
        private BitField		visibility;

		/// <summary>
		/// Initializes a new instance of the <see cref="Backend.MessageOnNodeBlockChanged"/> class.
		/// The event reports if a multiword node has been blocked or unblocked and the blocker.
		/// </summary>
		/// <param name="node">Node.</param>
		/// <param name="visiter">Visiter.</param>
		public MessageOnNodeBlockChanged(NavigationNode node, Fleet visiter = null)
				: base (node, visiter) {
			blocker			= node.Blocker;
			// BitField is cleared and then filled in place, one bit per scanning civilization
			// index.
			visibility.Clear();
			foreach(Civilization scanner in node.ScanningCivilizations) {
				visibility.Set(scanner.index);
			}
		}
        #region Properties

		public Civilization Blocker {
			get {
				return blocker;
			}
		}
        /// <summary>
        /// Checks that the node is currently blocked. If it's unblocked, this message should not be sent
        /// </summary>
        /// <returns> True if the node was found to be blocked, false otherwise.</returns>
		public bool IsBlocked() {
            // A null blocker means the node is unblocked.
            return blocker != null;
        }

		public BitField CurrentVisibility {
			get {
				return visibility;
			}
		}
        #endregion
	}
}
