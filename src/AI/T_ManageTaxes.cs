/*
 * Task that steers the civilization's tax level by sending SetTaxationLevel commands. After an
 * opening wait, each run follows fixed steps. It lowers tax one step if a large colony has low
 * morale. Otherwise it picks a level from economy awareness or a morale band. It then forces
 * NeedMoneyTax when the balance, minus a reserve, is negative. SetTaxes tries any lowered level
 * provisionally and reverts it if the budget goes negative. It records the shortfall in
 * proMan.TaxBalanceReserve, which Run later subtracts from the balance.
 */
using Backend.Civilizations;
using Backend.Core;

namespace AI {
    [GameData]
    public class T_ManageTaxes : Task {

        /// <summary>
        /// The opening ends once the turn exceeds 30 or the colony count exceeds 3, for example on
        /// turn 31 or with 4 colonies.
        /// </summary>
        public static int OpeningTurnsThreshold = 30;
        public static int OpeningColoniesThreshold = 3;
        public static int RichThreshold = 10000;
        public static int ReallyPoorThreshold = -30;
        public static float MoraleThreshold = 0.75f;
        public static float GoodStandingEconomyThreshold = .75f;


        public static Civilization.TaxationLevels StartingTax = Civilization.TaxationLevels.Thirty;
        /// <summary>
        /// Has no initializer, so it holds the enum's zero value unless assigned.
        /// </summary>
        public static Civilization.TaxationLevels TaxFor030Morale;
        public static Civilization.TaxationLevels TaxFor3160Morale = Civilization.TaxationLevels.Ten;
        public static Civilization.TaxationLevels TaxFor7185Morale = Civilization.TaxationLevels.Thirty;
        public static Civilization.TaxationLevels TaxFor86100Morale = Civilization.TaxationLevels.Fourty;	//40% Tax if Morale up to 100%
        public static Civilization.TaxationLevels NeedMoneyTax = Civilization.TaxationLevels.Fourty;			//40% Tax how ever much morale is available.
        public static Civilization.TaxationLevels GoodStandingTax = Civilization.TaxationLevels.Thirty;			//30% Tax how ever much morale is available.
        public static Civilization.TaxationLevels GetOutOfBankruptcyTax = Civilization.TaxationLevels.Fifty;	//50% Tax how ever much morale is available.


        public float morale;
        public float totalUpkeep;
        public float totalIncome;
        public float balance;

        public Civilization civ;
        /// <summary>
        /// Once cleared, nothing in this class sets it back to true.
        /// </summary>
        public bool FirstTimeWait = true;
        private bool moraleTaxHandled;

        public T_ManageTaxes() {

        }

        public override string ToString()
        {
            return "Manage Taxes";
        }

        public override void OnBegin()
        {
            civ = planner.player.civilization;
            // civ must be assigned before SetTaxes, which uses it for upkeep and income.
            SetTaxes(StartingTax);
            base.OnBegin();
        }

        public override void Run () {

			// Taxes are managed only while the player is in the Start state.
			if (planner.player.state != Backend.AI.AIState.Start) {
				return;
			}

			civ = planner.player.civilization;

			int strikers = 0;
			int population = 0;

			foreach (var col in planner.player.civilization.Colonies) {
				strikers += col.Strikers;
				population += col.Population;
			}

			if (FirstTimeWait) {
				if (planner.player.civilization.universe.turn > OpeningTurnsThreshold || planner.player.civilization.colonies.Count > OpeningColoniesThreshold) {
					FirstTimeWait = false;
				}
			} else {


				moraleTaxHandled = false;
				foreach (Backend.Settlements.Colony colony in planner.player.civilization.Colonies) {
					// Needs three things: morale under tolerance, a tax above the lowest level,
					// and population divided by 10 above revolt tolerance. The division is
					// integer, so a population of 45 counts as 4.
					if (colony.Morale < Backend.Settlements.Colony.MORALE_TOLERANCE && planner.player.civilization.taxation > 0 && (colony.Population / 10) > Backend.Settlements.Colony.REVOLT_TOLERANCE) {
						SetTaxes(planner.player.civilization.taxation - 1); //lower 10%
						moraleTaxHandled = true;
						// The break limits this to one step down per run.
						break;
					}
				}


				if (!moraleTaxHandled) {

					if (planner.player.awareness.Economy.value >= GoodStandingEconomyThreshold) {
						SetTaxes(GoodStandingTax);
					} else {
						// Awareness is scaled to a percentage and mapped to bands. For example,
						// 0.7 becomes 70, which is below 85, so TaxFor7185Morale applies.
						morale = planner.player.awareness.Morale.value * 100;
						if (morale < 30) {
							SetTaxes(TaxFor030Morale);
						} else if (morale < 60) {
							SetTaxes(TaxFor3160Morale);
						} else if (morale < 85) {
							SetTaxes(TaxFor7185Morale);
						} else {
							SetTaxes(TaxFor86100Morale);
						}
					}
				}

				totalUpkeep = civ.CalculateTotalUpkeep();
				totalIncome = civ.CalculateTotalIncome();
				// Upkeep and income are added together, then the reserve left by a reverted cut in
				// SetTaxes is subtracted.
				balance = totalUpkeep + totalIncome - planner.player.proMan.TotalBalanceReserve;

				if (balance < 0) {
					// Runs after the morale step, so a negative balance overrides whatever level
					// was just chosen.
					SetTaxes(NeedMoneyTax);
				}
			}
			base.Run();
		}

		/// <summary>
		/// A lower level is sent first, then the balance is recomputed without the reserve. If it
		/// is negative, the shortfall is stored and the previous level is sent back. For example, a
		/// balance of -200 gives a reserve of 200. A higher level is sent only if it differs from
		/// the current one.
		/// </summary>
		public void SetTaxes(Civilization.TaxationLevels tax) {

			Civilization.TaxationLevels studyTax = planner.player.civilization.taxation;
			if (tax < planner.player.civilization.taxation) { // need to check reserves if lowering tax
				planner.player.Send(new SetTaxationLevel(planner.player.civilization.ID, tax));
				totalUpkeep = civ.CalculateTotalUpkeep();
				totalIncome = civ.CalculateTotalIncome();
				balance = totalUpkeep + totalIncome;
				if (balance < 0) {
					planner.player.proMan.TaxBalanceReserve = -balance;
					planner.player.Send(new SetTaxationLevel(civ.ID, studyTax));
				} else {
					planner.player.proMan.TaxBalanceReserve = 0;
					planner.player.proMan.TaxUpdated = true;
				}
			} else { // request or instant
				if (studyTax != tax) {
					planner.player.proMan.TaxUpdated = true;
					planner.player.Send(new SetTaxationLevel(civ.ID, tax));
				}
			}
		}
    }
}
