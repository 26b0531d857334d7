/*
 * Base class for a planner-owned unit of work whose OnBegin, Run, OnEnd and GetStatusString hooks
 * are empty until overridden. TaskLog keeps a bounded queue of turn-stamped messages and sets
 * newLogs to flag fresh entries.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

namespace AI
{

    [GameDataAttribute]
    public class Task
    {
        [NonSerialized()]
        public Queue<string> log = new Queue<string>();
        /// <summary>
        /// Beyond this cap TaskLog drops the oldest entries, so a 51st message evicts the first.
        /// </summary>
        private const int MAX_LOG_SIZE = 50;
        [NonSerialized()]
        public bool newLogs = true;
        public Planner planner;
        [NonSerialized()]
        public long totalTime;
        public Task.Status status;

        public enum Status
        {
            NotStarted, Running
        }
        public virtual void OnBegin()
        {
        }

        public virtual void Run()
        {
        }

        public virtual void OnEnd()
        {
        }

        /// <summary>
        /// Calls to this method are removed entirely unless DEBUG_BRILALIO is defined, so arguments
        /// are not evaluated.
        /// </summary>
        [Conditional("DEBUG_BRILALIO")]
        public void TaskLog(string message)
        {
            // The stamp reads the turn through planner, so planner must be set before logging in a
            // debug build.
            log.Enqueue("[" + planner.player.civilization.universe.turn + "] " + message);
            while (log.Count > MAX_LOG_SIZE)
            {
                log.Dequeue();
            }
            newLogs = true;
        }

        public virtual string GetStatusString()
        {
            return string.Empty;
        }
    }
}
