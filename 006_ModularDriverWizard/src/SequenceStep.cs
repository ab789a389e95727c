using System;
using System.Collections;

namespace ModularDriverWizard
{
    /// <summary>What the step editor's OK does with the step (see Window1.AddStep).</summary>
    public enum StepOperation
    {
        AddStepAfter,
        AddStepBefore,
        EditStep
    }

    /// <summary>Which sequence a step belongs to.</summary>
    public enum StepType
    {
        InterruptDetect,
        InterruptQuisce,
        FailSafe,
        GeographicalAddress
    }

    public enum SequenceStepAccessType
    {
        Read,
        Write,
        Compare,
        NotEqualsCompare,
        MaskedRW,
        MaskedReadOfGeoAddr
    }

    /// <summary>
    /// One register access of a sequence, written to the .ini/.inf as e.g. "C32 BAR0 0x500 0xa0000000 0x80000000;".
    /// Offsets, masks and values are hex digits without a "0x" prefix.
    /// </summary>
    public class SequenceStep
    {
        public SequenceStep()
        {
            AccessType = SequenceStepAccessType.Read;
            DataWidth = 32;
            ByteOffset = string.Empty;
            StaticMask = string.Empty;
            WriteCompareValue = string.Empty;
            UseStaticMask = true;
            DynamicMaskOffset = string.Empty;
        }

        public SequenceStepAccessType AccessType { get; set; }
        /// <summary>8, 16, 32 or 64 bits.</summary>
        public int DataWidth { get; set; }
        /// <summary>BAR0..BAR5, or 6 for configuration space.</summary>
        public int BarNum { get; set; }
        public string ByteOffset { get; set; }
        public string StaticMask { get; set; }
        public string WriteCompareValue { get; set; }
        public bool UseStaticMask { get; set; }
        public int DynamicMaskBarNum { get; set; }
        public string DynamicMaskOffset { get; set; }

        /// <summary>True for the access types that apply a mask.</summary>
        public static bool UsesMask(SequenceStepAccessType accessType)
        {
            return accessType == SequenceStepAccessType.Compare || accessType == SequenceStepAccessType.NotEqualsCompare
                || accessType == SequenceStepAccessType.MaskedRW || accessType == SequenceStepAccessType.MaskedReadOfGeoAddr;
        }

        /// <summary>True for the access types that write or compare a value.</summary>
        public static bool UsesValue(SequenceStepAccessType accessType)
        {
            return UsesMask(accessType) || accessType == SequenceStepAccessType.Write;
        }

        public string AccessString
        {
            get { return AccessType.ToString(); }
        }

        public string MaskString
        {
            get { return UsesMask(AccessType) ? StaticMask : string.Empty; }
        }

        public string ValueString
        {
            get { return UsesValue(AccessType) ? WriteCompareValue : string.Empty; }
        }
    }

    /// <summary>A sequence of steps and how it is shown in the 7-row step grid.</summary>
    public class Steps
    {
        public ArrayList ArrayList = new ArrayList();
        /// <summary>Index of the step shown in the grid's first row.</summary>
        public int IdxMappedToRow1 = 0;
        /// <summary>Index of the selected step, -1 when none.</summary>
        public int SelectedMapIdx = -1;
    }
}
