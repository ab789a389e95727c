/*
 * Runs AgilentTMFrameworkConnectivity.exe with AGMODINST_MODULES naming a module list file, then
 * compares the deviceInfo.xml it writes in the common application-data PXI folder with the
 * expected XML. Tests in the "CommonAppData" collection do not run in parallel, since they write
 * under the same shared folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Programs.Tests
{
    [Collection("CommonAppData")]
    public class DeviceInfoTests
    {
        // The native stand-in's module list: location;manfId;modelCode;manfName;modelName;slotPath;slot;simulated;bar:type:base:size...
        static readonly string[] Modules =
        {
            "0:5:0:1;0x1234;0x5605;Vendor A;Model X;0.2;2;1;0:1:0xF5000000:0x1000;2:2:0x1000:0x100",
            "1:6:3:0;4661;22022;Vendor B;Model Y;0.3;3;0",
        };

        /// <summary>
        /// The expected output for both module lines. In the first line, hex 0x1234 becomes
        /// VendorID 4660 and 0x5605 becomes ModelID 22021, while the second line's decimal values
        /// pass through unchanged. The bar 0:1:0xF5000000:0x1000 becomes BAR 0, Type 1, Min
        /// 4110417920 and Max 4110422015, that is base plus size minus one; 2:2:0x1000:0x100 gives
        /// Min 4096 and Max 4351.
        /// </summary>
        const string TwoDevices = "<Root>"
            + "<Device Vendor=\"Vendor A\" Model=\"Model X\" VendorID=\"4660\" ModelID=\"22021\" IntfNum=\"0\" Bus=\"5\" Dev=\"0\" Func=\"1\" SlotNum=\"2\" IsSimulated=\"1\">"
            + "<Resources><Resoure Type=\"1\" BAR=\"0\" Min=\"4110417920\" Max=\"4110422015\" /><Resoure Type=\"2\" BAR=\"2\" Min=\"4096\" Max=\"4351\" /></Resources></Device>"
            + "<Device Vendor=\"Vendor B\" Model=\"Model Y\" VendorID=\"4661\" ModelID=\"22022\" IntfNum=\"1\" Bus=\"6\" Dev=\"3\" Func=\"0\" SlotNum=\"3\" IsSimulated=\"0\">"
            + "<Resources /></Device>"
            + "</Root>";

        [Theory]
        [InlineData(0, "<Root />")]
        [InlineData(2, TwoDevices)]
        public void WritesOneDeviceElementPerModule(int modules, string expectedRoot)
        {
            // GetTempFileName creates the file. With zero modules the file stays empty and
            // AGMODINST_MODULES is removed from the child's environment instead.
            string list = Path.GetTempFileName();
            File.WriteAllLines(list, Modules.Take(modules));
            using (CommonAppDataFolder pxi = new CommonAppDataFolder("Keysight", "Keysight IO Libraries", "PXI"))
            {
                string deviceInfo = Path.Combine(pxi.Path, "deviceInfo.xml");
                try
                {
                    // MONO_IOMAP=all makes Mono map Windows-style paths case-insensitively; a null
                    // value drops the variable, as ProgramRun.Mono handles nulls.
                    ProgramRun.Mono("AgilentTMFrameworkConnectivity.exe", new Dictionary<string, string>
                    {
                        { "MONO_IOMAP", "all" },
                        { "AGMODINST_MODULES", modules == 0 ? null : list },
                    });
                    // The root is compared as unformatted text, so element names, attribute order
                    // and values must match exactly.
                    Assert.Equal(expectedRoot, XDocument.Load(deviceInfo).Root.ToString(SaveOptions.DisableFormatting));
                }
                finally
                {
                    // Both files are deleted even when an assertion fails; CommonAppDataFolder
                    // then removes any folders it found missing, if they are empty.
                    File.Delete(deviceInfo);
                    File.Delete(list);
                }
            }
        }
    }
}
