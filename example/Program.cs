/*
 * Runs one start-up pass of the telemetry wrapper from the command line. It first makes sure the
 * Telemetry registry key exists, creating it with defaults if absent, and stores a consent value
 * if a fourth argument is given. It then drives one CWrapper: impersonation when running as
 * system, the consent, OTP and proxy registry reads, Initialize with the three key strings, and
 * the OTP, tamper and heartbeat checks. The flags are read before Initialize, which the tests show
 * records events only with consent and an unsent OTP. It prints the resulting state and returns 0,
 * or returns 1 when fewer than three arguments are given.
 */
using System;
using System.Net;
using System.Text;
using Microsoft.Win32;
using Wrapper;

namespace Example
{
    // Does the OpenManage service's part: the installer's first-run registry set-up, then the calls the service makes.
    internal static class Program
    {
        private const string OpenManageKey = @"SOFTWARE\Torritix Computer Corporation\OpenManage";

        private static unsafe int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: mono Example.exe API_KEY SECRET_KEY MODULE_NAME [CONSENT]");
                return 1;
            }

            // OpenSubKey returns null for a missing key, so the ?? falls through to first-run
            // creation. The key is opened writable so UserConsent can be set, and the using
            // statement disposes whichever key was obtained.
            using (RegistryKey telemetry = Registry.LocalMachine.OpenSubKey(OpenManageKey + @"\Telemetry", true) ?? CreateInstallerKeys())
            {
                if (args.Length > 3)
                {
                    telemetry.SetValue("UserConsent", args[3]);
                }
            }

            CWrapper wrapper = new CWrapper();
            // The result is kept on the wrapper, and impersonation is tried only when this is
            // true.
            wrapper.SystemProcess = wrapper.ServiceRunningAsLocalSystem();
            if (wrapper.SystemProcess)
            {
                wrapper.ImpersonateWrapper();
            }
            wrapper.UserConsentGiven = wrapper.GetUserConsentFromRegistry();
            wrapper.b_OtpState = wrapper.GetOtpStateFromRegistry();
            wrapper.GetProxyFromRegistry();

            // fixed pins the three arrays, so the pointers stay valid only for the Initialize call
            // inside this block.
            fixed (byte* apiKey = Ascii(args[0]), secKey = Ascii(args[1]), moduleName = Ascii(args[2]))
            {
                wrapper.Initialize((sbyte*)apiKey, (sbyte*)secKey, (sbyte*)moduleName);
            }

            // An OTP counts as sent now only with consent and a stored state of not yet sent. The
            // tamper check runs only in the else branch, so on that first send tampered stays
            // false.
            bool otpSentNow = wrapper.UserConsentGiven && !wrapper.b_OtpState;
            bool tampered = false;
            if (otpSentNow)
            {
                wrapper.SetOtpStateToRegistry(true);
                wrapper.UpdateFileHashInRegistry();
            }
            else if (tampered = wrapper.IsFileTampered())
            {
                wrapper.CleanUpFile();
            }
            bool heartbeatDue = wrapper.NeedToSendHBEvent();
            if (heartbeatDue)
            {
                wrapper.SetHBStateToRegistry();
            }
            // Undo is called only when impersonation succeeded; otherwise impersonationContext is
            // not used.
            if (wrapper.ImpersonationSuccessStatus)
            {
                wrapper.impersonationContext.Undo();
            }

            IWebProxy proxy = wrapper.GetProxy();
            Console.WriteLine("initialized: " + wrapper.IsInitialized());
            Console.WriteLine("local system: " + wrapper.SystemProcess);
            Console.WriteLine("impersonated: " + wrapper.ImpersonationSuccessStatus);
            Console.WriteLine("consent: " + wrapper.UserConsentGiven);
            Console.WriteLine("OTP sent now: " + otpSentNow);
            Console.WriteLine("file tampered: " + tampered);
            Console.WriteLine("heartbeat due: " + heartbeatDue);
            Console.WriteLine("proxy: " + (proxy == null ? "none" : proxy.GetProxy(new Uri(CWrapper.ConnectionUrl)).ToString()));
            return 0;
        }

        /// <summary>
        /// First-run defaults: OtpState and HBState are set to "0". The Proxy key is created empty
        /// and released at once. The returned Telemetry key is disposed by the caller's using
        /// statement.
        /// </summary>
        private static RegistryKey CreateInstallerKeys()
        {
            RegistryKey telemetry = Registry.LocalMachine.CreateSubKey(OpenManageKey + @"\Telemetry");
            telemetry.SetValue("OtpState", "0");
            telemetry.SetValue("HBState", "0");
            Registry.LocalMachine.CreateSubKey(OpenManageKey + @"\Proxy").Dispose();
            return telemetry;
        }

        /// <summary>
        /// The trailing "\0" terminates the string, since Initialize receives bare sbyte pointers.
        /// Encoding.ASCII turns any non-ASCII character into '?'.
        /// </summary>
        private static byte[] Ascii(string text)
        {
            return Encoding.ASCII.GetBytes(text + "\0");
        }
    }
}
