namespace Agilent.ACE2.CommonUtilities
{
    /// <summary>The resource class, the last part of a VISA address.</summary>
    public enum VisaResourceClass
    {
        INSTR,
        INTFC,
        SOCKET,
        BACKPLANE,
        MEMACC,
        SERVANT,
        RAW
    }
}
