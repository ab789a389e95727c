/*
 * Pairs a name fixed at construction with a value that can be changed later. Neither argument is
 * checked, so null can be stored.
 */
namespace Agilent.ACE2.Shared
{
    public sealed class NameValueElement
    {
        private string _name = string.Empty;
        public string Name
        {
            get { return _name; }
        }

        private string _value = string.Empty;
        public string Value
        {
            get {return _value;}
            set {_value = value;}
        }

        public NameValueElement(string name, string value)
        {
            _name = name;
            _value = value;
        }
    };
}
