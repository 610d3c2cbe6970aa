namespace DrateMex.Net.Client.Models
{
    /// <summary>
    /// Values are implicit 0 to 3, so inserting a member shifts every later one.
    /// </summary>
    public enum MarkupType
    {
        //Должно быть в таком порядке
        Over,
        VitallyImportant,
        Nds18,
        Special,
    }
}
