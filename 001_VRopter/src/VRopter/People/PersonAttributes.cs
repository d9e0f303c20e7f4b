namespace VRopter.People
{
    // Indices into PersonContext.attrs. The save fixes a few: attribute 1 is the used-slot flag,
    // 3 is read back as the class (Goodness) and 4 as the state (NewState); the riot weight is
    // 8 and the building crowd's id 22. Three more are used by number only: 31 keeps a person in
    // the player band, 34 and 35 are set for assassins and terrorists.
    public enum PA
    {
        OnOff = 0,
        Health = 2,
        Goodness = 3,
        NewState = 4,
        Direction = 5,
        MoveSpeed = 6,
        IsMoving = 7,
        Makes_People_Angry = 8,
        Visible = 9,
        Vocal = 10,
        PersonHeight = 11,
        Participant = 12,
        HeadNo = 13,
        Pitch = 14,
        FootstepNo = 15,
        ClothingType = 16,
        HomeX = 17,
        HomeY = 18,
        CurbStick = 19,
        MovingOverGrid = 20,
        FollowRows = 21,
        BuildingClass = 22,
        Cop = 23,
        ManType = 24,
        IamAMurderer = 25,
        Burning = 26,
        CarryCount = 27,
        MessagesAreOkay = 28,
    }

    // The same indices as plain ints, for code that indexes without a cast.
    public static class Attributes
    {
        // The seat portrait's column is the head.
        public const int Appearance = (int)PA.HeadNo;
    }

    // Person states. A person spawned for a mission takes its spawn mode as its state, so the
    // values follow the modes: 1 boat civilians, 2 roof, 3 riot, 4 terrorist, 5 paramedic crew,
    // 7 police crew, 19 passengers aboard a host.
    public static class PS
    {
        // State 0 is what counts as ambient.
        public const int AMBIENT = 0;
        public const int BOAT_CIVILIAN = 1;
        public const int ROOF_VICTIM = 2;
        public const int RIOT_MILLING_AROUND = 3;
        public const int OP_44 = 4;
        public const int PARAMEDIC_CREW = 5;
        public const int POLICE_CREW = 7;
        public const int MEDEVAC_VICTIM = 10;
        public const int ENTER_HELICOPTER = 11;
        public const int HOST_PASSENGER = 19;
    }
}
