using System;
using System.IO;
using ModularDriverWizard;
using PC.Core;
using Xunit;

namespace Wizard.Tests
{
    public class WizardTests
    {
        // Import reads a module description as the wizard writes it (CreateIniFile): quoted names and
        // step lists, keys looked up in any case; a malformed file reads as empty entries, which the
        // import refuses ("can not find ...").
        [Fact]
        public void ImportReadsWizardIniAndFindsNothingInMalformedOne()
        {
            string dir = Path.Combine(Path.GetTempPath(), "wizard-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string ini = Path.Combine(dir, "M1.ini");
                File.WriteAllLines(ini, new[] {
                    ";=============================================================================",
                    "[Module]",
                    "ModuleName = \"M1\"",
                    "ModuleVendor = \"Vendor Inc\"",
                    "ModelCode = 0x1234",
                    "VISARegistration = M1",
                    "",
                    "[M1]",
                    "NumDetectSequences = 1",
                    "InterruptDetect0 = \"R32 BAR0 0x500;C32 BAR0 0x500 0xff 0x1;\"",
                    "PXIeSlotDetect = \"M8 BAR2 0x10 0x1f 0x0;\"" });
                string bad = Path.Combine(dir, "bad.ini");
                File.WriteAllLines(bad, new[] { "ModuleName = M1", "[Modul", "ModelCode 0x1234" });

                using (INIParse parse = new INIParse(ini))
                {
                    Assert.Equal("M1", parse.readVaue("Module", "ModuleName"));
                    Assert.Equal("Vendor Inc", parse.readVaue("module", "MODULEVENDOR"));
                    Assert.Equal("R32 BAR0 0x500;C32 BAR0 0x500 0xff 0x1;", parse.readVaue("M1", "InterruptDetect0"));
                    Assert.Equal("M8 BAR2 0x10 0x1f 0x0;", parse.readVaue("M1", "PXIeSlotDetect"));
                    Assert.Equal(string.Empty, parse.readVaue("Module", "SubsystemModelCode"));
                }
                using (INIParse parse = new INIParse(bad))
                {
                    Assert.Equal(string.Empty, parse.readVaue("Module", "ModuleName"));
                    Assert.Equal(string.Empty, parse.readVaue("Modul", "ModelCode"));
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        // The step grid shows a step's mask and value columns only for the access types that have them
        // (UpdateGridTextBlocks); a new step keeps its static mask, which StepToString writes.
        [Theory]
        [InlineData(SequenceStepAccessType.Read, "", "")]
        [InlineData(SequenceStepAccessType.Write, "", "1")]
        [InlineData(SequenceStepAccessType.Compare, "ff", "1")]
        public void StepGridShowsMaskAndValueOfItsAccessType(SequenceStepAccessType accessType, string mask, string value)
        {
            SequenceStep step = new SequenceStep();
            step.AccessType = accessType;
            step.StaticMask = "ff";
            step.WriteCompareValue = "1";

            Assert.True(step.UseStaticMask);
            Assert.Equal(accessType.ToString(), step.AccessString);
            Assert.Equal(mask, step.MaskString);
            Assert.Equal(value, step.ValueString);
        }
    }
}
