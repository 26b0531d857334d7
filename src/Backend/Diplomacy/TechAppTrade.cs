/*
 * Defines the tech-application trade deal item. One civilization hands a single tech application
 * to the other. The item is one-way, non-unique and not breakable. The application is identified
 * by its index in the serialized TechApplication array, and its key is cached alongside. Applying
 * it finds the technology that unlocks the app at the giver's level and unlocks that node in the
 * receiver's research. Similarity compares index, legend and key.
 */
using System.Collections.Generic;
using System.Linq;
using Backend.Core;
using Backend.Civilizations;
using Backend.Research;

namespace Backend.Diplomacy {

    /// <summary>
    /// Represents the Tech App trading deal item
    /// </summary>
    [GameData]
    public class TechAppTrade : DealItem {

        private int techAppIndex;
        /// <summary>
        /// The key is cached from the index by SetParameter. An empty key means no application has
        /// been chosen yet.
        /// </summary>
        private string techApplicationKey = string.Empty;

        public TechAppTrade() {
            itemName = "DEAL_ITEM_TECH_APP_TRADING";
            description = "DEAL_ITEM_TECH_APP_TRADING_DESCRIPTION";

            isUniqueInDeal = false;
            isUniqueInSide = false;
            promiseBreakValue = 0.6f;
            promiseKeepValue = 0.2f;

            isSymmetric = false;

            Length = 0;
            isBreakable = false;
            relevanceOnDeal = 0.75f;
        }


        /// <summary>
        /// Constructs the Tech App Deal between an owner and a target.
        /// </summary>
        /// <param name="owner">The owner.</param>
        /// <param name="target">The target.</param>
        public TechAppTrade(MajorCivilization owner, MajorCivilization target) : this() {
            fromID = owner.ID;
            toID = target.ID;
        }

        /// <summary>
        /// Constructs the Tech App Deal by taking a TechApplication to sell.
        /// </summary>
        /// <param name="app">The application.</param>
        public TechAppTrade(TechApplication app) : this() {
            // The app is located by key in the serialized array, and its position becomes the
            // parameter.
            TechApplication[] apps = SerializedData<TechApplication>.ToArray();
            int appIndex = -1;
            for (int i = 0; i < apps.Length; i++) {
                if (app.key == apps[i].key) {
                    appIndex = i;
                    break;
                }
            }
            if (appIndex < 0) {
                Client.LogError("Could not find Tech App " + app.GetName() + " in the Tech App database!");
            }
            SetParameter(appIndex);
        }



        ///<inheritdoc />
        public override int GetParameter() {
            return techAppIndex;
        }

        ///<inheritdoc />
        public override void SetParameter(int parameter) {
            techAppIndex = parameter;
            TechApplication[] apps = SerializedData<TechApplication>.ToArray();
            // The index and key are kept in step here, so callers should set the app through
            // SetParameter rather than the fields.
            techApplicationKey = apps[techAppIndex].key;
        }

        /// <summary>
        /// Gets sthe index of the Tech Application being sold.
        /// </summary>
        /// <returns>The index</returns>
        public int GetTechAppIndex() {
            return techAppIndex;
        }

        /// <summary>
        /// Gets the key of the tech application this deal will share with the other side.
        /// </summary>
        /// <returns></returns>
        public string GetTechAppKey() {
            return techApplicationKey;
        }


        ///<inheritdoc />
        public override string ToString() {
            MajorCivilization ownerCiv = Client.GetUniverse().GetObject(fromID) as MajorCivilization;
            MajorCivilization targetCiv = Client.GetUniverse().GetObject(toID) as MajorCivilization;
            string appString = GetTechAppName();
            string str = "TechAppTrade App: {0} from {1} to {2}";
            return StringEnrichment.Format(str, appString, ownerCiv.Name, targetCiv.Name);
        }

        private string GetTechAppName() {
            string techAppName = techApplicationKey;
            // With an empty key, the empty key itself is returned as the name.
            if(techApplicationKey!=string.Empty) {
                techAppName = SerializedData<TechApplication>.Get(techApplicationKey).GetName();
            }
            return techAppName;
        }

        ///<inheritdoc />
        public override string GetParameterLegend() {
            int appLevel = Client.GetUniverse().GetTechLevel(techApplicationKey);
            return GetTechAppName() + string.Format(Localization.Get().GetText("UCP_TECH_TIER"), appLevel.ToString());
        }

        ///<inheritdoc />
        public override List<string> GetUnavailableReasons(Relationship relationship) {
            var reasons = base.GetUnavailableReasons(relationship);
            if(relationship.GetOwnerTechnologyApplicationToShare().Length<=0) {
                reasons.Add(UNAVAILABLE_NO_TECH_APP_TO_TRADE);
            }
            return reasons;
        }

        ///<inheritdoc />
        public override void ApplyImmediateEffect(MajorCivilization from, MajorCivilization to) {
            if(from==null) {
                return;
            }
            // The call is ignored unless its civilizations match the stored direction, so a
            // reversed call has no effect.
            if(from.ID!=fromID || to.ID!=toID) {
                return;
            }
            TechApplication techApp = SerializedData<TechApplication>.Get(techApplicationKey);
            int appTechLevel = -1;
            // The unlock level comes from the giving civilization's research, so the receiver
            // gains the tech at the giver's level.
            Technology tech = ResearchComponent.FindUnlockingTechnologyByTechApp(techApp,from, out appTechLevel);
            ResearchComponent research = to.research;
            TreeNode node = new TreeNode(tech, from, appTechLevel);
            research.UnlockTech(node,appTechLevel, false);
        }

        public override bool IsSimilar( DealItem item ) {
            bool isSame = false;
            if ( item.GetType( ) == typeof( TechAppTrade ) ) {
                TechAppTrade techApp = item as TechAppTrade;
                string techAppKey = techApp.GetTechAppKey();
                // Two trades count as similar only when index, displayed legend and key all match.
                isSame = techApp != null && GetParameter( ) == item.GetParameter( ) && GetParameterLegend( ) == item.GetParameterLegend( ) && techApplicationKey==techAppKey;
            }
            return isSame;
        }
    }
}
