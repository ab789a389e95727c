/*
 * Each value is a distinct bit, so filters combine with the bitwise OR operator; for example, Key
 * | Value is 5.
 */
using System;

namespace Agilent.ACE2.Shared.Utilities
{
    [Flags]
    public enum RegChangeNotifyFilter
    {
        Key = 1,
        Attribute = 2,
        Value = 4,
        Security = 8
    }
}
