namespace VRopter.Menus
{
    /// <summary>The kind of file a file picker opens: a city for a new user game, or a saved game.</summary>
    public enum FilePickerKind { NewUser, OpenUser, OpenCareer }

    /// <summary>The screen the menu opens with when a city is left (GameFlow.LoadMenu).</summary>
    public enum MenuStart { Career, NewGame, CareerSelect }

    /// <summary>A career runs through the career cities; a user game plays one city file.</summary>
    public enum SessionMode { Career, User }
}
