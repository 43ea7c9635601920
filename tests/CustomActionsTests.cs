using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace ProcIDInstallerCustomActions.Tests
{
    /// <summary>
    /// Calls the custom actions as Windows Installer does, with a Session on the msi.dll stand-in's
    /// install session; the processor comes from a cpuinfo file of the test's own through the WMI stand-in.
    /// </summary>
    public class CustomActionsTests
    {
        /// <summary>
        /// One session is shared by every test, so each test asserts only on the property its own
        /// call has just set.
        /// </summary>
        static readonly Session session = Session.FromHandle((IntPtr)1, false);

        // The key that EncryptAppGUID opens, read from its source so that the path is written in one place.
        static readonly string AppKey = Regex.Unescape(Regex.Match(File.ReadAllText(SourceFile()), "OpenSubKey\\(\"(.*?)\"").Groups[1].Value);

        /// <summary>
        /// CallerFilePath fills in this file's compile-time path, so the source is found relative
        /// to the tests rather than to the working directory.
        /// </summary>
        static string SourceFile([CallerFilePath] string testFile = null) =>
            Path.Combine(Path.GetDirectoryName(testFile), "..", "src", "CustomActions.cs");

        static void UseCpuinfo(string block)
        {
            string path = Path.Combine(Path.GetTempPath(), "cpuinfo-test");
            // The fixed "processor" line keeps the block non-empty, so an empty test block still
            // yields one processor with no Name or ProcessorId.
            File.WriteAllText(path, "processor\t: 0\n" + block + "\n");
            // The variable is process-wide and the searcher reads it on each Get, so the latest
            // call decides what every action sees.
            Environment.SetEnvironmentVariable("PROC_CPUINFO", path);
        }

        [Theory]
        [InlineData("model name\t: Intel(R) Core(TM) i7-8700 CPU @ 3.20GHz\n", "true")]
        [InlineData("model name\t: AMD Ryzen 7 5800X 8-Core Processor\n", "false")]
        [InlineData("", "false")]
        public void IsIntelProcessor_sets_IS_INTEL_PROCESSOR_from_the_brand(string block, string expected)
        {
            UseCpuinfo(block);
            Assert.Equal(ActionResult.Success, CustomActions.IsIntelProcessor(session));
            Assert.Equal(expected, session["IS_INTEL_PROCESSOR"]);
        }

        /// <summary>
        /// Family 6, model 158, stepping 10 encode as ProcessorId 00000000000906EA, since no flags
        /// give EDX zero; without a family no ProcessorId is set.
        /// </summary>
        [Theory]
        [InlineData("cpu family\t: 6\nmodel\t\t: 158\nstepping\t: 10\n", "#1")]
        [InlineData("cpu family\t: 6\nmodel\t\t: 15\nstepping\t: 6\n", "#0")]
        [InlineData("model\t\t: 158\nstepping\t: 10\n", "#0")]
        public void IsSupportedProcessor_sets_IS_SUPPORTED_PROCESSOR_from_the_table(string block, string expected)
        {
            UseCpuinfo(block);
            Assert.Equal(ActionResult.Success, CustomActions.IsSupportedProcessor(session));
            Assert.Equal(expected, session["IS_SUPPORTED_PROCESSOR"]);
        }

        [Fact]
        public void EncryptAppGUID_encrypts_the_string_value_once()
        {
            const string guid = "{1B4E28BA-2FA1-11D2-883F-0016D3CCA427}";
            using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(AppKey))
                rk.SetValue("AppGUID", guid);
            try
            {
                Assert.Equal(ActionResult.Success, CustomActions.EncryptAppGUID(session));
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(AppKey))
                {
                    Assert.Equal(RegistryValueKind.Binary, rk.GetValueKind("AppGUID"));
                    byte[] plain = ProtectedData.Unprotect((byte[])rk.GetValue("AppGUID"), null, DataProtectionScope.CurrentUser);
                    Assert.Equal(guid, Encoding.ASCII.GetString(plain));
                }
                // Once the value is binary, a second run is expected to fail rather than encrypt
                // again.
                Assert.Equal(ActionResult.Failure, CustomActions.EncryptAppGUID(session));
            }
            finally
            {
                // Deleting in finally keeps a failed assert from leaving the key behind for the
                // next test.
                Registry.CurrentUser.DeleteSubKeyTree(AppKey);
            }
        }

        [Fact]
        public void EncryptAppGUID_fails_without_the_key()
        {
            // Passing false makes a key that is already gone not an error.
            Registry.CurrentUser.DeleteSubKeyTree(AppKey, false);
            Assert.Equal(ActionResult.Failure, CustomActions.EncryptAppGUID(session));
        }
    }
}
