/*
 * Exercises the dumper end to end against Mono's file-backed registry, kept in a fresh temp
 * folder. The static constructor points the registry and HOME there and writes one key that holds
 * each value kind plus a subkey. Most tests launch the built assembly under mono through Run,
 * which inherits those variables, captures both streams, requires exit code zero and splits stdout
 * into lines. The last test instead calls the public methods in this process, with the console
 * redirected.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace sRegistryDumper.Tests
{
    // Runs the built program under mono against Mono's file-backed registry, moved to a temp folder.
    public class DumperTests
    {
        /// <summary>
        /// A new GUID per run keeps each run's registry files apart from earlier or parallel runs.
        /// </summary>
        static readonly string Temp = Path.Combine(Path.GetTempPath(), "sRegistryDumper-tests-" + Guid.NewGuid().ToString("N"));

        static DumperTests()
        {
            // Must be set before this process's first registry call.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Temp, "registry"));
            // HOME is moved into the same temp folder, and the child processes inherit both
            // variables.
            Environment.SetEnvironmentVariable("HOME", Path.Combine(Temp, "home"));
            // Mono writes a key's values to disk when the key is closed.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"Software\T"))
            using (RegistryKey sub = k.CreateSubKey("Sub"))
            {
                k.SetValue("s", "hello");
                k.SetValue("e", "exp", RegistryValueKind.ExpandString);
                k.SetValue("m", new[] { "a", "b" });
                k.SetValue("b", new byte[] { 0, 10, 255 });
                // Stored as 0xFFFFFFFF, so the dump test expects the unsigned text 4294967295; the
                // QWord -1 below is expected as 18446744073709551615.
                k.SetValue("d", -1, RegistryValueKind.DWord);
                k.SetValue("q", -1L, RegistryValueKind.QWord);
                sub.SetValue("v", "w");
            }
        }

        static string[] Run(out string err, params string[] args)
        {
            // Each argument is wrapped in double quotes so a path like Software\T reaches the
            // program as one argument.
            var psi = new ProcessStartInfo("mono", "\"" + typeof(sRegistryDumper).Assembly.Location + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process p = Process.Start(psi))
            {
                // Reading stderr asynchronously while stdout is read avoids a deadlock when the
                // child fills one pipe while the test waits on the other.
                var errTask = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                err = errTask.Result;
                Assert.Equal(0, p.ExitCode);
                // Output ending in a newline leaves a trailing empty element, so empty output
                // gives { "" } and the expected arrays end with "".
                return output.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            }
        }

        [Fact]
        public void NoOrOneArgumentShowsUsageOnStderrOnly()
        {
            // Both no arguments and a hive without a key path must produce only usage text.
            foreach (var args in new[] { new string[0], new[] { "0" } })
            {
                string err;
                Assert.Equal(new[] { "" }, Run(out err, args));
                Assert.Contains("sRegistryDumper.exe ver ", err);
                Assert.Contains("0 : HKLM", err);
                Assert.Contains("6 : DynData", err);
            }
        }

        [Fact]
        public void DumpPrintsEveryKindThenSubkeys()
        {
            string err;
            string[] lines = Run(out err, "0", @"Software\T");
            // The key path is expected in lower case with a trailing backslash.
            const string key = @"HKEY_LOCAL_MACHINE\software\t\";
            Assert.Equal(new[] { "", "HIVE = HKLM", @"BaseKey = Software\T", "" }, lines.Take(4));
            Assert.Equal(new[] { key + @"sub\v,string,w", "" }, lines.Skip(lines.Length - 2));
            // Drops the four header lines and the last two, the subkey value and the trailing
            // empty line.
            string[] values = lines.Skip(4).Take(lines.Length - 6).ToArray();
            Assert.Equal(
                new[] { ",,0,a", ",,1,b", key + "b,binary, 00 0a ff", key + "d,dword,4294967295", key + "e,expand_string,exp",
                        key + "m,multi_string,", key + "q,qword,18446744073709551615", key + "s,string,hello" },
                values.OrderBy(l => l, StringComparer.Ordinal));
            // Sorting hides order, so this checks that the element lines come right after their
            // multi_string line.
            int m = Array.IndexOf(values, key + "m,multi_string,");
            Assert.Equal(new[] { ",,0,a", ",,1,b" }, values.Skip(m + 1).Take(2));
        }

        [Fact]
        public void MissingKeyOrUnknownHiveIsNull()
        {
            string err;
            Assert.Equal(new[] { "RegistryKey is null.", "" }, Run(out err, "0", @"Software\Nope"));
            // Hive 7 lies past the listed 0 to 6.
            Assert.Equal(new[] { "RegistryKey is null.", "" }, Run(out err, "7", @"Software\T"));
        }

        [Fact]
        public void PublicCallsReportErrorsAndCarryOn()
        {
            var output = new StringWriter();
            var error = new StringWriter();
            TextWriter oldOut = Console.Out, oldErr = Console.Error;
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                RegistryKey k = Registry.LocalMachine.OpenSubKey(@"Software\T");
                sRegistryDumper.GetRegValue(k, "absent");
                // Closing first makes the dump's enumeration calls throw ObjectDisposedException,
                // which must be reported on stderr rather than ending the dump.
                k.Close();
                sRegistryDumper.RegistryDump(k);
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldErr);
            }
            Assert.Equal(",Exception,Microsoft.Win32.RegistryKey.GetValue() returned null." + Environment.NewLine, output.ToString());
            Assert.Contains(@"software\t\,Exception,RegistryKeyClosed(ObjectDisposedException - GetValueNames)", error.ToString());
            Assert.Contains(@"software\t\,Exception,RegistryKeyClosed(ObjectDisposedException - GetSubKeyNames)", error.ToString());
        }
    }
}
