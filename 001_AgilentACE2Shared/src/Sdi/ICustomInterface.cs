/*
 * Describes an interface by id and raw string properties, with MakeCopy and two separate
 * comparisons.
 */
using System.Collections.Generic;

namespace Agilent.ACE2.Shared.Sdi
{
    public interface ICustomInterface
    {
        string InterfaceId { get; }
        Dictionary<string, string> RawProperties { get; set; }

        ICustomInterface MakeCopy();

        bool IsEquivalent(ICustomInterface customInterface);
        bool IsSameState(ICustomInterface customInterface);
    }
}
