// Stand-in for the IVI VISA.NET shared components (Ivi.Visa): the interfaces that Keysight.Visa implements.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Ivi.Visa
{
    public delegate void VisaAsyncCallback(IVisaAsyncResult result);

    public interface IResourceManager : IDisposable
    {
        IEnumerable<string> Find(string pattern);
        ParseResult Parse(string resourceName);
        IVisaSession Open(string resourceName);
        IVisaSession Open(string resourceName, AccessModes accessModes, int timeoutMilliseconds);
        IVisaSession Open(string resourceName, AccessModes accessModes, int timeoutMilliseconds, out ResourceOpenStatus openStatus);
        Version ImplementationVersion { get; }
        short ManufacturerId { get; }
        string ManufacturerName { get; }
        Version SpecificationVersion { get; }
    }

    /// <summary>
    /// Only a timeout and Clear here; Ivi.Visa's IVisaSession also has members such as ResourceName
    /// and the locking methods.
    /// </summary>
    public interface IVisaSession : IDisposable
    {
        int TimeoutMilliseconds { get; set; }
        void Clear();
    }

    public interface IMessageBasedSession : IVisaSession
    {
        IMessageBasedRawIO RawIO { get; }
        byte TerminationCharacter { get; set; }
        bool TerminationCharacterEnabled { get; set; }
        StatusByteFlags ReadStatusByte();
    }

    public interface IVisaAsyncResult : IDisposable
    {
        object AsyncState { get; }
        WaitHandle AsyncWaitHandle { get; }
        bool CompletedSynchronously { get; }
        bool IsCompleted { get; }
        bool IsAborted { get; }
        byte[] Buffer { get; }
        long Count { get; }
        long Index { get; }
    }

    public interface IMessageBasedRawIO
    {
        byte[] Read();
        byte[] Read(long count);
        byte[] Read(long count, out ReadStatus readStatus);
        void Read(byte[] buffer, long index, long count, out long actualCount, out ReadStatus readStatus);
        unsafe void Read(byte* buffer, long index, long count, out long actualCount, out ReadStatus readStatus);
        string ReadString();
        string ReadString(long count);
        string ReadString(long count, out ReadStatus readStatus);
        void Write(byte[] buffer);
        void Write(byte[] buffer, long index, long count);
        unsafe void Write(byte* buffer, long index, long count);
        void Write(string buffer);
        void Write(string buffer, long index, long count);
        void AbortAsyncOperation(IVisaAsyncResult result);
        IVisaAsyncResult BeginRead(int count);
        IVisaAsyncResult BeginRead(int count, object state);
        IVisaAsyncResult BeginRead(int count, VisaAsyncCallback callback, object state);
        IVisaAsyncResult BeginRead(byte[] buffer);
        IVisaAsyncResult BeginRead(byte[] buffer, object state);
        IVisaAsyncResult BeginRead(byte[] buffer, long index, long count);
        IVisaAsyncResult BeginRead(byte[] buffer, long index, long count, object state);
        IVisaAsyncResult BeginRead(byte[] buffer, VisaAsyncCallback callback, object state);
        IVisaAsyncResult BeginRead(byte[] buffer, long index, long count, VisaAsyncCallback callback, object state);
        IVisaAsyncResult BeginWrite(string buffer);
        IVisaAsyncResult BeginWrite(string buffer, object state);
        IVisaAsyncResult BeginWrite(string buffer, VisaAsyncCallback callback, object state);
        IVisaAsyncResult BeginWrite(byte[] buffer);
        IVisaAsyncResult BeginWrite(byte[] buffer, object state);
        IVisaAsyncResult BeginWrite(byte[] buffer, long index, long count);
        IVisaAsyncResult BeginWrite(byte[] buffer, long index, long count, object state);
        IVisaAsyncResult BeginWrite(byte[] buffer, VisaAsyncCallback callback, object state);
        IVisaAsyncResult BeginWrite(byte[] buffer, long index, long count, VisaAsyncCallback callback, object state);
        long EndRead(IVisaAsyncResult result);
        string EndReadString(IVisaAsyncResult result);
        long EndWrite(IVisaAsyncResult result);
    }

    public interface IMemoryMap : IDisposable
    {
        AddressSpace AddressSpace { get; }
        long BaseAddress { get; }
        long Size { get; }
        IntPtr VirtualAddress { get; }
        byte Peek8(long offset);
        short Peek16(long offset);
        int Peek32(long offset);
        long Peek64(long offset);
        void Poke8(long offset, byte value);
        void Poke16(long offset, short value);
        void Poke32(long offset, int value);
        void Poke64(long offset, long value);
    }

    public interface IRegisterBasedSession : IVisaSession
    {
        IMemoryMap MapAddress(AddressSpace space, long offset, long size);
        byte In8(AddressSpace space, long sourceOffset);
        short In16(AddressSpace space, long sourceOffset);
        int In32(AddressSpace space, long sourceOffset);
        long In64(AddressSpace space, long sourceOffset);
        void Out8(AddressSpace space, long destinationOffset, byte value);
        void Out16(AddressSpace space, long destinationOffset, short value);
        void Out32(AddressSpace space, long destinationOffset, int value);
        void Out64(AddressSpace space, long destinationOffset, long value);
        byte[] MoveIn8(AddressSpace space, long sourceOffset, long count);
        short[] MoveIn16(AddressSpace space, long sourceOffset, long count);
        int[] MoveIn32(AddressSpace space, long sourceOffset, long count);
        long[] MoveIn64(AddressSpace space, long sourceOffset, long count);
        void MoveOut8(AddressSpace space, long destinationOffset, byte[] sourceBuffer);
        void MoveOut16(AddressSpace space, long destinationOffset, short[] sourceBuffer);
        void MoveOut32(AddressSpace space, long destinationOffset, int[] sourceBuffer);
        void MoveOut64(AddressSpace space, long destinationOffset, long[] sourceBuffer);
    }

    public interface IVxiMemorySession : IRegisterBasedSession
    {
        short LogicalAddress { get; }
        void Move(AddressSpace sourceSpace, long sourceOffset, DataWidth sourceWidth, AddressSpace destinationSpace, long destinationOffset, DataWidth destinationWidth, long sourceCount);
    }

    public interface IPxiBackplaneSession : IVisaSession
    {
        void ReserveTrigger(short bus, TriggerLine line);
        void ReserveTriggers(short[] buses, TriggerLine[] lines);
        void UnreserveTrigger(short bus, TriggerLine line);
        void MapTrigger(short sourceBus, TriggerLine sourceLine, short destinationBus, TriggerLine destinationLine);
        void MapTrigger(short sourceBus, TriggerLine sourceLine, short destinationBus, TriggerLine destinationLine, out bool alreadyMapped);
        void UnmapTrigger(short sourceBus, TriggerLine sourceLine);
        void UnmapTrigger(short sourceBus, TriggerLine sourceLine, short destinationBus, TriggerLine destinationLine);
    }

    public interface IVxiBackplaneSession : IVisaSession
    {
        event EventHandler<VxiTriggerEventArgs> Trigger;
        event EventHandler<VisaEventArgs> SystemFailure;
        event EventHandler<VisaEventArgs> SystemReset;
        TriggerLines TriggerStatus { get; }
        LineState SystemFailureStatus { get; }
        void AssertInterrupt(short irqLevel, int statusId);
        void AssertTrigger(TriggerLine line, VxiTriggerProtocol protocol);
        void AssertUtilitySignal(VxiUtilitySignal signal);
        void MapTrigger(TriggerLine sourceLine, TriggerLine destinationLine);
        void UnmapTrigger(TriggerLine sourceLine);
    }

    public interface INativeVisaEventArgs : IDisposable
    {
        uint EventContextHandle { get; }
        VisaEventArgs EventArgs { get; }
    }
}
