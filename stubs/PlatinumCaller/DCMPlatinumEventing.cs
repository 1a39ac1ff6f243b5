// Stand-in for the Platinum telemetry SDK (PlatinumCaller.dll), which no package registry serves.
// It does not reach the telemetry service: each sent event is recorded as one line of the
// event history file, the file that CWrapper hashes, checks and deletes.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace PlatinumCaller
{
    public class DCMPlatinumEventing
    {
        private static readonly string eventFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\dell\Command Monitor\Telemetry\eventhistory.txt";
        private readonly string version;
        private readonly string moduleName;

        public DCMPlatinumEventing(string version, string apiKey, string secretKey, IWebProxy proxy, string moduleName, int timeout)
        {
            this.version = version;
            this.moduleName = moduleName;
        }

        public void SendEvent(int eventId)
        {
            AppendLine(string.Format("{0:o}\t{1}\t{2}\tevent {3}", DateTime.UtcNow, moduleName, version, eventId));
        }

        public void SendSystemInfoEvent()
        {
            AppendLine(string.Format("{0:o}\t{1}\t{2}\tsysteminfo\t{3}\t{4}\t{5}", DateTime.UtcNow, moduleName, version, Environment.OSVersion, Environment.MachineName, Environment.ProcessorCount));
        }

        public bool IsFileTampered(string hash)
        {
            string fileHash = string.Empty;
            if (File.Exists(eventFilePath))
            {
                using (SHA256 sha256 = SHA256.Create())
                using (FileStream fileStream = File.OpenRead(eventFilePath))
                {
                    fileHash = BitConverter.ToString(sha256.ComputeHash(fileStream)).Replace("-", string.Empty).ToLowerInvariant();
                }
            }
            return fileHash != hash;
        }

        private static void AppendLine(string line)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(eventFilePath));
            File.AppendAllText(eventFilePath, line + Environment.NewLine);
        }
    }
}
