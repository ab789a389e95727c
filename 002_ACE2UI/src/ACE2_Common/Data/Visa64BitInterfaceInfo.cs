namespace ACE2_Common.Data
{
    /// <summary>
    /// One vendor's standing on one interface in the conflict manager: State as the server sends it
    /// (2 = chosen by hand, 0 = not), and whether it is chosen by hand or the default provider.
    /// </summary>
    public class Visa64BitInterfaceInfo
    {
        public string VendorName { get; set; }
        public int State { get; set; }
        public bool ManuallySelected { get; set; }
        public bool IsDefaultProvider { get; set; }
    }
}
