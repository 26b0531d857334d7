/*
 * An order that sets a squadron's engagement profile and its preferred range band, both bounds
 * given as fractions of the lead ship's weaponsEffectiveRange, all in OnEnter.
 */
using UnityEngine;
using GameCore.Utils;
namespace Backend.Tactical
{
    [GameData()]
    public class TacticalOrderChangeProfile : TacticalSquadronOrder
    {
		public string profileKey;

        public TacticalOrderChangeProfile() : base()
        {
        }

        public TacticalOrderChangeProfile(string profileKey) : base()
        {
			this.profileKey = profileKey;
        }

        public TacticalOrderChangeProfile(TacticalSquadron squadron, string profileKey) : base(squadron)
        {
			this.profileKey = profileKey;
        }

        public override bool IsFreeToEngage()
        {
            return true;
        }

        public override void OnEnter()
        {
			// With an effective range of 200, sniper gives 150 to 190, blitzer 100 to 150, brawler
			// 70 to 120 for a capital ship or 70 to 110 otherwise, and any unmatched key, engage
			// included, gives 80 to 160.
			if (profileKey == "sniper") {
				squadron.minRange = squadron.leadShip.weaponsEffectiveRange * 0.75f;
				squadron.maxRange = squadron.leadShip.weaponsEffectiveRange * 0.95f;
				squadron.currentProfile = TacticalSquadron.Profile.sniper;
			} else if (profileKey == "blitzer") {
				squadron.minRange = squadron.leadShip.weaponsEffectiveRange * 0.5f;
				squadron.maxRange = squadron.leadShip.weaponsEffectiveRange * 0.75f;
				squadron.currentProfile = TacticalSquadron.Profile.blitzer;
			} else if (profileKey == "brawler") {
				squadron.minRange = squadron.leadShip.weaponsEffectiveRange * (squadron.leadShip.IsCapitalShip() ? 0.35f : 0.35f);
				squadron.maxRange = squadron.leadShip.weaponsEffectiveRange * (squadron.leadShip.IsCapitalShip() ? 0.6f : 0.55f);
				squadron.currentProfile = TacticalSquadron.Profile.brawler;
			} else{
				squadron.currentProfile = TacticalSquadron.Profile.engage;
				if (squadron.leadShip.IsCapitalShip()) {
					squadron.minRange = squadron.leadShip.weaponsEffectiveRange * 0.4f;
					squadron.maxRange = squadron.leadShip.weaponsEffectiveRange * 0.8f;
				} else {
					squadron.minRange = squadron.leadShip.weaponsEffectiveRange * 0.4f;
					squadron.maxRange = squadron.leadShip.weaponsEffectiveRange * 0.8f;
				}
			}
        }

        /// <summary>
        /// Run returns true on its first call, as in the formation order.
        /// </summary>
        public override bool Run(float deltaTime)
        {
			return true;

		}

		public override bool IsPriorityOrder()
		{
			return true;
		}

		public override bool IsUnique()
		{
			return true;
		}
    }
}
