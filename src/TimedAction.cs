/*
 * Runs actions after a delay measured by a stopwatch that starts on the first Update. Add runs an
 * action at once when its delay is zero or less and otherwise queues it. Each Update subtracts the
 * milliseconds elapsed since the previous Update from every pending delay, then runs and removes
 * the actions that reach zero.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Backend.Core;

public class TimedAction
{
    private Stopwatch stopwatch;
    /// <summary>
    /// Stopwatch reading from the previous Update, starting at 0.
    /// </summary>
    long lastMS;
    private List<Item> items = new List<Item>();

    #region Variables Declaration
    class Item
    {
        public Action action;
        public long timeInMS;

        public Item(Action action, long timeInMS)
        {
            this.action = action;
            this.timeInMS = timeInMS;
        }
    }
    #endregion

    

    public TimedAction()
    {
    }

    #region Public Functions

    public void Add(Action action, long timeInMS)
    {
        if (timeInMS <= 0)
        {
            action();
            return;
        }
        Client.Log($"Adding delayed action with {timeInMS} ms");
        items.Add(new Item(action, timeInMS));
    }

    public void Update()
    {
        if (stopwatch == null)
        {
            stopwatch = new Stopwatch();
            stopwatch.Start();
        }

        // On the first call the stopwatch has only just started, so time before it is not counted.
        // An action added with 500 ms before the first Update fires about 500 ms after that
        // Update.
        long lastMS = stopwatch.ElapsedMilliseconds;
        long diffMS = lastMS - this.lastMS;
        this.lastMS = lastMS;

        // Iterates backward so RemoveAt does not shift items not yet visited.
        for (int i = items.Count - 1; i >= 0; i--)
        {
            var item = items[i];
            if (item.timeInMS > 0)
            {
                // With 100 ms left and 120 ms elapsed, the value becomes -20, so the action runs
                // in this Update.
                item.timeInMS -= diffMS;
                if (item.timeInMS <= 0)
                {
                    Client.Log($"Executing timed action.");
                    item.action();
                    items.RemoveAt(i);
                }
            }
        }
    }
    #endregion
}
