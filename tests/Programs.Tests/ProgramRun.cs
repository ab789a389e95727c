/*
 * Helpers for the program tests. ProgramRun starts a built program under mono with a changed
 * environment and collects its exit code and both output streams. TempDir makes unique scratch
 * folders. MonoRegistry writes and reads the values.xml files behind Mono's file-based registry.
 * CommonAppDataFolder names a folder under the common application-data folder and, on Dispose,
 * removes the folders along that path that were missing at construction, if they are empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Programs.Tests
{
    /// <summary>Runs a built program of the suite under mono as a child process with the given environment.</summary>
    static class ProgramRun
    {
        public static (int ExitCode, string Out, string Err) Mono(string exe, IDictionary<string, string> env, params string[] args)
        {
            // The program path and each argument are wrapped in double quotes, so a value
            // containing spaces stays a single argument.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" "
                + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (KeyValuePair<string, string> setting in env)
            {
                // Removing the key first and setting it only for non-null values lets a null entry
                // delete an inherited variable rather than set it to an empty string.
                psi.EnvironmentVariables.Remove(setting.Key);
                if (setting.Value != null)
                    psi.EnvironmentVariables[setting.Key] = setting.Value;
            }
            using (Process process = Process.Start(psi))
            {
                // Standard error is drained asynchronously while standard output is read, so a
                // child that fills the error pipe cannot block while the test waits on output.
                var err = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output, err.Result);
            }
        }

        public static string TempDir()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call yields a new folder
            // name.
            string dir = Path.Combine(Path.GetTempPath(), "programs-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Seeds and reads HKLM values in Mono's registry emulation (MONO_REGISTRY_PATH=dir).</summary>
    static class MonoRegistry
    {
        static string ValuesFile(string dir, string key)
        {
            // Keys map to lowercase paths under the LocalMachine hive, for example
            // System\CurrentControlSet becomes
            // dir/LocalMachine/system/currentcontrolset/values.xml.
            return Path.Combine(dir, "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
        }

        public static void Seed(string dir, string key, params XElement[] values)
        {
            string file = ValuesFile(dir, key);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Overwrites any existing values.xml, so Seed replaces a key's values rather than
            // adding to them.
            File.WriteAllText(file, new XElement("values", values).ToString());
        }

        public static XElement Value(string name, object value)
        {
            // The type is chosen from the object: int gives "int", string[] gives "string-array"
            // with one string child per item, and anything else gives "string". For example,
            // Value("EnableDHCP", 1) yields a value element named EnableDHCP, of type int, with
            // text 1.
            string[] strings = value as string[];
            return new XElement("value", new XAttribute("name", name),
                new XAttribute("type", value is int ? "int" : strings != null ? "string-array" : "string"),
                strings != null ? strings.Select(s => new XElement("string", s)) : value);
        }

        /// <summary>The value's text, or null when the key or value is absent.</summary>
        public static string Read(string dir, string key, string name)
        {
            string file = ValuesFile(dir, key);
            if (!File.Exists(file))
                return null;
            // Returns the first value element with that name; its Value concatenates the element's
            // text, including all items of a string array.
            return XElement.Load(file).Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
        }
    }

    /// <summary>
    /// A folder under Mono's common application-data folder (/usr/share, so root only). The folders of its path
    /// that did not exist before are removed again when empty.
    /// </summary>
    sealed class CommonAppDataFolder : IDisposable
    {
        /// <summary>
        /// Folders that were missing at construction, innermost first, because each is inserted at
        /// the front.
        /// </summary>
        readonly List<string> made = new List<string>();
        public readonly string Path;

        public CommonAppDataFolder(params string[] names)
        {
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            foreach (string name in names)
            {
                dir = System.IO.Path.Combine(dir, name);
                // Existence is checked only here; creating the folders is left to the caller.
                if (!Directory.Exists(dir))
                    made.Insert(0, dir);
            }
            Path = dir;
        }

        public void Dispose()
        {
            foreach (string dir in made)
            {
                // A non-recursive delete fails on a folder that still has content; that
                // IOException is swallowed, so such folders stay. Deleting innermost first lets
                // parent folders become empty before their turn.
                try { Directory.Delete(dir); }
                catch (IOException) { }
            }
        }
    }
}
