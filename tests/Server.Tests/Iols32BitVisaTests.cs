using System;
using System.IO;
using Agents.Tests;
using Agilent.Tlo.Kf.Comm;
using Xunit;

namespace Server.Tests
{
    [Collection("Server")]
    public class Iols32BitVisaTests
    {
        [Fact]
        public void The32BitVisaStatusComesFromTheFilesOfThe32BitSystemFolder()
        {
            using (var server = new ServerRun())
            {
                string folder = Path.Combine(server.Folder, "SysWOW64");
                Directory.CreateDirectory(folder);
                // The variable must be set before Start for the server process to see it.
                server.Environment["SYSWOW64_DIR"] = folder;
                server.Start();
                Assert.Equal("Missing", server.Call("Ace-GetIols32BitVisaStatus").GetString("Iols32BitVisaStatus"));

                // A visa32.dll without a version block (no company name) is still another VISA.
                File.WriteAllText(Path.Combine(folder, "visa32.dll"), "not a library");
                Assert.Equal("Secondary", server.Call("Ace-GetIols32BitVisaStatus").GetString("Iols32BitVisaStatus"));
                // Removed so the next case can put a different file under the same name.
                File.Delete(Path.Combine(folder, "visa32.dll"));

                // Another company's library as visa32.dll.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xunit.core.dll"), Path.Combine(folder, "visa32.dll"));
                Assert.Equal("Secondary", server.Call("Ace-GetIols32BitVisaStatus").GetString("Iols32BitVisaStatus"));
            }
        }
    }
}
