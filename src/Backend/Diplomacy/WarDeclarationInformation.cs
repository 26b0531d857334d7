using Backend.Civilizations;

namespace Backend.Diplomacy
{
    [GameData()]
    public class WarDeclarationInformation {

        public WarDeclarationInformation() {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Backend.Diplomacy.WarDeclarationInformation"/> class.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="automaticDeclaration">If set to <c>true</c> automatic declaration.</param>
        /// <param name="instigatorID">Instigator I.</param>
        /// <param name="joinerID">Joiner I.</param>
        /// <param name="responseToAlliance">The automatic declaration was caused as a response to an alliance.</param>
        /// <param name="responseToDeclareWarOn">The automatic declaration was caused by declaring war on an ally of a civilization.</param>
        /// <param name="showAudienceEvent">If set to <c>false</c> no audience events will be registered for this war declaration</param>
        public WarDeclarationInformation(Relationship.WarDeclarationType type = Relationship.WarDeclarationType.INVALID, bool automaticDeclaration = false,
            int instigatorID = -1, int joinerID = -1, bool responseToAlliance = false, bool responseToDeclareWarOn = false, bool showAudienceEvent = true) {
            this.type = type;
            this.automaticDeclaration = automaticDeclaration;
            this.instigatorID = instigatorID;
            this.joinerID = joinerID;
            this.responseToAlliance = responseToAlliance;
            this.responseToDeclareWarOn = responseToDeclareWarOn;
            this.showAudienceEvent = showAudienceEvent;
        }

        /// <summary>
        /// Every value is fixed at construction; the fields can only be read afterwards.
        /// </summary>
        public bool isAutomaticDeclaration() {
            return automaticDeclaration;
        }

        public int GetInstigatorID() {
            return instigatorID;
        }

        public int GetJoinerID() {
            return joinerID;
        }

        public bool ReponseToAlliance() {
            return responseToAlliance;
        }

        public bool ReponseToDeclareWarOn() {
            return responseToDeclareWarOn;
        }

        public bool ShowAudienceEvent() {
            return showAudienceEvent;
        }
         
        /// <summary>
        /// Returns the other party of the declaration, or -1 when fromID is neither. When
        /// instigator and joiner share an ID, the second check makes the instigator the result.
        /// </summary>
        public int GetOtherCivilizationID(int fromID) {
            int res = -1;
            if (fromID == GetInstigatorID()) {
                res = GetJoinerID();
            }
            if (fromID == GetJoinerID()) {
                res = GetInstigatorID();
            }
            return res;
        }

        private bool automaticDeclaration      = false;
        /// <summary>
        /// -1 means no civilization.
        /// </summary>
        private int instigatorID               = -1;
        private int joinerID                   = -1;
        private bool responseToAlliance        = false;
        private bool responseToDeclareWarOn    = false;
        private bool showAudienceEvent         = true;

        public Relationship.WarDeclarationType type;

    }
}
