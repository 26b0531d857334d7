/*
 * Advances tactical battles in fixed ticks, keeping every live instance in a static list that
 * TickBattles and RunBattles walk, optionally filtered by universe. A simulated battle runs
 * without pauses: each tick lets every admiral act, applies the orders its task forces queued, and
 * advances the battlefield until the battle ends or times out. An interactive battle runs in
 * steps: on the server, every STEP_DURATION ms of accumulated ticks gathers AI and queued orders
 * and dispatches them as an ActionTacticalStep, while each instance executes only steps handed in
 * through PushStep, oldest first. When Run catches an exception, including the TimeoutException it
 * throws itself, a simulated battle's attack action is rerun with both tactical flags cleared, and
 * the battlefield is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Backend;
using Backend.Core;
using Backend.Civilizations;
using Backend.Galaxy;

namespace Backend.Tactical
{
	public class TacticalRealtime : IDisposable
	{
		private const int STEP_TOLERANCE = 2;
		private const int STEP_DURATION = 50;
		public const int TICK_TIME = 33;
		/// <summary>
		/// Integer division gives 1000 / 33 = 30, so this is 30 * 60 = 1800.
		/// </summary>
		public const int TICKS_IN_A_MINUTE = (1000/ TICK_TIME) * 60;
		/// <summary>
		/// A simulated battle counts as timed out once its internal turn passes this value.
		/// </summary>
		private const int MAX_SIM_TICKS = 27000;
		private const int MAX_SIM_TIME = 30000;

		/// <summary>
		/// Tick length used by Run when the first task force on each side is AI controlled.
		/// </summary>
		public static int TICK_TIME_AI = TICK_TIME;
		/// <summary>
		/// The constructor adds each instance here and Dispose removes it; the list is shared by
		/// every universe.
		/// </summary>
		public static List<TacticalRealtime> battles = new List<TacticalRealtime>();

		public static void TickBattles(Universe universe = null)
		{
			for (var i = 0; i < battles.Count; i++) {
				if ((universe != null) && (battles[i].battlefield.universe != universe)) {
					continue;
				}
				// Under the battlefield's lock, as its actions and the interface's reads are; a battle its end
				// stopped while this waited for the lock is not ticked.
				var battle = battles[i];
				lock (battle.battlefield) {
					if (battle.active)
						battle.Tick(TICK_TIME);
				}
			}
		}

		/// <summary>
		/// Run returns only after its loop exits, so the battles here run one after another on the
		/// calling thread.
		/// </summary>
		public static void RunBattles(Universe universe = null)
		{
			for (var i = 0; i < battles.Count; i++) {
				if ((universe != null) && (battles[i].battlefield.universe != universe)) {
					continue;
				}
				RunBattle(battles[i]);
			}
		}

		public static void RunBattle(TacticalRealtime battle)
		{
			battle.Run();
		}

		/// <summary>
		/// Volatile so that a Dispose on another thread stops both the Run loop and TickBattles.
		/// </summary>
		private volatile bool active = true;
		public List<TurnEvent> turnEvents = new List<TurnEvent>();
		/// <summary>
		/// These events ride along with the next broadcast step and are then cleared.
		/// </summary>
		public List<TurnEvent> turnEventsToSend = new List<TurnEvent>();

		private Battlefield battlefield;

		private List<ActionTacticalStep> gameSteps;

		private bool processing;
		/// <summary>
		/// Starting at one full step lets the first tick of a processing instance reach a step
		/// boundary at once.
		/// </summary>
		private int stepTime = STEP_DURATION;
		private int stepIndex;
		/// <summary>
		/// Starts at TICK_TIME, so the first frame runs one tick when tickTime equals TICK_TIME.
		/// </summary>
		private int frameTime = TICK_TIME;
		public Stopwatch simulatingTime;
		public bool failSafeActivated;
		public TacticalRealtime(Battlefield battlefield)
		{
			this.battlefield = battlefield;
			gameSteps = new List<ActionTacticalStep>();
			battles.Add(this);

			// The server processes from the start; other instances wait until a step arrives (see
			// Tick).
			processing = battlefield.universe.IsServer;
		}

		public void Dispose()
		{
			active = false;
			battles.Remove(this);
		}

		private void Run()
		{
			// Only the first force of each side is checked, and each side must have at least one
			// force.
			var isAIBattle = battlefield.GetFaction(TaskForce.BattlefieldSide.Attacker).forces[0].isAIControlled &&
			                 battlefield.GetFaction(TaskForce.BattlefieldSide.Defender).forces[0].isAIControlled;

			var tickTime = isAIBattle ? TICK_TIME_AI : TICK_TIME;

			// This is a static flag, so it applies to every TacticalShip and is not reset here.
			TacticalShip.DISABLE_AVOIDANCE = isAIBattle;

			try {
				var updateStopwatch = new Stopwatch();
				while (active) {
					if (battlefield.isSimulatedBattle) {
						if (battlefield.HasBattleEnded()) {
							break;
						}
						if (CheckSimulatedTimeOut() || battlefield.timedOut) {
							throw new TimeoutException(
								"Tactical simulation timed out, using old simulation. MicroTurns: " +
								battlefield.internalTurn);
						}
						Tick(tickTime);
					} else {
						updateStopwatch.Start();
						// A fixed-step accumulator: it runs as many whole ticks as frameTime
						// covers and carries the rest, for example frameTime 70 with tickTime 33
						// runs two ticks and leaves 4.
						while (frameTime >= tickTime) {
							Tick(tickTime);
							frameTime -= tickTime;
						}
						updateStopwatch.Stop();
						var sleepTime = Math.Max(tickTime - (int)updateStopwatch.ElapsedMilliseconds, 0);
						Thread.Sleep(sleepTime);
						// Elapsed time is taken as the sleep requested plus the update time, not
						// measured across the sleep.
						var timeElapsed = sleepTime + (int)updateStopwatch.ElapsedMilliseconds;
						frameTime += timeElapsed;
						updateStopwatch.Reset();
					}
				}
			} catch (TimeoutException ex) {
				failSafeActivated = true;
				Client.LogWarning(ex.Message);
			} catch (Exception ex) {
				failSafeActivated = true;
				Client.LogError(ex.Message);
				Client.LogError(ex.StackTrace);
			}

			if (failSafeActivated) {
				if (battlefield.isSimulatedBattle) {
					// This marks the battle unresolved and clears both tactical flags on the
					// original attack action before it is run and broadcast again.
					battlefield.couldntResolveBattle = true;
					battlefield.actionFleetAttack.tacticalCombat = false;
					battlefield.actionFleetAttack.tacticalSimulate = false;
					if (battlefield.isIACombat) {
						Server.Get().RunAndBroadcast(battlefield.actionFleetAttack);
					} else {
						Server.Get().RunAndBroadcast(battlefield.actionFleetAttack);
					}
				}
				battlefield.Destroy();
			}
		}

		private void Tick(int deltaTime)
		{
			// Simulated ticks execute AI orders in the same tick they are issued, and deltaTime in
			// ms is converted to seconds.
			if (battlefield.isSimulatedBattle) {
				ProcessAI();
				ExecuteOrders(GetStepData());
				battlefield.Process(deltaTime * 0.001f);
				return;
			}

			if (processing) {
				stepTime += deltaTime;
				if (stepTime >= STEP_DURATION) {
					if (battlefield.universe.IsServer) {
						ProcessAI();
						BroadcastStepData();
					}
					// Need to wait for server to broadcast steps.
					if (gameSteps.Count == 0) {
						// Undoing this tick's addition keeps stepTime at the threshold, so the
						// step is retried next tick and the battlefield doesn't advance meanwhile.
						stepTime -= deltaTime;
						return;
					}
					// Subtracting the step length keeps the overshoot, for example 50 + 33 = 83
					// leaves 33 after the step.
					stepTime -= STEP_DURATION;
					var step = gameSteps[0];
					gameSteps.RemoveAt(0);
					ExecuteOrders(step.orders);
					stepIndex++;
				}
				battlefield.Process((float)deltaTime / 1000);
			} else {
				// A non-processing instance switches over on the tick that sees a step, but that
				// tick doesn't advance the battle.
				if (gameSteps.Count > 0) {
					processing = true;
				}
			}
		}

		/// <summary>
		/// Squadron orders go to their squadron and are skipped if it is gone; admiral orders go to
		/// the admiral of their task force, which must exist; any other type is only logged.
		/// </summary>
		private void ExecuteOrders(List<TacticalOrderEnvelope> orders)
		{
			for (var i = 0; i < orders.Count; i++) {
				var orderEntry = orders[i];
				if (orderEntry.GetOrder() is TacticalSquadronOrder) {
					var squad = battlefield.GetObject<TacticalSquadron>(orderEntry.GetOrder<TacticalSquadronOrder>().squadronID);
					if (squad == null) {
						// Assume it got destroyed
						continue;
					}
					squad.TakeOrder(orderEntry);
				} else if (orderEntry.GetOrder() is TacticalAdmiralOrder) {
					var tf = battlefield.GetObject<TaskForce>(orderEntry.GetOrder<TacticalAdmiralOrder>().taskForceID);
					tf.admiral.TakeOrder(orderEntry.GetOrder<TacticalAdmiralOrder>());
				} else {
					Client.LogError("Unknown order type: " + orderEntry.GetOrder());
				}
			}
		}

		/// <summary>
		/// Calls TakeActions on the admiral of every task force in factions 0 and 1, in that order.
		/// </summary>
		private void ProcessAI()
		{
			for (var faction = 0; faction < 2; faction++) {
				for (var i = 0; i < battlefield.factions[faction].forces.Count; i++) {
					battlefield.factions[faction].forces[i].admiral.TakeActions();
				}
			}
		}

		/// <summary>
		/// Drains the queued orders of every task force, side 0 before side 1, so each order is
		/// returned once.
		/// </summary>
		private List<TacticalOrderEnvelope> GetStepData()
		{
			var orders = new List<TacticalOrderEnvelope>();

			for (var side = 0; side < 2; side++) {
				for (var i = 0; i < battlefield.factions[side].forces.Count; i++) {
					var tf = battlefield.factions[side].forces[i];
					orders.AddRange(tf.orders);
					tf.orders.Clear();
				}
			}
			return orders;
		}

		private void BroadcastStepData()
		{
			battlefield.universe.DispatchAction(new ActionTacticalStep(GetStepData(), turnEventsToSend));
			turnEventsToSend.Clear();
		}

		public void PushStep(ActionTacticalStep step)
		{
			gameSteps.Add(step);
		}

		/// <summary>
		/// Returns the lowest gameStepIndex among non-AI task forces, or int.MaxValue when every
		/// force is AI controlled.
		/// </summary>
		private int GetLowestGameStep()
		{
			var step = int.MaxValue;
			for (var side = 0; side < 2; side++) {
				for (var i = 0; i < battlefield.factions[side].forces.Count; i++) {
					var tf = battlefield.factions[side].forces[i];
					if (tf.isAIControlled) {
						continue;
					}
					if (tf.gameStepIndex < step) {
						step = tf.gameStepIndex;
					}
				}
			}
			return step;
		}

		/// <summary>
		/// Returns true at once if the battlefield is already marked as timed out; otherwise only
		/// the server checks elapsed time and turns, and any other instance returns false.
		/// </summary>
		private bool CheckSimulatedTimeOut()
		{
			if (battlefield.timedOut) {
				return true;
			}

			if (battlefield.universe.IsServer) {
				// The stopwatch starts on the first check, so time is measured from the first
				// simulated tick.
				if (simulatingTime == null) {
					simulatingTime = new Stopwatch();
					simulatingTime.Start();
				}

				var antaranCivilization = battlefield.universe.GetAntaranCivilization();
				var isBattleOverAnantaranPortal = battlefield.battleNode is Star && (battlefield.battleNode as Star).IsAntaranPortal();
				var isAntaranBattle = antaranCivilization != null && (antaranCivilization.ID == battlefield.attackerCivID || antaranCivilization.ID == battlefield.defenderCivID);
				var isAntaranBattleOverPortal = isBattleOverAnantaranPortal && isAntaranBattle;
				// For example 40 ships give 60000 + 40 * 250 = 70000 ms, which doubles to 140000
				// for an Antaran battle over an Antaran portal.
				var timeoutLimit = 60000 + battlefield.initialShipCount * 250;
				if (isAntaranBattleOverPortal) {
					timeoutLimit *= 2;
				}
				if (simulatingTime.ElapsedMilliseconds > timeoutLimit || battlefield.internalTurn > MAX_SIM_TICKS) {
					// The timeout action is broadcast before returning true, and Run then throws
					// its TimeoutException.
					Server.Get().RunAndBroadcast(new ActionTacticalSimulatedTimeout());
					return true;
				}
			}
			return false;
		}
	} // class TacticalRealtime
} // namespace Backend.Tactical
