namespace VRopter.People
{
    public enum TickResult
    {
        // The program goes on next tick.
        Running,
        // The program ended the person: it is removed.
        Stopped,
        // The program broke down: the person's state program starts again.
        Failed,
    }

    // A step toward the selection. NoTarget is first: a default result must not read as moving.
    public enum StepResult
    {
        NoTarget,
        Arrived,
        Blocked,
        Moving,
    }

    // What a person offers the behaviour VM; Person implements it.
    public interface IPersonWorld
    {
    }

    // The behaviour VM: runs the BHAV programs of people.df, one step per person tick, on the
    // program at the top of the person's stack.
    public static class BehaviorVM
    {
        public static TickResult Tick(PersonContext context, PeopleBehaviors behaviors, IPersonWorld person)
        {
            // TODO(people): interpret the records of the program on top of context.stack
            // (tokens, true/false branches, calls and returns) through the person's services.
            return TickResult.Running;
        }
    }
}
