using System.Collections.Generic;
using UnityEngine;

namespace VRopter.People
{
    // The behaviour VM's state of one person: its attributes, its stack of running programs and
    // what it has selected.
    public sealed class PersonContext
    {
        // The save record holds 48 attributes (0x140 up to the carrier id at 0x1A0) and 12 frames.
        public const int AttributeCount = 48;
        public const int MaxDepth = 12;

        // One running program: where it is and its six locals.
        public sealed class Frame
        {
            public int program;
            public int record;
            public ushort[] locals = new ushort[6];
        }

        public readonly ushort[] attrs = new ushort[AttributeCount];
        public readonly List<Frame> stack = new List<Frame>();
        public PeopleRandom rng;

        // Set by the VM to have the person removed after the tick.
        public bool despawn;
        // A clip queued by move and chat code, applied once after the VM has run.
        public string pendingAnim;

        public bool hasSelection;
        public object selected;
        // In grid-local tile units, like Person.Local.
        public Vector3 selectedPoint;

        public object interactionSource;
        public int reactionParameter;

        // The state lives in the NewState attribute, which is what the save reads back.
        public int State => attrs[(int)PA.NewState];

        // Enters a state: its program replaces whatever was running.
        public void SetState(int state)
        {
            attrs[(int)PA.NewState] = (ushort)state;
            ResetToState(state);
        }

        public void ResetToState(int state) => StartProgram(PeopleRules.StateProgram(state));

        public void StartProgram(int program)
        {
            stack.Clear();
            stack.Add(new Frame { program = program });
        }

        // Runs a program on top of the current one, which resumes when it returns; a full stack
        // drops the call.
        public void PushProgram(int program)
        {
            if (stack.Count < MaxDepth) stack.Add(new Frame { program = program });
        }

        // A reaction is refused on a full stack, or while the same reaction is already on top, so
        // repeated bumps don't pile it up.
        public bool PushReaction(int program)
        {
            if (stack.Count >= MaxDepth) return false;
            if (stack.Count > 0 && stack[stack.Count - 1].program == program) return false;
            stack.Add(new Frame { program = program });
            return true;
        }

        public void ClearSelection()
        {
            hasSelection = false;
            selected = null;
            selectedPoint = default;
        }
    }
}
