/*
 * Pairs a region name with a URI; both stay settable, with no validation.
 */
using System;

namespace ACE2_UI.Infrastructure
{
    public class NavigationRecord
    {
        public NavigationRecord(string region, Uri uri)
        {
            Region = region;
            Uri = uri;
        }

        public string Region { get; set; }
        public Uri Uri { get; set; }
    }
}
