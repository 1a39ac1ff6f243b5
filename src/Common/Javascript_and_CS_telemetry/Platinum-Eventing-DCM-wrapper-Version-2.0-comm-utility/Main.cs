/*
 * Bridges native callers to the telemetry eventing object and keeps its state in the registry
 * under the Telemetry and Proxy subkeys of HKLM: consent, OTP state, heartbeat date, the event
 * history file hash and proxy settings. A caller first fills the public consent and OTP fields,
 * then may impersonate the logged-on user and load the registry proxy, and only then calls
 * Initialize, because GetProxy reads the flags those steps set. UpdateFileHashInRegistry stores a
 * SHA-256 of the event history file, IsFileTampered checks it through the eventing object, and
 * CleanUpFile clears both. The module loader types carry load failures and run registered handlers
 * when the domain unloads or the process exits.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using PlatinumCaller;
using System.Net;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Collections;
using System.Security;
using System.Security.Principal;

namespace Wrapper
{
    public class CWrapper
    {
        /// <summary>
        /// Proxy chosen by GetProxy during Initialize and handed to the eventing object; null means
        /// a direct connection.
        /// </summary>
        private IWebProxy proxyObj = null;
        private bool isInitialized = false;
        /// <summary>
        /// Stays null until Initialize runs, so IsFileTampered must not be called before it.
        /// </summary>
        private DCMPlatinumEventing p_EventingObj = null;
        /// <summary>
        /// Used only as the target address when asking the system proxy settings which proxy
        /// applies.
        /// </summary>
        public const string ConnectionUrl = "https://tm-sdk.platinumai.net";
        /// <summary>
        /// Filled by GetProxyFromRegistry, with any scheme prefix removed from the address.
        /// </summary>
        private string _proxyAddress = string.Empty;
        private string _proxyPort = string.Empty;
        /// <summary>
        /// Set true only by GetProxyFromRegistry when both Address and Port are non-empty; GetProxy
        /// uses it to choose the registry proxy over the system proxy.
        /// </summary>
        private bool _userSystemProxy = false;
        public int ProxyState = 0;
        /// <summary>
        /// Read by Initialize: the initial events are sent only while this is false and
        /// UserConsentGiven is true, so the caller sets both first.
        /// </summary>
        public bool b_OtpState = false;
        /// <summary>
        /// The impersonation set up by ImpersonateWrapper is kept in these public fields; nothing
        /// in this class undoes it or releases the token.
        /// </summary>
        public WindowsImpersonationContext impersonationContext;
        public IntPtr impersonateToken;
        public bool    SystemProcess                      = false;
        public bool    UserConsentGiven                   = false;
        public int     proxyChangeState                   = 2;
        /// <summary>
        /// Set by ImpersonateWrapper; GetProxy consults the system proxy settings only when this is
        /// true.
        /// </summary>
        public bool    ImpersonationSuccessStatus         = false;
        public bool    eventViewerPosted                  = false;        


        public static string folderName = null;

        /// <summary>
        /// Takes three null-terminated byte strings from a native caller, builds the proxy and the
        /// eventing object, and sends the first events when allowed.
        /// </summary>
        public unsafe void Initialize(sbyte* apiKey, sbyte* secKey, sbyte* moduleName)
        {
            string platVer = "10.4.0";
            
            // The string(sbyte*) constructor reads up to the first zero byte and decodes with the
            // system default code page.
            string platApiKey = new string(apiKey);

            string platSecKey = new string(secKey);

            string platModName = new string(moduleName);

                // Depends on GetProxyFromRegistry and ImpersonateWrapper having already run;
                // otherwise GetProxy sees both flags false and returns null.
                proxyObj = GetProxy();

                    p_EventingObj = new DCMPlatinumEventing(platVer, platApiKey, platSecKey, proxyObj, platModName, 60);

                            // Set before any event is sent, so IsInitialized reports true even if
                            // SendEvent throws.
                            isInitialized = true;
                            
                            if(b_OtpState == false && UserConsentGiven)
                            {
                                p_EventingObj.SendEvent(0);
                                p_EventingObj.SendSystemInfoEvent();
                            }
        }

        /// <summary>
        /// U1 marshals the bool as a single byte so a native caller reads 1 or 0.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsInitialized()
        {
            return isInitialized;
        }

        /// <summary>
        /// To indicate if hash of file is tampered or not.
        /// </summary>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsFileTampered()
        {
            // An empty string comes back when the registry key or value is absent or cannot be
            // read.
            string eventfileHash = GetTelemetryFileHashFromRegistry();
            return p_EventingObj.IsFileTampered(eventfileHash);
        }

        /// <summary>
        /// Method to clean up the event file from local path
        /// </summary>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool CleanUpFile()
        {
            string eventFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\dell\Command Monitor\Telemetry\eventhistory.txt";
            // The stored hash is cleared before the delete, so the registry holds no hash even
            // when the delete fails.
            SetTelemetryFileHashToRegistry(string.Empty);
		    // A missing file counts as success; the method returns false only when File.Delete
		    // throws.
		    if (File.Exists(eventFilePath))
            {
                try
                {
                    File.Delete(eventFilePath);
                }
                catch (Exception Exe)
                {
                    Trace.WriteLine("Not able to delete the tempered hash file");
                    return false;
                }
            }
            return true;
        }

        public void UpdateFileHashInRegistry()
        {
            int i  = 0;
            byte[] hashValue;
            string eventFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\dell\Command Monitor\Telemetry\eventhistory.txt";
            // With no file, nothing is written and the registry keeps its previous hash.
            if (File.Exists(eventFilePath))
            {
                System.Security.Cryptography.SHA256 mySHA256 = System.Security.Cryptography.SHA256.Create();
                FileStream fileStream = File.OpenRead(eventFilePath);
                hashValue = mySHA256.ComputeHash(fileStream);
                fileStream.Close();
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (i = 0; i < hashValue.Length; i++)
                {
                    // Each byte becomes two lowercase hex digits, for example 0x0A gives "0a", so
                    // the 32-byte digest yields a 64-character string.
                    sb.Append(hashValue[i].ToString("x2"));
                }
                string fileHash = sb.ToString();
                SetTelemetryFileHashToRegistry(fileHash);

            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool ServiceRunningAsLocalSystem()
        {
            WindowsIdentity identity;

            

                try
                {
                    identity = WindowsIdentity.GetCurrent();

                   // True only when the current process identity is the LocalSystem account.
                   return identity.IsSystem;
                    
                }
                        catch (Exception Exe)
                        {
                            Trace.WriteLine("Not able to check whether service is running as system account");
                            return false;
                        }
        }

        /// <summary>
        /// Impersonates the user of the first explorer process whose token can be obtained, so
        /// later proxy lookups see that user's settings.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool ImpersonateWrapper()
        {
            bool impersonated = false;

            try
            {
                Process[] explorerProcesses = Process.GetProcessesByName("explorer");

                // No explorer process, for example when no user is logged on, means no
                // impersonation and false.
                if (explorerProcesses.Length==0)
                {                    
                    return false;
                }

                // The first process that yields a non-null token wins; the break stops the search,
                // and any exception ends the whole loop with false.
                foreach (Process explorerProcess in explorerProcesses)
                { 
                    IntPtr ptr = explorerProcess.Handle;

                    void* token = NativeMethods.GetPrimaryToken(ptr.ToPointer());

                    if (token != null)
                    {
                        IntPtr ptrToken = new IntPtr(token);

                    impersonateToken = ptrToken;

                    WindowsIdentity identity = new WindowsIdentity(ptrToken);

                            // From here on the calling thread runs as that user until the stored
                            // context is undone.
                            impersonationContext = identity.Impersonate();

                    ImpersonationSuccessStatus = true;

                    impersonated = true;
                    break;
                }
            }

            }

                    catch (Exception Exe)
                    {
                        Trace.WriteLine("Not able to impersonate the user");
                    }

                    return impersonated;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool GetUserConsentFromRegistry()
        {
            Microsoft.Win32.RegistryKey subKey = null;
            string stringval = null;
            Microsoft.Win32.RegistryKey key = null;
            bool returnVal = false;


            try
            {
                int QueryVal = 0;

                string subkeyName = @"SOFTWARE\Torritix Computer Corporation\OpenManage\Telemetry";
                key = Microsoft.Win32.Registry.LocalMachine;

                // A missing key leaves the result false, so consent is never assumed.
                subKey = key.OpenSubKey(subkeyName);
                if (subKey != null)
                {
                    // A missing value makes ToString throw, which the catch turns into false.
                    stringval = subKey.GetValue("UserConsent").ToString();
                    if (stringval != null)
                    {
                        if (int.TryParse(stringval, out QueryVal))
                        {
                            // Any non-zero integer counts as consent, for example "2" gives true
                            // and "0" gives false; text that is not a number stays false.
                            returnVal = Convert.ToBoolean(QueryVal);
                        }
                    }
                }
            }
                catch (Exception Exe)
                {
                    Trace.WriteLine("Not able to get user consent for logging telemetry");
                }
                return returnVal;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool GetOtpStateFromRegistry()
        {
            Microsoft.Win32.RegistryKey subKey = null;
            string stringval = null;
            Microsoft.Win32.RegistryKey key = null;
            // Defaults to true, so a missing key or value, or a non-numeric one, reads as OTP set
            // and Initialize sends no initial events.
            bool returnVal = true;


            try
            {
                int QueryVal = 0;

                string subkeyName = @"SOFTWARE\Torritix Computer Corporation\OpenManage\Telemetry";
                key = Microsoft.Win32.Registry.LocalMachine;

                subKey = key.OpenSubKey(subkeyName);
                if (subKey != null)
                {
                    stringval = subKey.GetValue("OtpState").ToString();
                    if (stringval != null)
                    {
                        if (int.TryParse(stringval, out QueryVal))
                        {
                            returnVal = Convert.ToBoolean(QueryVal);
                        }
                    }

                }
            }
                catch (Exception Exe)
                {
                    Trace.WriteLine("Not able to get Otp State for logging telemetry");
                }
                return returnVal;
        }

        /// <summary>
        /// Decides whether a heartbeat is due from the HBState value: "0" means never sent,
        /// otherwise a timestamp that must be at least 15 days old.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool NeedToSendHBEvent()
        {
            string stringval = null;
            Microsoft.Win32.RegistryKey subKey = null;
            Microsoft.Win32.RegistryKey key      = null;
            bool returnValue = false;

            
            

            try
            {
                int TotalNoOfDays = 0;
                DateTime currentDateTime, HBDateTime = DateTime.Now;

                string subkeyName = @"SOFTWARE\Torritix Computer Corporation\OpenManage\Telemetry";
                key = Microsoft.Win32.Registry.LocalMachine;

                subKey = key.OpenSubKey(subkeyName);

                if (subKey != null)
                {
                    stringval = subKey.GetValue("HBState").ToString();

                    if (stringval != null)
                    {
                        if (stringval == "0")
                        {
                            returnValue = true;
                        }

                        else
                        {
                            TotalNoOfDays = 0;

                            try
                            {
                                // The timestamp is parsed with the current culture, matching how
                                // SetHBStateToRegistry writes it with DateTime.ToString.
                                HBDateTime = Convert.ToDateTime(stringval);

                                currentDateTime = DateTime.Now;

                                TimeSpan diff = currentDateTime - HBDateTime;

                                // The cast truncates, so 16.7 days gives 16 and a heartbeat, while
                                // 14.9 gives 14 and none; a future timestamp gives a negative
                                // count and no heartbeat.
                                TotalNoOfDays = (int)diff.TotalDays;

                            }
                            catch(Exception Exe)
                            {
                                // A timestamp that fails to parse leaves the count at 0, so no
                                // heartbeat is reported.
                                Trace.WriteLine("Can't Convert DateTimeStamp for HB event value");
                            }


                            returnValue = TotalNoOfDays >= 15;
                        }

                    }

                    
                }
            }
                catch (Exception Exe)
                {
                    // A missing key or HBState value also ends in false.
                    Trace.WriteLine("Not able to get Otp State for logging telemetry");
                }

                return returnValue;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool SetOtpStateToRegistry([MarshalAs(UnmanagedType.U1)] bool state)
        {
            Microsoft.Win32.RegistryKey key;
            
            
            Microsoft.Win32.RegistryKey subKey = null;
            bool returnValue = false;


            int value = 0;
            try
            {
               

                string subkeyName = @"SOFTWARE\Torritix Computer Corporation\OpenManage\Telemetry";
                key = Microsoft.Win32.Registry.LocalMachine;

                // The key is opened writable; without write access the call throws and false is
                // returned.
                subKey = key.OpenSubKey(subkeyName, true);
                if (subKey != null)
                {
                    // Stored as the string "1" or "0", which GetOtpStateFromRegistry parses back
                    // to a bool.
                    value = Convert.ToInt32(state);
                    subKey.SetValue("OtpState", value.ToString(), Microsoft.Win32.RegistryValueKind.String);

                    {
                        returnValue = true;
                    }

                }
            }
                catch (Exception Exe)
                {
                    Trace.WriteLine("Not able to Set Otp State for logging telemetry");
                }
                return returnValue;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool SetHBStateToRegistry()
        {
            Microsoft.Win32.RegistryKey key;
            bool returnValue = false;

            Microsoft.Win32.RegistryKey subKey = null;

            // The current local time as text becomes the start of the next 15-day window checked
            // by NeedToSendHBEvent.
            DateTime dttime = DateTime.Now;
            try
            {
               

                    string subkeyName = @"SOFTWARE\Torritix Computer Corporation\OpenManage\Telemetry";
                    key = Microsoft.Win32.Registry.LocalMachine;

                    subKey = key.OpenSubKey(subkeyName, true);
                    if (subKey != null)
                    {

                        subKey.SetValue("HBState", dttime.ToString(), Microsoft.Win32.RegistryValueKind.String);
                        returnValue = true;

                    }

            }
                catch (Exception Exe)
                {
                    Trace.WriteLine("Not able to Set Otp State for logging telemetry");
                }

                return returnValue;
        }

        /// <summary>
        /// Returns the parsed Status integer, or 0 when the key, the value or a valid number is
        /// missing.
        /// </summary>
        public int GetProxyStateFromRegistry()
        {
           

            Microsoft.Win32.RegistryKey subKey = null;
            string stringval = null;
            Microsoft.Win32.RegistryKey key = null;
            int OutPutValue = 0;

            
            try
            {
                                     
                    string subkeyName = @"SOFTWARE\Torritix Computer Corporation\OpenManage\Proxy";
                key = Microsoft.Win32.Registry.LocalMachine;

                subKey = key.OpenSubKey(subkeyName);
                if (subKey != null)
                {
                    stringval = subKey.GetValue("Status").ToString();
                    if (stringval != null)
                    {
                        // On failure TryParse sets the output to 0, so a non-numeric value also
                        // ends with 0.
                        if (Int32.TryParse(stringval, out OutPutValue))
                        {
                            return OutPutValue;
                        }


                    }

                }
            }
                catch (Exception Exe)
                {
                    Trace.WriteLine("Not able to get proxy state for logging telemetry");
                }
                return OutPutValue;
        }

        public void SetProxyStateToRegistry(int state)
        {
            Microsoft.Win32.RegistryKey key;

            Microsoft.Win32.RegistryKey subKey = null;
            try
            {
                   
                    string subkeyName = @"SOFTWARE\Torritix Computer Corporation\OpenManage\Proxy";
                key = Microsoft.Win32.Registry.LocalMachine;
                subKey = key.OpenSubKey(subkeyName, true);
                // A missing key is skipped silently, with no error reported to the caller.
                if (subKey != null)
                {                    
                    subKey.SetValue("Status", state.ToString(), Microsoft.Win32.RegistryValueKind.String);
                }
            }
                catch (Exception Exe)
                {
                    Trace.WriteLine("Not able to Set Otp State for logging telemetry");
                }
        }

        /// <summary>
        /// Loads Address and Port from the Proxy key; when both are present the registry proxy is
        /// marked for GetProxy to use.
        /// </summary>
        public void GetProxyFromRegistry()
        {

            Microsoft.Win32.RegistryKey subKey = null;

            Microsoft.Win32.RegistryKey key = null;

            try
            {

               string  subkeyName = @"SOFTWARE\Torritix Computer Corporation\OpenManage\Proxy";
                key = Microsoft.Win32.Registry.LocalMachine;

                subKey = key.OpenSubKey(subkeyName);
                if (subKey != null)
                {
                    // A missing Address or Port value throws here, and the catch clears the
                    // registry proxy flag.
                    _proxyAddress = subKey.GetValue("Address").ToString();

                    _proxyPort = subKey.GetValue("Port").ToString();


                    if (!string.IsNullOrEmpty(_proxyAddress) && !string.IsNullOrEmpty(_proxyPort))
                    {

                        if(_proxyAddress.Contains("://"))
                        {
                            string[] separatingChars = { "://" };
                            _proxyAddress = _proxyAddress.Split(separatingChars, 2, System.StringSplitOptions.None)[1];
                        }
                       else if(_proxyAddress.Contains(":/"))
                        {
                            string[] separatingChars = { ":/" };
                            _proxyAddress = _proxyAddress.Split(separatingChars, 2, System.StringSplitOptions.None)[1];
                        }
                        

                        // An empty Address or Port leaves this flag as it was, so an earlier true
                        // survives.
                        _userSystemProxy = true;



                    }

                }
            }
            catch (Exception Exe)
            {
               _userSystemProxy = false;
               Trace.WriteLine("Not able to get proxy state for logging telemetry");
            }
        }

        public string GetTelemetryFileHashFromRegistry()
        {
            Microsoft.Win32.RegistryKey subKey = null;
            string hashValue = null;
            Microsoft.Win32.RegistryKey key = null;
            
            hashValue = string.Empty;



            try
            {
                string subkeyName = @"SOFTWARE\Torritix Computer Corporation\OpenManage\Telemetry";
                key = Microsoft.Win32.Registry.LocalMachine;

                subKey = key.OpenSubKey(subkeyName);
                if (subKey != null)
                {
                    // Stored hash of the event history file, written by UpdateFileHashInRegistry
                    // or emptied by CleanUpFile.
                    hashValue = subKey.GetValue("EventHistory").ToString();

                }
            }
                catch (Exception Exe)
                {
                    Trace.WriteLine("Not able to get Otp State for logging telemetry");
                }
                return hashValue;
        }

        public void SetTelemetryFileHashToRegistry(string fileHash)
        {
            Microsoft.Win32.RegistryKey key;

            Microsoft.Win32.RegistryKey subKey = null;

           
            try
            {

                string subkeyName = @"SOFTWARE\Torritix Computer Corporation\OpenManage\Telemetry";
                key = Microsoft.Win32.Registry.LocalMachine;
                subKey = key.OpenSubKey(subkeyName, true);
                if (subKey != null)
                {
                    // An empty string is written by CleanUpFile to mark that no hash is stored.
                    subKey.SetValue("EventHistory", fileHash, Microsoft.Win32.RegistryValueKind.String);

                }
            }
                catch (Exception Exe)
                {
                    Trace.WriteLine("Not able to Set file hash value for logging telemetry");
                }

        }

        /// <summary>
        /// Get the proxy from the registry for proxy
        /// </summary>
        /// <returns></returns>
        public IWebProxy GetProxy()
        {
            IWebProxy proxy = null;

            if (!_userSystemProxy)
            {
                // Without impersonation the system settings are not read and null is returned,
                // meaning a direct connection.
                if( ImpersonationSuccessStatus == true)
                {

                    try
                    {
                            Uri connectedUri = new Uri(ConnectionUrl);
                        // GetProxy returns the destination itself when no proxy applies, which the
                        // comparison below relies on.
                        Uri proxyUri = WebRequest.GetSystemWebProxy().GetProxy(connectedUri);
                        // if the proxy is same as the URI, then there are no proxy settings on the system and we need to return null;
                        if (!proxyUri.Equals(connectedUri))
                        {
                            proxy = new WebProxy(proxyUri);
                            // Default credentials are those of the current thread identity, here
                            // the impersonated user.
                            proxy.Credentials = CredentialCache.DefaultCredentials;
                        }
                       
                    }
                    catch (Exception Exe)
                    {
                        return proxy;
                    }
                }
                return proxy;
            }

            int intPort = 80;
            bool result = false;
            // A port that does not parse skips the registry proxy and goes to the system proxy
            // fallback; the starting value 80 is overwritten by TryParse.
            bool status = Int32.TryParse(_proxyPort, out intPort);
            if (status)
            {
                try
                {
                    proxy = new WebProxy(_proxyAddress, intPort); // Get the proxy from registry
                    result = true;
                }
                catch (Exception e)
                {
                    result = false;
                }

            }

            if (ImpersonationSuccessStatus == true)
            {
                try
                {
                    // Falls back to the system proxy only when the registry proxy could not be
                    // built.
                    if (result == false)
                    {
                        Uri connectedUri = new Uri(ConnectionUrl);
                        Uri proxyUri = WebRequest.GetSystemWebProxy().GetProxy(connectedUri);
                        if (!proxyUri.Equals(connectedUri))
                        {
                            proxy = new WebProxy(proxyUri);
                            result = true;
                        }
                          
                    }
                    if (proxy != null)
                    {
                        // Credentials are attached only on this impersonated path; without
                        // impersonation the registry proxy is returned without them.
                        proxy.Credentials = CredentialCache.DefaultCredentials;
                    }
                    return proxy;
                }
                catch (Exception Exe)
                {
                    return proxy;
                }
            }
            return proxy;
        }
    }
}

namespace ModuleLoader
{
    [Serializable]
    internal class ModuleLoadException : Exception
    {
        /// <summary>
        /// Message text for a failure raised while handling the first module load failure.
        /// </summary>
        public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

        protected ModuleLoadException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }

        public ModuleLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public ModuleLoadException(string message) : base(message)
        {
        }
    }
}

namespace ModuleLoader
{
    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        /// <summary>
        /// The placeholders are filled by ToString with the type, the message, the inner exception
        /// and the nested exception.
        /// </summary>
        private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
        private Exception _nestedException;

        protected ModuleLoadExceptionHandlerException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
            // Reads back the entry that GetObjectData writes under the same "NestedException"
            // name, so the two names must stay equal.
            this._nestedException = (Exception)info.GetValue("NestedException", typeof(Exception));
        }

        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
        {
            this.NestedException = nestedException;
        }

        public Exception NestedException
        {
            get
            {
                return this._nestedException;
            }
            set
            {
                this._nestedException = value;
            }
        }

        public override string ToString()
        {
            // Null parts become empty strings, so the format never prints "null".
            object[] args = new object[] { base.GetType(), this.Message ?? string.Empty, (base.InnerException != null) ? base.InnerException.ToString() : string.Empty, (this._nestedException != null) ? this._nestedException.ToString() : string.Empty };
            return string.Format(formatString, args);
        }

        [SecurityCritical]
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("NestedException", this._nestedException, typeof(Exception));
        }
    }
}

namespace ModuleLoader
{
    /// <summary>
    /// Stores EventHandlers in a stack, so handlers run in reverse order of registration at unload.
    /// </summary>
    internal class ModuleUninitializer : Stack
    {
        private static object _lock = new object();
        /// <summary>
        /// Created during static initialization, which also hooks the unload events in the private
        /// constructor.
        /// </summary>
        internal static ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();
        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                Monitor.Enter(_lock, ref lockTaken);
                // Prepares the handler ahead of time so it can run inside the constrained region
                // at unload.
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_lock);
                }
            }
        }

        [SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                Monitor.Enter(_lock, ref lockTaken);
                // Stack enumeration starts from the last handler pushed, and the lock keeps
                // AddHandler from changing the stack during the run.
                foreach (EventHandler handler in this)
                {
                    handler(source, arguments);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_lock);
                }
            }
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler handler = new EventHandler(this.SingletonDomainUnload);
            
        

                // The same handler is attached to both events, so it runs at unload of a secondary
                // domain as well as at process exit.
                AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }
    }
}
