namespace ACE2_UI.Infrastructure.Model
{
    /// <summary>
    /// One VISA or SICL address of an instrument as a list shows it, or one alias with the address it names.
    /// </summary>
    public class ConnectionItem
    {
        public ConnectionItem(string address)
            : this(address, string.Empty)
        {
        }

        public ConnectionItem(string address, string alias)
        {
            Address = address;
            Alias = alias;
            StatusImagePath = string.Empty;
        }

        public string Address { get; set; }
        public string Alias { get; set; }
        public string StatusImagePath { get; set; }
    }
}
