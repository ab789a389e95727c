namespace Agilent.TMFramework.InstrumentIO
{
    /// <summary>SICL results, numbered as the SICL stand-in (stubs/native/sicl32.c) returns them.</summary>
    public enum ErrorValues
    {
        iSiclSuccess = 0,
        iNotFound = 20,
    }

    /// <summary>
    /// The find command's buffer: byte positions (record = sub-command, reserved = size in
    /// 256-byte units, index = offset of the entry found) and its sub-commands.
    /// </summary>
    public enum FindCommand
    {
        record = 0,
        reserved = 1,
        index = 3,
        iCommandBegin = 31,
        iCommandFind = 32,
        iCommandClose = 33,
    }

    /// <summary>icmd codes: synchronize with a LAN interface (int[] timeout ms), run a find command.</summary>
    public enum FunctionControl
    {
        IIgnoreInterfaceSync = 0x60002,
        IFindCommand = 32,
    }

    /// <summary>igetsesstype results; iIgnoreInterfaceSession is the value before any is read.</summary>
    public enum InterfaceSessionType
    {
        iIgnoreInterfaceSession = -1,
    }

    /// <summary>igetintftype results.</summary>
    public enum InterfaceType
    {
        iFunctionGpib = 1,
    }
}
