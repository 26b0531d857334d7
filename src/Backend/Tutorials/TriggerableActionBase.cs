/*
 * Base for tutorial actions: each subclass captures its data at construction and does its work in
 * Execute.
 */
namespace Backend.Tutorials
{
    public abstract class TriggerableActionBase
    {
        public abstract void Execute();
    }
}
