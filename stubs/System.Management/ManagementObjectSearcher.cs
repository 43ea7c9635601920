// Stands in for WMI (System.Management), which Mono on Linux does not provide. It answers the
// Win32_Processor query from /proc/cpuinfo, or from the file that the environment variable
// PROC_CPUINFO names: one ManagementObject per processor block, with its Name and ProcessorId.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string scope, string query)
        {
        }

        public ManagementObject[] Get()
        {
            string text = File.ReadAllText(Environment.GetEnvironmentVariable("PROC_CPUINFO") ?? "/proc/cpuinfo");
            return Regex.Split(text, @"\n\s*\n")
                .Where(block => block.Trim().Length > 0)
                .Select(block => new ManagementObject(block.Split('\n')
                    .Where(line => line.Contains(':'))
                    .GroupBy(line => line.Substring(0, line.IndexOf(':')).Trim(), line => line.Substring(line.IndexOf(':') + 1).Trim())
                    .ToDictionary(g => g.Key, g => g.First())))
                .ToArray();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        // The CPUID leaf 1 EDX bit of each flag that /proc/cpuinfo names; null where no flag is named.
        static readonly string[] EdxFlags =
        {
            "fpu", "vme", "de", "pse", "tsc", "msr", "pae", "mce", "cx8", "apic", null, "sep", "mtrr", "pge", "mca", "cmov",
            "pat", "pse36", "pn", "clflush", null, "dts", "acpi", "mmx", "fxsr", "sse", "sse2", "ss", "ht", "tm", "ia64", "pbe",
        };

        readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        internal ManagementObject(Dictionary<string, string> cpuinfo)
        {
            if (cpuinfo.TryGetValue("model name", out string name))
                properties["Name"] = name;
            if (cpuinfo.TryGetValue("cpu family", out string family) && cpuinfo.TryGetValue("model", out string model) && cpuinfo.TryGetValue("stepping", out string stepping))
                properties["ProcessorId"] = ProcessorId(uint.Parse(family), uint.Parse(model), uint.Parse(stepping), cpuinfo.TryGetValue("flags", out string flags) ? flags : "");
        }

        // A property that the processor block does not give reads as null, as in WMI.
        public object this[string propertyName] => properties.TryGetValue(propertyName, out string value) ? value : null;

        // Leaf 1 EDX then EAX, as 16 hex digits, with EAX in Intel's encoding of family, model and stepping.
        static string ProcessorId(uint family, uint model, uint stepping, string flags)
        {
            uint eax = (stepping & 0xF) | ((model & 0xF) << 4) | (Math.Min(family, 15) << 8) | ((model >> 4 & 0xF) << 16)
                | ((family > 15 ? family - 15 : 0) << 20);
            uint edx = 0;
            foreach (string flag in flags.Split(' '))
            {
                int bit = Array.IndexOf(EdxFlags, flag);
                if (bit >= 0)
                    edx |= 1u << bit;
            }
            return edx.ToString("X8") + eax.ToString("X8");
        }
    }
}
