/*
 * Runs xUnit tests for CWrapper against the real HKLM registry and the event history file under
 * CommonApplicationData, so they need write access to both. xUnit builds a new instance for each
 * test and disposes it afterwards. Because the constructor also calls Dispose, the company key
 * tree and the file are wiped both before and after every test. Helpers write registry values and
 * then create a fresh CWrapper, so each read goes through the registry and not through state held
 * in memory.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Win32;
using Wrapper;
using Xunit;

namespace Wrapper.Tests
{
    // One class: the tests share HKLM\SOFTWARE\Torritix Computer Corporation and the event history file.
    public class CWrapperTests : IDisposable
    {
        private const string CompanyKey = @"SOFTWARE\Torritix Computer Corporation";
        private const string TelemetryKey = CompanyKey + @"\OpenManage\Telemetry";
        private const string ProxyKey = CompanyKey + @"\OpenManage\Proxy";
        /// <summary>
        /// Same path the eventing layer appends to, so the tests can read and edit the recorded
        /// events.
        /// </summary>
        private static readonly string EventFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\dell\Command Monitor\Telemetry\eventhistory.txt";

        public CWrapperTests()
        {
            Dispose();
        }

        public void Dispose()
        {
            // With false, a missing key tree is not an error, and File.Delete does nothing for an
            // absent file, so cleanup also works from an empty state.
            Registry.LocalMachine.DeleteSubKeyTree(CompanyKey, false);
            File.Delete(EventFilePath);
        }

        private static RegistryKey CreateTelemetryKey()
        {
            // CreateSubKey opens the key if it exists or creates it; the caller must dispose the
            // result.
            return Registry.LocalMachine.CreateSubKey(TelemetryKey);
        }

        private static void SetTelemetryValue(string name, string value)
        {
            using (RegistryKey key = CreateTelemetryKey())
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>
        /// Returns the proxy address the wrapper would use for ConnectionUrl, or null when the
        /// wrapper yields no proxy.
        /// </summary>
        private static Uri ProxyFromRegistry(string address, string port)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ProxyKey))
            {
                key.SetValue("Address", address);
                key.SetValue("Port", port);
            }
            CWrapper wrapper = new CWrapper();
            wrapper.GetProxyFromRegistry();
            IWebProxy proxy = wrapper.GetProxy();
            return proxy == null ? null : proxy.GetProxy(new Uri(CWrapper.ConnectionUrl));
        }

        private static unsafe CWrapper Initialize(bool consent, bool otpSent)
        {
            // The flags are set before Initialize because they decide whether it records events.
            CWrapper wrapper = new CWrapper { UserConsentGiven = consent, b_OtpState = otpSent };
            fixed (byte* apiKey = Encoding.ASCII.GetBytes("KEY\0"), secKey = Encoding.ASCII.GetBytes("SECRET\0"), module = Encoding.ASCII.GetBytes("TestModule\0"))
            {
                wrapper.Initialize((sbyte*)apiKey, (sbyte*)secKey, (sbyte*)module);
            }
            return wrapper;
        }

        [Fact]
        public void Initialize_WithConsentAndOtpNotSent_RecordsOtpAndSystemInfoEvents()
        {
            // Consent given and OTP not yet sent yields two lines: "event 0" and then the
            // systeminfo line.
            CWrapper wrapper = Initialize(true, false);

            Assert.True(wrapper.IsInitialized());
            string[] lines = File.ReadAllLines(EventFilePath);
            Assert.Equal(2, lines.Length);
            Assert.Contains("TestModule", lines[0]);
            Assert.EndsWith("event 0", lines[0]);
            Assert.Contains("systeminfo", lines[1]);
            Assert.Contains(Environment.MachineName, lines[1]);
        }

        [Fact]
        public void Initialize_WithoutConsent_RecordsNothing()
        {
            CWrapper wrapper = Initialize(false, false);

            Assert.True(wrapper.IsInitialized());
            Assert.False(File.Exists(EventFilePath));
        }

        [Fact]
        public void EventHistory_HashDetectsChangeAndCleanUpRemovesFile()
        {
            // The Telemetry key is created first so UpdateFileHashInRegistry has a key to write
            // the hash into.
            CreateTelemetryKey().Dispose();
            CWrapper wrapper = Initialize(true, false);

            wrapper.UpdateFileHashInRegistry();
            // 64 is a SHA-256 digest of 32 bytes written as hex, two characters per byte.
            Assert.Equal(64, wrapper.GetTelemetryFileHashFromRegistry().Length);
            Assert.False(wrapper.IsFileTampered());

            // Appending a line changes the file's hash, so it no longer matches the stored one.
            File.AppendAllText(EventFilePath, "edited" + Environment.NewLine);
            Assert.True(wrapper.IsFileTampered());

            Assert.True(wrapper.CleanUpFile());
            Assert.False(File.Exists(EventFilePath));
            // CleanUpFile also resets the stored hash to an empty string.
            Assert.Equal(string.Empty, wrapper.GetTelemetryFileHashFromRegistry());
        }

        [Fact]
        public void UserConsent_IsTrueOnlyForANonZeroNumber()
        {
            // With no key, the result is false; "yes" is not a number, so false; "1" gives true.
            Assert.False(new CWrapper().GetUserConsentFromRegistry());
            SetTelemetryValue("UserConsent", "yes");
            Assert.False(new CWrapper().GetUserConsentFromRegistry());
            SetTelemetryValue("UserConsent", "1");
            Assert.True(new CWrapper().GetUserConsentFromRegistry());
        }

        [Fact]
        public void OtpState_DefaultsToSentAndIsStored()
        {
            CWrapper wrapper = new CWrapper();
            // Writing fails while the Telemetry key is missing. Once the key exists but OtpState
            // is absent, the state reads as true, meaning sent.
            Assert.False(wrapper.SetOtpStateToRegistry(false));

            CreateTelemetryKey().Dispose();
            Assert.True(wrapper.GetOtpStateFromRegistry());
            Assert.True(wrapper.SetOtpStateToRegistry(false));
            Assert.False(wrapper.GetOtpStateFromRegistry());
        }

        [Fact]
        public void Heartbeat_IsDueWhenNeverSentOrFifteenDaysBack()
        {
            CWrapper wrapper = new CWrapper();
            SetTelemetryValue("HBState", "0");
            // "0" means never sent, so the heartbeat is due. Right after SetHBStateToRegistry it
            // is not due. Twenty days back is past the fifteen-day limit, so due again. A value
            // that does not parse as a date counts as not due.
            Assert.True(wrapper.NeedToSendHBEvent());
            Assert.True(wrapper.SetHBStateToRegistry());
            Assert.False(wrapper.NeedToSendHBEvent());
            SetTelemetryValue("HBState", DateTime.Now.AddDays(-20).ToString());
            Assert.True(wrapper.NeedToSendHBEvent());
            SetTelemetryValue("HBState", "not a date");
            Assert.False(wrapper.NeedToSendHBEvent());
        }

        [Fact]
        public void ProxyState_IsStored()
        {
            Registry.LocalMachine.CreateSubKey(ProxyKey).Dispose();
            CWrapper wrapper = new CWrapper();
            // The proxy state round-trips through the Proxy key as an integer.
            wrapper.SetProxyStateToRegistry(2);
            Assert.Equal(2, wrapper.GetProxyStateFromRegistry());
        }

        [Fact]
        public void Proxy_ComesFromRegistryWithSchemeStripped()
        {
            Assert.Null(ProxyFromRegistry("http://proxy.test", "abc"));
            Assert.Equal(new Uri("http://proxy.test:3128/"), ProxyFromRegistry("http://proxy.test", "3128"));
            Dispose();
            CWrapper wrapper = new CWrapper();
            wrapper.GetProxyFromRegistry();
            Assert.Null(wrapper.GetProxy());
        }

        [Fact]
        public void Impersonation_FailsWithoutExplorerProcess()
        {
            CWrapper wrapper = new CWrapper();
            // No explorer process is present here, so both the return value and the stored status
            // are expected to be false.
            Assert.False(wrapper.ImpersonateWrapper());
            Assert.False(wrapper.ImpersonationSuccessStatus);
        }

        [Fact]
        public void ServiceAccount_IsSystemExactlyWhenRunningAsRoot()
        {
            // The expected result is true exactly when the current user name is "root".
            Assert.Equal(Environment.UserName == "root", new CWrapper().ServiceRunningAsLocalSystem());
        }
    }
}
