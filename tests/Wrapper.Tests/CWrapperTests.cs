using System;
using System.IO;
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
        private static readonly string EventFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\dell\Command Monitor\Telemetry\eventhistory.txt";

        public CWrapperTests()
        {
            Dispose();
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(CompanyKey, false);
            File.Delete(EventFilePath);
        }

        private static RegistryKey CreateTelemetryKey()
        {
            return Registry.LocalMachine.CreateSubKey(TelemetryKey);
        }

        private static unsafe CWrapper Initialize(bool consent, bool otpSent)
        {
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
            CreateTelemetryKey().Dispose();
            CWrapper wrapper = Initialize(true, false);

            wrapper.UpdateFileHashInRegistry();
            Assert.Equal(64, wrapper.GetTelemetryFileHashFromRegistry().Length);
            Assert.False(wrapper.IsFileTampered());

            File.AppendAllText(EventFilePath, "edited" + Environment.NewLine);
            Assert.True(wrapper.IsFileTampered());

            Assert.True(wrapper.CleanUpFile());
            Assert.False(File.Exists(EventFilePath));
            Assert.Equal(string.Empty, wrapper.GetTelemetryFileHashFromRegistry());
        }
    }
}
