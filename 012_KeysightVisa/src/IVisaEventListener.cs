using System;

using Ivi.Visa;

namespace Keysight.Visa
{
    /// <summary>
    /// Receives the native events of one type that a <see cref="VisaEventDispatcher"/> dispatches.
    /// </summary>
    internal interface IVisaEventListener
    {
        void OnEvent(IVisaSession session, EventType eventType, UInt32 context);

        bool IsEquivalent(IVisaEventListener listener);
    }
}
