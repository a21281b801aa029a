namespace Quameno.MyEnums
{
    /// <summary>
    /// Frame of the project's own controls: Nincs = no frame of their own, Normal = the usual one.
    /// </summary>
    public enum BoxType
    {
        Nincs,
        Normal
    }

    /// <summary>
    /// Role of a MyButton on its form (confirm, leave, plain, cancel, save).
    /// </summary>
    public enum ButtonTipus
    {
        Rendben,
        Kilep,
        Normal,
        bSutniGomb,
        bMentesGomb
    }

    /// <summary>
    /// What a MyDateTimePicker shows and edits: the date only, or the date with the time.
    /// </summary>
    public enum DatumMod
    {
        Datum,
        DatumIdo
    }
}
