namespace VRopter.People
{
    // The behaviour VM's tokens: the first field of a BHAV record. Each record runs one token on
    // its arguments a0..a3 and goes on to its true or false next record by the outcome. Next
    // values 0 and up are records of the same program; -1 returns true and -2 returns false to
    // the caller (a Call record branches on it; a reaction pushed from outside simply ends and the
    // program below goes on where it was). The state program itself returning true ends the
    // person (Stopped), returning false starts it again (Failed).
    //
    // A tick runs records until one of them acts (marked *), or at most 32 of them; the others
    // (tests, settings, calls) take no time. An acting token that is still at work (a walk not yet
    // arrived, a wait, a fall) runs again next tick. Attributes are PA indices; locals are the
    // frame's six words, local 5 being Wait's counter.
    //
    //  0 Nop                       true
    //  1 Call program             runs the program on top; branches on what it returns
    //  2 Random n                 true one time in n
    //  3 SetAttr attr value       true
    //  4 TestAttr attr op value   op 0 ==, 1 !=, 2 <, 3 >, compared signed
    //  5 AddAttr attr delta       true
    //  6 SetLocal local value     true
    //  7 DecLocal local           true and one less while above 0, else false
    //  8 Wait* ticks extra        waits ticks plus a random 0..extra-1, then true
    //  9 Face f turn              f 0..7 that facing, 8 a random one, 9 turn clockwise by turn
    // 10 Anim a0 a1               the clip whose mnemonic a0 a1 hold, shown after the tick
    // 11 Despawn                  the person is removed after the tick
    // 12 TestState state          the person's state is state
    // 20 Move*                    one step ahead (MoveStep); false when refused
    // 21 Snap                     onto the surface below
    // 22 SetHome                  the home tile becomes the tile stood on
    // 23 TileClass class          the tile's class is class (0xFFFF for -1)
    // 24 TileBuilding byte        the tile's building byte is byte
    // 25 EveryTicks n             the crowd's tick counter is a multiple of n
    // 26 Serviceable              the tile may be landed on
    // 27 OnHomeTile               on the home tile or in its building
    // 30 Select object tiles      selects the nearest of the object class within tiles
    // 31 FaceSelection            32 FaceAwayFromSelection
    // 33 StepTo*                  a step toward the selection: true arrived, false blocked or gone
    // 34 FaceSource toward        toward (1) or away from (0) whoever interacted
    // 35 ChatBack                 chats back at whoever interacted
    // 36 PushReaction program     pushes the program on the selected person
    // 37 SelectionIsHeli          38 SelectionWithin units
    // 40 ProbeSpot local          the player's spotlight on this tile: faces the helicopter, band to local
    // 41 Proximity test           ProximityTest: 0 heli grounded, 1 heli near the ground, 2 carrier
    //                             near the ground, 3 carrier still, 4 a selected heli near the ground
    // 42 HeliSlower speed         the player's helicopter is slower than speed
    // 45 Voice event flags        flags 1 take a dialogue slot, 2 positionless, 4 heard even aboard
    // 46 StopVoice                47 VoicePlaying
    // 50 SetState state           a new state with no owning event; its program replaces this one
    // 51 ReturnToAmbient          52 LeaveTheMap
    // 53 PostOutcome n            54 PostSelectionOutcome n
    // 55 MeasureRiot radius min   faces the riot crowd; true when its agitation is at least min
    // 56 JoinRiot
    // 57 FaceFire radius tiles    faces the nearest burning tile; true when it is within tiles
    // 58 MedevacBelow n           fewer than n medevac incidents are going
    // 59 Collapse                 becomes a medevac victim
    // 60 HiddenInState state      61 MessageVehicle message
    // 62 SelectVehicle            the owning vehicle, else the player's helicopter
    // 70 CanAlight                71 Alight
    // 72 Board                    mounts the selection (helicopter, harness, person)
    // 73 PickUp                   74 PutDown
    // 75 SelectCarried down       selects the first rider; down 1 sets it down, 0 hands it to the selection
    // 76 IsCarrying               77 ShowCarried          78 RemoveSelection
    // 79 HarnessUp                into the seats once the harness is stowed
    // 80 OnPlayerHeli             81 OnHarness            82 Riding
    // 83 RoomAboard n             the selection has room for n more
    // 84 SelectVictimAboard       a medevac victim or a marked person seated in the player's helicopter
    // 85 SeatMood mood            the seat portrait's face
    // 90 Throw* at incendiary     at the selection (1) or lobbed ahead (0)
    // 91 Fall*                    falls to the surface: true landed, false died or collapsed
    // 92 TryAbduct                93 Abduct*  pulled toward the abductor; true once there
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
        // movement and the tile
        bool MoveStep(PersonContext c);
        void SnapToSurface();
        bool TryGetTile(out int x, out int y);
        int TileClass { get; }
        int TileBuilding { get; }
        int TickCounter { get; }
        bool IsTileServiceable { get; }
        bool IsOnHomeTile { get; }

        // selection
        bool SelectObject(PersonContext c, int objectClass, out int tileDistance);
        bool FaceSelection(PersonContext c);
        bool FaceAwayFromSelection(PersonContext c);
        StepResult StepTowardSelection(PersonContext c);
        bool FaceInteractionSource(PersonContext c, bool toward);
        void ReactToInteractionSource(PersonContext c);
        bool PushReactionOnSelection(PersonContext c, int program);
        bool IsSelectionPlayerHelicopter(PersonContext c);
        bool IsSelectionWithinUnits(PersonContext c, int units);

        // the player's helicopter
        bool TryProbePlayerTile(PersonContext c, out int band, out int facing);
        bool ProximityTest(PersonContext c, int test);
        int PlayerHelicopterSpeed { get; }

        // voice
        void PlayVoice(PersonContext c, int e, bool allocate, bool nonPositional, bool force);
        void StopVoice(PersonContext c);
        bool VoiceIsPlaying { get; }

        // state and missions
        void ChangeState(int state, int owner);
        void ReturnToAmbient(PersonContext c);
        void LeaveTheMap(PersonContext c);
        void PostMissionOutcome(PersonContext c, int outcome);
        void PostSelectionOutcome(PersonContext c, int outcome);
        bool MeasureRiotCrowd(PersonContext c, int radius, out int facing, out int agitation, out int count);
        bool JoinRiot(PersonContext c);
        bool FaceNearestFire(PersonContext c, int radius, out int distance);
        int ActiveMedevacCount { get; }
        bool CollapseIntoMedevacVictim(PersonContext c);
        bool HasHiddenPersonInState(int state);

        // carrying and seats
        bool CanAlightHere();
        bool TryAlightHere();
        bool BoardSelection(PersonContext c);
        bool PickUpSelection(PersonContext c);
        bool PutDownSelection(PersonContext c);
        bool SelectCarried(PersonContext c, bool setDown);
        bool IsCarrying { get; }
        void ShowCarried();
        void RemoveSelection(PersonContext c);
        bool GetOnHelicopterIfHarnessRaised(PersonContext c);
        bool IsCarrierPlayerHelicopter { get; }
        bool IsCarrierHarness { get; }
        bool IsRiding { get; }
        bool SelectMedevacVictimAboard(PersonContext c);
        int SelectionRoomForBoarding(PersonContext c);
        void SetSeatPortraitMood(int mood);

        // the owning vehicle
        void MessageOwningVehicle(int message);
        bool SelectOwningVehicle(PersonContext c);

        // actions
        void ThrowProjectile(PersonContext c, bool atSelection, bool incendiary);
        int FallAndDie(PersonContext c);
        bool TryAbduct(PersonContext c);
        bool AdvanceAbduction(PersonContext c);
    }

    // The behaviour VM: runs the BHAV programs of people.df on the program at the top of the
    // person's stack, one acting step per person tick (see the token list above).
    public static class BehaviorVM
    {
        const int ReturnTrue = -1, ReturnFalse = -2;
        const int RecordsPerTick = 32;
        // The local Wait counts down in.
        const int WaitLocal = 5;

        enum Outcome { False, True, Again }

        public static TickResult Tick(PersonContext context, PeopleBehaviors behaviors, IPersonWorld person)
        {
            var stack = context.stack;
            for (int steps = 0; steps < RecordsPerTick; steps++)
            {
                if (stack.Count == 0 || behaviors == null) return TickResult.Failed;
                PersonContext.Frame frame = stack[stack.Count - 1];
                BhavProgram program = behaviors.Find(frame.program);
                if (program == null || frame.record < 0 || frame.record >= program.records.Length) return TickResult.Failed;
                BhavRecord record = program.records[frame.record];

                if (record.token == 1)
                {
                    // A call waits with its record complemented until the callee returns.
                    if (stack.Count < PersonContext.MaxDepth)
                    {
                        frame.record = ~frame.record;
                        stack.Add(new PersonContext.Frame { program = record.a0 });
                        continue;
                    }
                    TickResult full = Branch(context, behaviors, frame, record, false);
                    if (full != TickResult.Running) return full;
                    continue;
                }

                Outcome outcome = Run(record, context, frame, person, out bool acts);
                // A token that changed the state replaced the program; the new one starts next tick.
                if (stack.Count == 0 || stack[stack.Count - 1] != frame || outcome == Outcome.Again) return TickResult.Running;
                TickResult result = Branch(context, behaviors, frame, record, outcome == Outcome.True);
                if (result != TickResult.Running || acts) return result;
            }
            return TickResult.Running;
        }

        // Goes on to the record's true or false next, returning from frames as its next says.
        static TickResult Branch(PersonContext c, PeopleBehaviors behaviors, PersonContext.Frame frame, BhavRecord record, bool value)
        {
            int next = value ? record.trueNext : record.falseNext;
            while (next < 0)
            {
                if (next != ReturnTrue && next != ReturnFalse) return TickResult.Failed;
                value = next == ReturnTrue;
                c.stack.RemoveAt(c.stack.Count - 1);
                if (c.stack.Count == 0) return value ? TickResult.Stopped : TickResult.Failed;
                frame = c.stack[c.stack.Count - 1];
                // A reaction ended: the program below goes on where it was.
                if (frame.record >= 0) return TickResult.Running;
                frame.record = ~frame.record;
                BhavProgram caller = behaviors.Find(frame.program);
                if (caller == null || frame.record >= caller.records.Length) return TickResult.Failed;
                record = caller.records[frame.record];
                next = value ? record.trueNext : record.falseNext;
            }
            frame.record = next;
            return TickResult.Running;
        }

        static Outcome Run(BhavRecord r, PersonContext c, PersonContext.Frame frame, IPersonWorld p, out bool acts)
        {
            acts = false;
            ushort[] a = c.attrs;
            switch (r.token)
            {
                case 0: return Outcome.True;
                case 2: return Is(c.rng.Next(System.Math.Max(1, (int)r.a0)) == 0);
                case 3: a[r.a0 % a.Length] = r.a1; return Outcome.True;
                case 4: return Is(Compare((short)a[r.a0 % a.Length], r.a1, (short)r.a2));
                case 5: a[r.a0 % a.Length] = (ushort)(a[r.a0 % a.Length] + r.a1); return Outcome.True;
                case 6: frame.locals[r.a0 % 6] = r.a1; return Outcome.True;
                case 7:
                    if (frame.locals[r.a0 % 6] == 0) return Outcome.False;
                    frame.locals[r.a0 % 6]--;
                    return Outcome.True;
                case 8:
                    acts = true;
                    // The counter holds the ticks left plus one, so 0 means not started.
                    if (frame.locals[WaitLocal] == 0)
                        frame.locals[WaitLocal] = (ushort)(1 + r.a0 + (r.a1 > 0 ? c.rng.Next(r.a1) : 0));
                    if (--frame.locals[WaitLocal] > 0) return Outcome.Again;
                    return Outcome.True;
                case 9:
                    int facing = r.a0 < 8 ? r.a0 : r.a0 == 8 ? c.rng.Next(8) : a[(int)PA.Direction] + r.a1;
                    a[(int)PA.Direction] = (ushort)(facing & 7);
                    return Outcome.True;
                case 10:
                    if (a[(int)PA.OnOff] != 0) c.pendingAnim = r.Mnemonic;
                    return Outcome.True;
                case 11: c.despawn = true; return Outcome.True;
                case 12: return Is(c.State == r.a0);

                case 20: acts = true; return Is(p.MoveStep(c));
                case 21: p.SnapToSurface(); return Outcome.True;
                case 22:
                    if (!p.TryGetTile(out int x, out int y)) return Outcome.False;
                    a[(int)PA.HomeX] = (ushort)x;
                    a[(int)PA.HomeY] = (ushort)y;
                    return Outcome.True;
                case 23: return Is(p.TileClass == (short)r.a0);
                case 24: return Is(p.TileBuilding == r.a0);
                case 25: return Is(p.TickCounter % System.Math.Max(1, (int)r.a0) == 0);
                case 26: return Is(p.IsTileServiceable);
                case 27: return Is(p.IsOnHomeTile);

                case 30: return Is(p.SelectObject(c, r.a0, out int tiles) && tiles <= r.a1);
                case 31: return Is(p.FaceSelection(c));
                case 32: return Is(p.FaceAwayFromSelection(c));
                case 33:
                    acts = true;
                    StepResult step = p.StepTowardSelection(c);
                    return step == StepResult.Moving ? Outcome.Again : Is(step == StepResult.Arrived);
                case 34: return Is(p.FaceInteractionSource(c, r.a0 != 0));
                case 35: p.ReactToInteractionSource(c); return Outcome.True;
                case 36: return Is(p.PushReactionOnSelection(c, r.a0));
                case 37: return Is(p.IsSelectionPlayerHelicopter(c));
                case 38: return Is(p.IsSelectionWithinUnits(c, r.a0));

                case 40:
                    if (!p.TryProbePlayerTile(c, out int band, out int toward)) return Outcome.False;
                    a[(int)PA.Direction] = (ushort)(toward & 7);
                    frame.locals[r.a0 % 6] = (ushort)band;
                    return Outcome.True;
                case 41: return Is(p.ProximityTest(c, r.a0));
                case 42: return Is(p.PlayerHelicopterSpeed < r.a0);

                case 45:
                    p.PlayVoice(c, r.a0, (r.a1 & 1) != 0, (r.a1 & 2) != 0, (r.a1 & 4) != 0);
                    return Outcome.True;
                case 46: p.StopVoice(c); return Outcome.True;
                case 47: return Is(p.VoiceIsPlaying);

                case 50: p.ChangeState(r.a0, -1); return Outcome.True;
                case 51: p.ReturnToAmbient(c); return Outcome.True;
                case 52: p.LeaveTheMap(c); return Outcome.True;
                case 53: p.PostMissionOutcome(c, r.a0); return Outcome.True;
                case 54: p.PostSelectionOutcome(c, r.a0); return Outcome.True;
                case 55:
                    if (!p.MeasureRiotCrowd(c, r.a0, out int crowdFacing, out int agitation, out _)) return Outcome.False;
                    if (crowdFacing != 65535) a[(int)PA.Direction] = (ushort)crowdFacing;
                    return Is(agitation >= r.a1);
                case 56: return Is(p.JoinRiot(c));
                case 57: return Is(p.FaceNearestFire(c, r.a0, out int fire) && fire <= r.a1);
                case 58: return Is(p.ActiveMedevacCount < r.a0);
                case 59: return Is(p.CollapseIntoMedevacVictim(c));
                case 60: return Is(p.HasHiddenPersonInState(r.a0));
                case 61: p.MessageOwningVehicle(r.a0); return Outcome.True;
                case 62: return Is(p.SelectOwningVehicle(c));

                case 70: return Is(p.CanAlightHere());
                case 71: return Is(p.TryAlightHere());
                case 72: return Is(p.BoardSelection(c));
                case 73: return Is(p.PickUpSelection(c));
                case 74: return Is(p.PutDownSelection(c));
                case 75: return Is(p.SelectCarried(c, r.a0 != 0));
                case 76: return Is(p.IsCarrying);
                case 77: p.ShowCarried(); return Outcome.True;
                case 78: p.RemoveSelection(c); return Outcome.True;
                case 79: return Is(p.GetOnHelicopterIfHarnessRaised(c));
                case 80: return Is(p.IsCarrierPlayerHelicopter);
                case 81: return Is(p.IsCarrierHarness);
                case 82: return Is(p.IsRiding);
                case 83: return Is(p.SelectionRoomForBoarding(c) >= r.a0);
                case 84: return Is(p.SelectMedevacVictimAboard(c));
                case 85: p.SetSeatPortraitMood(r.a0); return Outcome.True;

                case 90: acts = true; p.ThrowProjectile(c, r.a0 != 0, r.a1 != 0); return Outcome.True;
                case 91:
                    acts = true;
                    int fall = p.FallAndDie(c);
                    return fall == 2 ? Outcome.Again : Is(fall == 1);
                case 92: return Is(p.TryAbduct(c));
                case 93:
                    acts = true;
                    return p.AdvanceAbduction(c) ? Outcome.Again : Outcome.True;

                default: return Outcome.False;
            }
        }

        static Outcome Is(bool value) => value ? Outcome.True : Outcome.False;

        static bool Compare(int value, int op, int with)
        {
            switch (op)
            {
                case 0: return value == with;
                case 1: return value != with;
                case 2: return value < with;
                default: return value > with;
            }
        }
    }
}
