using System;

namespace Agilent.TMFramework.InstrumentIO
{
    /// <summary>
    /// The display format used by the TextBoxWriter.  
    /// </summary>
    /// <remarks>
    /// The statement terminator, if present, is not auto-appended to 
    /// the "Write string" in the "send command" area if either of the following is true:<br/>
    /// 1) Display format has been set to Hex, or<br/>
    /// 2) Data has been entered in hex format.<br/>
    /// However, no change will be made to the user's terminator settings.  It will 
    /// still be auto-appended to instrument writes or queries in most InteractiveIOs.
    /// </remarks>
    public enum TextBoxWriterDisplayFormat { 
        /// <summary>
        /// Data is encoded using the current string encoding.
        /// </summary>
        String, 
        /// <summary>
        /// Data is displayed as a string of hex characters, each representing one byte.
        /// </summary>
        Hex 
    }
}
