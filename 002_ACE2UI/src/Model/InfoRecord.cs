/*
 * Plain data bag for one model's description, URLs, instrument type and image data; every property
 * starts null or 0.
 */
namespace ACE2_UI.Model
{
    public class InfoRecord
    {
        public string Model { get; set; }
        public string Description { get; set; }
        public string AgilentUrl { get; set; }
        public string FullImageUrl { get; set; }
        public string InstrumentType { get; set; }
        public long ImageTimeStamp { get; set; }
        public int ImageWidth { get; set; }
        public InfoRecord() { }
    }
}
