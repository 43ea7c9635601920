using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;

namespace ProcIDInstallerCustomActions
{
    //Supported Processor Range comprises of "From CPUID" and "To CPUID"
    public class CustomActions
    {
        /// <summary>
        /// Each row is an inclusive range of the value GetProcessorID returns, lower bound first.
        /// Rows need not be sorted or disjoint, because every row is checked.
        /// </summary>
        static readonly UInt64[,] SupportedProcessors =
            {
            /* From CPUID, to CPUID	*/
{ 329448, 329455 },
{ 526048, 526063 },
{ 591584, 591599 },
{ 656976, 656991 },
{ 656992, 657007 },
{ 657008, 657023 },
{ 591472, 591487 },
{ 591520, 591535 },
{ 722544, 722559 },
{ 722592, 722607 },
{ 722672, 722687 },
{ 722512, 722527 },
{ 788048, 788063 },
{ 788064, 788079 },
{ 460496, 460511 },
{ 460512, 460527 },
{ 525984, 525999 },
{ 526016, 526031 },
{ 526032, 526047 },
{ 722656, 722671 },
{ 657056, 657071 },
{ 657088, 657103 },
{ 722640, 722655 },
{ 788160, 788175 },
{ 853584, 853599 },
{ 329306, 329311 },
{ 394912, 394927 },
{ 394944, 394959 },
{ 526064, 526079 },
{ 788208, 788223 },
{ 657104, 657119 },
{ 657120, 657135 },
{ 657136, 657151 }

                    };

        /// <summary>
        /// Custom function verify the Intel processor.
        /// This custom action: IsIntelProcessor requires an input of Processor name and
        /// validates if the processor is an Intel Processor.
        /// The Processor name is obtained using WMI call.
        /// This is an Immediate Custom Action.
        /// Ret Val: 0 - Success, 1603 - Failure
        /// </summary>
        /// <param name="session"></param>
        /// <returns>ActionResult</returns>
        [CustomAction]
        public static ActionResult IsIntelProcessor(Session session)
        {
            session.Log($"Begin IsIntelProcessor");
            try
            {
                // Set to "false" first, so any path that does not pass, including an empty name,
                // leaves a defined result for the installer.
                session["IS_INTEL_PROCESSOR"] = "false";
                // GetProcessorName never returns null; on a WMI failure it returns an empty
                // string, so the upper-casing here cannot throw.
                string pName = GetProcessorName(session).ToUpperInvariant();
                if (!string.IsNullOrEmpty(pName))
                {
                    // Matching is by substring of the upper-cased brand string, so letter case in
                    // the WMI name does not matter.
                    if (pName.Contains("INTEL") || pName.Contains("CELERON") || pName.Contains("PENTIUM"))
                    {
                        session.Log($"IsIntelProcessor: PASS for the Intel CPU = {pName}");
                        session["IS_INTEL_PROCESSOR"] = "true";
                    }
                    else
                    {
                        session.Log($"IsIntelProcessor: This is a non-Intel CPU = {pName}");
                    }
                }
                else
                    session.Log($"Error: IsIntelProcessor failed for Processor with empty Brandstring");
                // A non-Intel or empty name still returns Success. Only the property reports the
                // result, and Failure is returned only on an exception.
                return ActionResult.Success;
            }
            catch (Exception e)
            {
                session.Log($"Error: IsIntelProcessor failed with error: {e.Message}");
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Custom function verifies the Supported Processor.
        /// This custom action: IsSupportedProcessor requires an input of Processor CPUID and
        /// detects if the processor is listed in SupportedProcessors array.
        /// The Processor ID is obtained using WMI call.
        /// This is an Immediate Custom Action.
        /// Ret Val: 0 - Success, 1603 - Failure
        /// </summary>
        /// <param name="session"></param>
        /// <returns>ActionResult</returns>
        [CustomAction]
        public static ActionResult IsSupportedProcessor(Session session)
        {
            session.Log($"Begin IsSupportedProcessor");
            try
            {
                // Reset to "#0" so that an unmatched or unreadable CPUID leaves the "not
                // supported" value. The later check compares against this exact string.
                session["IS_SUPPORTED_PROCESSOR"] = "#0";
                UInt64 cpuid = GetProcessorID(session);
                // Zero means the WMI query failed or gave no processor, so the table is not
                // searched.
                if (cpuid != 0)
                {
                    // The loop does not stop at the first match; further matches only write "#1"
                    // again.
                    for (int i = 0; i < SupportedProcessors.GetLength(0); i++)
                    {
                        if ((SupportedProcessors[i, 0] <= cpuid) && (cpuid <= SupportedProcessors[i, 1]))
                        {
                            session.Log($"IsSupportedProcessor: PASS for CPUID = {cpuid}");
                            session["IS_SUPPORTED_PROCESSOR"] = "#1";
                        }
                    }
                    // Reading the property back is how the loop reports whether anything matched.
                    if (session["IS_SUPPORTED_PROCESSOR"] == "#0")
                    {
                        session.Log($"IsSupportedProcessor: This CPU is not Supported = {cpuid}");
                    }
                }
                else
                    session.Log($"Error: IsSupportedProcessor failed for Processor with empty CPUID");
                return ActionResult.Success;
            }
            catch (Exception e)
            {
                session.Log($"Error: IsSupportedProcessor failed with error: {e.Message}");
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Custom function to encrypt the Application GUID.
        /// This custom action: EncryptAppGUID encrypts the "AppGUID" Registry Value under the Registry Key
        /// "HKCU\\Software\\Intel Corporation\\Intel Processor Identification Utility".
        /// Encyption is done using the ProtectedData class API.
        /// This is an Deferred Custom Action.
        /// Ret Val: 0 - Success, 1603 - Failure
        /// </summary>
        /// <param name="session"></param>
        /// <returns>ActionResult</returns>
        [CustomAction]
        public static ActionResult EncryptAppGUID(Session session)
        {
            session.Log($"Begin EncryptAppGUID");
            RegistryKey rk = null;
            try
            {
                // Opened writable because the value is replaced in place. If the key is missing,
                // rk stays null and the empty-string path below reports failure.
                rk = Registry.CurrentUser.OpenSubKey("Software\\Intel Corporation\\Intel Processor Identification Utility", true);
                // After a successful run the value is binary, so a second run fails this cast,
                // goes to the general catch, and returns Failure.
                string guid = (string)rk?.GetValue("AppGUID", string.Empty);
                if (!string.IsNullOrEmpty(guid))
                {
                    // Encrypt the data using DataProtectionScope.CurrentUser. 
                    byte[] encryptedGUID = ProtectedData.Protect(
                        Encoding.ASCII.GetBytes(guid), null,
                        DataProtectionScope.CurrentUser);
                    // Overwrites the plain-text string with the encrypted bytes under the same
                    // value name, changing its registry type to binary.
                    rk.SetValue("AppGUID", encryptedGUID, RegistryValueKind.Binary);
                    session.Log($"EncryptAppGUID: Application GUID has been encrypted successfully");
                    return ActionResult.Success;
                }
                session.Log("EncryptAppGUID: Failed to find Registry Key or Value(AppGUID)");
            }
            catch (CryptographicException e)
            {
                session.Log($"Cryptographic Error: EncryptAppGUID failed while encrypting AppGUID: {e.Message}");
            }
            catch (Exception e)
            {
                session.Log($"Error: EncryptAppGUID failed with error: {e.Message}");
            }
            finally
            {
                rk?.Close();
            }
            // Reached on every path except a successful encryption.
            return ActionResult.Failure;
        }

        /// <summary>
        /// GetProcessorID uses a WMI call to obtain CPUID
        /// CPUID formatted/extracted from the 16 character string in the format: 
        /// "BFEBFBFF000906ED". The last 8 characters are the ProcessorIndentification register below:
        ///		ProcessorVersionInformation (Basic CPUID Leaf: 01h)
        ///		EAX: 0 - 3	Stepping
        ///		EAX: 4 - 7	Model
        ///		EAX: 8 - 11	Family
        ///		EAX: 12 - 13	Processor Type
        ///		EAX: 14 - 15	Reserved
        ///		EAX: 16 - 19	Extended Model field
        ///		EAX: 20 - 27	Extended Family field
        ///		EAX: 28 - 31	Reserved
        ///		Sample: Core 2 Quad Q6600: "BFEBFBFF000006F6
        ///								Stepping	= 6h
        ///								Model		= Fh (Extended Model = 0h)
        ///								Family		= 6h (Extended Family = 0h)
        ///								Proc. Type	= 0h (Type = Original OEM)
        ///								Reserved 
        ///								<snip>..
        /// </summary>
        /// <returns>CPUID - ulong</returns>
        static UInt64 GetProcessorID(Session session)
        {
            UInt64 cpuid = 0;
            try
            {
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Processor"))
                {
                    foreach (var queryObj in searcher.Get())
                    {
                        // Substring(11) keeps only the last 5 hex digits of the 16-character
                        // ProcessorId. For example, "BFEBFBFF000906ED" gives "906ED", which is
                        // 0x906ED = 591597. A shorter string throws, and the catch below then
                        // returns the last value that was set. With several processors, the last
                        // one wins.
                        cpuid = Convert.ToUInt64(queryObj["ProcessorId"].ToString().Trim().Substring(11), 16);
                    }
                }
                session.Log($"GetProcessorID: WMI call passed with CPUID = {cpuid}");
            }
            catch (Exception e)
            {
                session.Log($"Error: GetProcessorID failed with error: {e.Message}");
            }
            // Returns 0 when there is no processor or the first parse fails. IsSupportedProcessor
            // treats 0 as "no CPUID".
            return cpuid;
        }

        /// <summary>
        /// GetProcessorName uses a WMI call to obtain the Brand name of the Processor
        /// </summary>
        /// <returns>Processor BrandName - string</returns>
        static string GetProcessorName(Session session)
        {
            string processorName = string.Empty;
            try
            {
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Processor"))
                {
                    foreach (var queryObj in searcher.Get())
                    {
                        // A null Name throws here and is caught, leaving the previous value, or
                        // empty if there is none. With several processors, the last name is kept.
                        processorName = queryObj["Name"].ToString().Trim();
                    }
                }
                session.Log($"GetProcessorName: WMI call passed with CPU = {processorName}");
            }
            catch (Exception e)
            {
                session.Log($"Error: GetProcessorName failed with error: {e.Message}");
            }
            return processorName;
        }
    }
}
