/*
 * Drives one AI player's plan and its task list each turn: SetPlan swaps in a plan of a given
 * type, Run forwards to that plan, and RunTasks starts and runs the queued tasks in list order.
 * Tasks reach the list through AddTask, and switching plans ends running tasks and empties the
 * list.
 */
using System;
using System.Collections.Generic;
using Backend.Core;
using Diagnostics = System.Diagnostics;

namespace AI
{
	[GameDataAttribute]
	public class Planner
	{
		public AIPlayer player;
		public Plan plan;
		public List<Task> tasks;
		public string name;

		public Planner()
		{
			tasks = new List<Task>();
		}

		public Planner(AIPlayer player, string name)
		{
			this.player = player;
			this.name = name;

			tasks = new List<Task>();
		}

		/// <summary>
		/// Only running tasks get OnEnd; tasks that never began are dropped without any callback.
		/// </summary>
		private void ClearTasks()
		{
			foreach (var task in this.tasks) {
				if (task.status == Task.Status.Running)
					task.OnEnd();
			}

			this.tasks.Clear();
		}

		public Task AddTask(Task newTask)
		{
			// Only fresh tasks are accepted, so OnBegin is called once per task, by RunTasks.
			if (newTask.status != Task.Status.NotStarted) {
				throw new InvalidOperationException("Cannot add a task that has already started");
			}

			newTask.planner = this;
			this.tasks.Add(newTask);
			return newTask;
		}

		public void InitTasks()
		{
			foreach (var task in this.tasks)
				task.totalTime = 0L;
		}

		public void RunTasks()
		{
			// The lock is checked before any task and again after each running task, so once it is
			// set the remaining tasks wait for a later call; tasks in any other status are
			// skipped.
			if (Server.Get().IsAILocked())
				return;
			foreach (var task in this.tasks) {

				if (task.status == Task.Status.NotStarted) {
					task.OnBegin();
					task.status = Task.Status.Running;
				}

				if (task.status == Task.Status.Running) {
					var watch = new Diagnostics.Stopwatch ();
					watch.Start ();
					task.Run();
					watch.Stop ();
					if(watch.Elapsed.TotalSeconds > 0.25)
						Client.Log ("Planner::RunTasks()::" + player.civilization.Name + " " + task.ToString() + " time = " + watch.Elapsed.TotalSeconds);

					// If this ends up being a performance hit, consider better ways to split long engine operations over turns.
					if (Server.Get ().IsAILocked ())
						return;
				}
			}
		}

		public T SetPlan<T>() where T : Plan, new()
		{
			// Asking for the current plan's type keeps that plan and its tasks; otherwise the old
			// plan ends and the tasks clear before the new plan's OnBegin, so any tasks it adds
			// there are kept.
			if(plan is T) {
				// Do nothing
			}
			else {
				if(plan != null)
					plan.OnEnd();

				ClearTasks();
				plan = new T();
				plan.player = this.player;
				plan.planner = this;
				plan.OnBegin();
			}

			return plan as T;
		}

		public virtual void Run()
		{
			if(this.plan != null) {
				this.plan.Run();
			}
		}

		private void Log(string message)
		{
			Client.Log("AI|[" + player.civilization.universe.turn + "] " + message);
		}
	}
}
