/*
 * Pairs a Path string with a Parameter string; both start null.
 */
namespace ACE2_UI.Infrastructure.Commands
{
    public class SfpLaunchData
    {
        public string Path { get; set; }
        public string Parameter { get; set; }
    }
}
