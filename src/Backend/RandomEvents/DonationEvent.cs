/*
 * Random event that grants credits to the target civilization. The amount is picked at
 * construction from a range in the template attribute and is added when the attributes are
 * applied.
 */
using System;

using Backend.Settlements;
using Backend.Core;
using Backend.Civilizations;

namespace Backend.RandomEvents
{
	[GameDataAttribute]
	public class DonationEvent : RandomEventBase
	{
		private const string CREDITS_AMOUNT = "creditsAmount";

        public int amount;

		public DonationEvent () {}

		public DonationEvent(Universe localUniverse, RandomEvent template, Civilization civ, Colony colony) : base(localUniverse, template, civ, colony) 
		{
			// The attribute holds two integers separated by '/', such as "10/50", which bound the
			// random amount.
			var availableAmounts = templateEvent.attributes[CREDITS_AMOUNT].Split('/');
			var amountParsed = int.Parse(availableAmounts[0].Trim());
			var amountParsed2 = int.Parse(availableAmounts[1].Trim());
			// The seed combines the universe's initial seed with the current turn.
			var eventRandom = new GameRandom(localUniverse.initialSeed+universe.turn);

			amount = eventRandom.Next(amountParsed, amountParsed2);
		}

		public override void ApplyAttributes()
		{
            targetCiv.billionCredits += amount;
            // The amount is also stored as text in ucpName.
            ucpName = amount.ToString();
		}
	}
}
