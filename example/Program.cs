using System;
using Microsoft.Deployment.WindowsInstaller;
using ProcIDInstallerCustomActions;

namespace ProcIDInstallerCustomActions.Example
{
    /// <summary>
    /// Does the installer's part: wraps the install session of the msi.dll stand-in and calls the three
    /// custom actions in order, printing each ActionResult and the property that the action sets.
    /// </summary>
    class Program
    {
        static void Main()
        {
            Session session = Session.FromHandle((IntPtr)1, false);
            Console.WriteLine($"IsIntelProcessor: {CustomActions.IsIntelProcessor(session)}");
            Console.WriteLine($"IS_INTEL_PROCESSOR={session["IS_INTEL_PROCESSOR"]}");
            Console.WriteLine($"IsSupportedProcessor: {CustomActions.IsSupportedProcessor(session)}");
            Console.WriteLine($"IS_SUPPORTED_PROCESSOR={session["IS_SUPPORTED_PROCESSOR"]}");
            Console.WriteLine($"EncryptAppGUID: {CustomActions.EncryptAppGUID(session)}");
        }
    }
}
