namespace ACE2_UI.Model
{
    /// <summary>
    /// Top level states
    /// </summary>
    public class States
    {
    }
}
