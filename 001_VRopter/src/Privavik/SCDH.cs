namespace Privavik
{
    /// <summary> The tags of the city file's chunks the game reads. </summary>
    public enum SCDH
    {
        MISC,
        ALTM,
        XTER,
        XBLD,
        XZON,
        XBIT,
        XPLT,
    }
}
