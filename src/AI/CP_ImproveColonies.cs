/*
 * Plan whose OnBegin queues tax management, upgrade building and research tasks on its planner.
 */
namespace AI {

	[GameData]
    public class CP_ImproveColonies : Plan {

		public CP_ImproveColonies() {

		}

		public override string ToString() {
			return "Improve Colonies";
		}

		public override void OnBegin() {
			planner.AddTask(new T_ManageTaxes());
			planner.AddTask(new T_BuildUpgrades());
			planner.AddTask(new T_Research());
		}
    }
}
