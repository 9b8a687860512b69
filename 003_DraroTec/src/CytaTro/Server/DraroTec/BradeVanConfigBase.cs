/*
 * Holds one complete set of server settings as settable properties: the management endpoint, file,
 * event and syslog logging, proxy, worker account, gateway, IP blocking, document store and MFA
 * options. The protected constructor fills every property with a default, and subclasses supply
 * Load, Save and Apply to persist the values and put them into effect. Three read-only views turn
 * the current values into a delimited text listing, a string dictionary and a run of XML elements.
 * All three views write their keys in a similar order and mask the worker account password and the
 * Duo values as "********". RemovePreamble strips a leading UTF-8 byte order mark from XML text
 * before it is parsed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;


namespace CytaTro.Server.DraroTec
{
    /// <summary>
    /// Abstract base for the settings object; it keeps no file or store handle of its own, so
    /// reading and writing are left to the Load and Save overrides.
    /// </summary>
    public abstract class BradeVanConfigBase
    {
        /// <summary>
        /// Marker text for an installation id that has not been assigned yet; the id setter refuses
        /// this exact value, so it can only appear through the field initializer.
        /// </summary>
        public const string uninitializedInstallationID = "(uninitialized)";

        /// <summary>
        /// Begins as the marker so that a fresh object reports "(uninitialized)" until a real id is
        /// assigned.
        /// </summary>
        private string _DraroTecInstallationGUID = uninitializedInstallationID;

        /// <summary>
        /// Subclasses fill the properties from their store. Nothing in this class calls Load, Save
        /// or Apply, so the caller decides their order.
        /// </summary>
        public abstract void Load();
        public abstract void Save();
        public abstract void Apply();        
        

        /// <summary>
        /// Installation id as plain text; it is not parsed as a Guid here, so any string except the
        /// marker is accepted, including null or empty.
        /// </summary>
        public string DraroTecInstallationGUID
        {
            get
            {
                return _DraroTecInstallationGUID;
            }
            set
            {
                // Assigning the marker is silently ignored. For example, if the id is "abc" and a
                // loader then sets "(uninitialized)", the id stays "abc", so a stored marker
                // cannot wipe out an id already set.
                if (value != uninitializedInstallationID)
                {
                    _DraroTecInstallationGUID = value;
                }
            }
        }

        /// <summary>
        /// Settings for the management endpoint; the constructor turns it on, bound to "localhost"
        /// with SSL and authentication on.
        /// </summary>
        public bool ManagementEndpointEnabled { get; set; }

        /// <summary>
        /// Kept as text and never parsed as an address here, so host names such as the default
        /// "localhost" are allowed.
        /// </summary>
        public string IPAddress { get; set; }

        public int Port { get; set; }

        public bool UseSSL { get; set; }

        public bool UseCompression { get; set; }

        public bool Authentication { get; set; }

        /// <summary>
        /// Whole number defaulting to 5; no range is enforced by this class.
        /// </summary>
        public int AuthenticationCachingTime { get; set; }

        /// <summary>
        /// Starts as empty rather than null, but the public setter can still store null, so the
        /// serializers check for it.
        /// </summary>
        private string _CertThumbPrint = String.Empty;

        /// <summary>
        /// The setter stores any value unchanged, null included; ToString, ToData and ToXml each
        /// write null as an empty value.
        /// </summary>
        public string CertThumbPrint
        {
            get
            {
                return _CertThumbPrint;
            }

            set
            {
                _CertThumbPrint = value;
            }
        }

        /// <summary>
        /// LogSink and LogLevel are plain integers with no range check here; the constructor sets
        /// both to their defaults (0 and 2).
        /// </summary>
        public int LogSink { get; set; }

        public int LogLevel { get; set; }

        /// <summary>
        /// May hold an environment variable token such as %TEMP%; this class stores the text as
        /// given and never expands it.
        /// </summary>
        public string LogDirectory { get; set; }

        public string LogFileName { get; set; }

        public string LogSeparator { get; set; }

        /// <summary>
        /// File log settings; the file log starts disabled, while the event log starts enabled.
        /// </summary>
        public bool FileLog_Enabled { get; set; }

        public int FileLog_LogLevel { get; set; }

        public string FileLog_LogFileName { get; set; }

        public string FileLog_LogDirectory { get; set; }

        public string FileLog_Separator { get; set; }

        /// <summary>
        /// Event log settings, with its own level and separator independent of the file log.
        /// </summary>
        public bool EventLog_Enabled { get; set; }

        public int EventLog_LogLevel { get; set; }

        public string EventLog_Separator { get; set; }

        //added for syslog
        public bool SysLog_Enabled { get; set; }

        //added for syslog
        public int SysLog_Protocol { get; set; }

        //added for syslog
        public string SysLog_Target { get; set; }

        //added for syslog
        public int SysLog_Port { get; set; }

        //added for syslog
        public int SysLog_Facility { get; set; }

        //added for syslog
        public int SysLog_Severity { get; set; }

        /// <summary>
        /// Logging of full requests and responses, off by default, with its own directory that also
        /// starts under %TEMP%.
        /// </summary>
        public bool FullRequestResponseLogging { get; set; }

        public String FullRequestResponseLogDirectory { get; set; }

        public bool CheckForUpdates { get; set; }

        public bool CheckForUpdatesIncludeBetaVersions { get; set; }

        public String UserInterfaceLanguage { get; set; }

        /// <summary>
        /// UseProxy is a flag kept apart from ProxySettings; the details object is written out even
        /// when the flag is false.
        /// </summary>
        public bool UseProxy { get; set; }

        /// <summary>
        /// Must not be null when any serializer runs, because each one calls a Fill method on it
        /// directly.
        /// </summary>
        public ProxySettings ProxySettings { get; set; }

        /// <summary>
        /// Every serializer reads several members of this object and calls ToString on them, so it
        /// and its Username and Domain must be non-null.
        /// </summary>
        public WorkerAccountSettings WorkerAccountSettings { get; set; }

        /// <summary>
        /// Stored as a long and defaulting to 0; this class gives the number no meaning of its own.
        /// </summary>
        public long VersionToSkip { get; set; }

        /// <summary>
        /// Login blocking for the management endpoint; the constructor comments give the blocking
        /// time and time frame in minutes.
        /// </summary>
        public bool BlockIPsAfterUnsuccessfulLogins { get; set; }
        public int BlockIPsBlockingTimeOfIPs { get; set; }
        public int BlockIPsNumberOfLoginAttempts { get; set; }
        public int BlockIPsFailedLoginsTimeFrame { get; set; }

        // upgrade done for V2 certificates?
        public bool V2CertificateUpgradeDone { get; set; }


        /// <summary>
        /// Gateway settings, a separate group from the management endpoint with its own address,
        /// port, compression and blocking values.
        /// </summary>
        public int GatewayImplementation { get; set; }
        public bool GatewayEnabled { get; set; }
        public string GatewayIPAddress { get; set; }
        public int GatewayPort { get; set; }
        public bool GatewayUseCompression { get; set; }
        public string GatewayHostKey { get; set; }
        public string GatewayFingerprint { get; set; }
        public int GatewayKeyLength { get; set; }
        /// <summary>
        /// Host names and addresses treated as local; every serializer joins the list with commas,
        /// so it must be non-null.
        /// </summary>
        public List<String> LocalHostRepresentations { get; set; }
        public bool GatewayOnlyAllowRoyalTSAsClient { get; set; }
        public int GatewayTimeout { get; set; }
        public int GatewayMaxConnections { get; set; }

        /// <summary>
        /// Gateway login blocking is a separate set of values from the BlockIPs properties, so
        /// changing one set leaves the other alone.
        /// </summary>
        public bool GatewayBlockIPsAfterUnsuccessfulLogins { get; set; }
        public int GatewayBlockingTimeOfIPs { get; set; }
        public int GatewayNumberOfLoginAttempts { get; set; }
        public int GatewayFailedLoginsTimeFrame { get; set; }

        // DocumentStore settings

        public bool DocumentStoreEnabled { get; set; }
        /// <summary>
        /// Starts as an empty string; the serializers call ToString on it, so it must not be null.
        /// </summary>
        public String DocumentStoreRootFolder { get; set; }
        public int DocumentStoreNumberOfBackups { get; set; }
        public bool DocumentStoreACLEnabled { get; set; }

        /// <summary>
        /// Integer mode with default 0; this class does not check it against the MFA method flags
        /// below.
        /// </summary>
        public int DocumentStoreMFAMode { get; set; }

        // migration task

        public bool DocumentStoreMigrationTask1Done { get; set; } = false;

        //multi factor authentication (MFA)
        public bool MFAEnabled_GenericTOTPAuthenticator { get; set; } = false;
        /// <summary>
        /// Each MFA method is an independent flag; nothing here requires any particular combination
        /// to be enabled.
        /// </summary>
        public bool MFAEnabled_Yubikey { get; set; } = false;
        public bool MFAEnabled_Duo { get; set; } = false;

        // Duo settings
        public String MFADuo_IntegrationKey { get; set; }
        /// <summary>
        /// The Duo key, secret and host are kept in full in memory but every serializer writes them
        /// as "********".
        /// </summary>
        public String MFADuo_SecretKey { get; set; }
        public String MFADuo_Host { get; set; }

        //for local appID
        public static readonly Guid APP_ID = Guid.Parse("{f74b2e2a-1ed0-4a65-b497-ebc7a37130ce}");

        //for the config tool appID (for unique id if multiple configurators for shared installation are installed)
        public static readonly Guid CONFIG_TOOL_APP_ID = Guid.Parse("{fb8fc5eb-9b14-410d-a64c-8eec7aca24ea}");

        /// <summary>
        /// Protected, so only subclasses can create instances; it sets every setting to its default
        /// before any Load override runs.
        /// </summary>
        protected BradeVanConfigBase()
        {
            // The setter ignores the marker, so this line leaves the id at the field initializer's
            // value, which is the same marker.
            DraroTecInstallationGUID = uninitializedInstallationID;
            ManagementEndpointEnabled = true;
            IPAddress = "localhost";
            UseSSL = true;
            UseCompression = false;
            // Default port for the management endpoint; the value is only stored here and is not
            // checked for range.
            Port = 54899;
            Authentication = true;

            // Default caching time of 5; as above, no range is checked.
            AuthenticationCachingTime = 5;

            FileLog_Enabled = false;
            // Matches the field initializer, so a new object never holds null here.
            CertThumbPrint = "";

            LogSink = 0;
            // The %TEMP% token stays in the string as written; any expansion has to happen where
            // the path is used.
            LogDirectory = "%TEMP%\\DraroTec";
            LogFileName = "";
            // Tab is the default separator for all three logs (main, file and event).
            LogSeparator = "\t";

            // The file log level defaults to 2, the same value as the main and event log levels.
            FileLog_LogLevel = 2;
            FileLog_LogDirectory = "%TEMP%\\DraroTec";
            FileLog_LogFileName = "";
            FileLog_Separator = "\t";

            // The event log is the only log target that starts enabled.
            EventLog_Enabled = true;
            EventLog_LogLevel = 2;
            EventLog_Separator = "\t";

            //added syslog options
            SysLog_Enabled = false;
            SysLog_Protocol = 0; 
            SysLog_Target = "";
            // 514 is the standard syslog port, used as the default port.
            SysLog_Port = 514; 
            SysLog_Facility = 0; 
            SysLog_Severity = 3; 
            
            // Main log level defaults to 2, like the file and event log levels.
            LogLevel = 2;

            FullRequestResponseLogging = false;
            // Same %TEMP%-based default as the log directories, unexpanded.
            FullRequestResponseLogDirectory = "%TEMP%\\DraroTec";

            CheckForUpdates = true;
            CheckForUpdatesIncludeBetaVersions = false;

            // Culture-style language tag stored as text; the serializers call ToString on it, so
            // it must stay non-null.
            UserInterfaceLanguage = "en-us";

            UseProxy = false;
            // Takes whatever ProxySettings.Default returns; this class does not copy it.
            ProxySettings = ProxySettings.Default;

            // Takes whatever WorkerAccountSettings.Default returns; its members must be non-null
            // for the serializers to work.
            WorkerAccountSettings = WorkerAccountSettings.Default;

            // 0 is the default stored before any loader changes it.
            VersionToSkip = 0;

            // Blocking starts enabled: 5 attempts within 5 minutes lead to a 5-minute block, per
            // the unit comments on these lines.
            BlockIPsAfterUnsuccessfulLogins = true;
            BlockIPsBlockingTimeOfIPs = 5;      //minutes
            BlockIPsNumberOfLoginAttempts = 5;
            BlockIPsFailedLoginsTimeFrame = 5;  //minutes

            // Stays false unless a subclass or caller changes it; this class only reports it.
            V2CertificateUpgradeDone = false;

            //gateway specific settings (for both legacy and native gateway implementation)
            GatewayImplementation = 2;
            // The gateway starts enabled on port 22 with an empty address, empty key and
            // fingerprint, and a key length of 1024.
            GatewayEnabled = true;
            GatewayIPAddress = "";
            GatewayPort = 22;
            GatewayUseCompression = true;
            // Empty rather than null, because ToString, ToData and ToXml all call ToString on the
            // host key and fingerprint.
            GatewayHostKey = String.Empty;
            GatewayFingerprint = String.Empty;
            GatewayKeyLength = 1024;
            LocalHostRepresentations = new List<string>() { "localhost", "127.0.0.1", "::1" };
            GatewayOnlyAllowRoyalTSAsClient = true;
            // Timeout and connection limit are stored as plain integers; units and limits are not
            // enforced by this class.
            GatewayTimeout = 300;
            GatewayMaxConnections = 1000;

            // Gateway blocking defaults mirror the endpoint defaults (5 attempts, 5-minute frame,
            // 5-minute block) but are stored on their own.
            GatewayBlockIPsAfterUnsuccessfulLogins = true;
            GatewayBlockingTimeOfIPs = 5;      //minutes
            GatewayNumberOfLoginAttempts = 5;
            GatewayFailedLoginsTimeFrame = 5;  //minutes

            // DocumentStore settings

            DocumentStoreEnabled = false;
            // Empty root folder with the store disabled; a non-null string is needed because the
            // serializers call ToString on it.
            DocumentStoreRootFolder = String.Empty;
            // Default of 3 backups; no range check here.
            DocumentStoreNumberOfBackups = 3;
            DocumentStoreACLEnabled = false;

            // multi factor authentication (MFA)
            DocumentStoreMFAMode = 0;                           // MFA select mode
            // Repeats the property initializer's false.
            DocumentStoreMigrationTask1Done = false;
            MFAEnabled_GenericTOTPAuthenticator = false;        // TOTP authenticator app method
            MFAEnabled_Yubikey = false;                         // Yubikey method
            MFAEnabled_Duo = false;                             // Duo method

            // Duo settings
            MFADuo_IntegrationKey = "";
            // Duo values start empty rather than null; the serializers mask them, so their content
            // never reaches the output either way.
            MFADuo_SecretKey = "";
            MFADuo_Host = "";
            

        }


        /// <summary>
        /// Lists every setting on its own line, each line ending in "\r\n".
        /// </summary>
        public override string ToString()
        {
            // The object delimiter defaults to empty, so each line starts with the key, for
            // example "Port=54899\r\n".
            return (ToString("\r\n"));
        }


        /// <summary>
        /// Builds "key=value" entries, each prefixed with ObjectDelimiter and ended with
        /// LineDelimiter. For example, ToString("; ", "cfg.") produces "cfg.UseSSL=True; " for the
        /// default UseSSL; booleans appear as True or False.
        /// </summary>
        public string ToString(String LineDelimiter, String ObjectDelimiter = "")
        {
            StringBuilder sb = new StringBuilder();


            // Values joined with + become empty text when null, but the lines below that call
            // ToString on a value need that value to be non-null.
            sb.Append(ObjectDelimiter + "DraroTecInstallationGUID=" + DraroTecInstallationGUID + LineDelimiter);
            sb.Append(ObjectDelimiter + "ManagementEndpointEnabled=" + ManagementEndpointEnabled + LineDelimiter);
            sb.Append(ObjectDelimiter + "IPAddress=" + IPAddress + LineDelimiter);
            sb.Append(ObjectDelimiter + "Port=" + Port + LineDelimiter);
            sb.Append(ObjectDelimiter + "UseSSL=" + UseSSL + LineDelimiter);
            sb.Append(ObjectDelimiter + "UseCompression=" + UseCompression + LineDelimiter);
            sb.Append(ObjectDelimiter + "Authentication=" + Authentication + LineDelimiter);
            sb.Append(ObjectDelimiter + "AuthenticationCachingTime=" + AuthenticationCachingTime.ToString() + LineDelimiter);
            // Writes an empty value for a null thumbprint, so the line still appears and the key
            // set stays the same.
            if (CertThumbPrint == null)
            {
                sb.Append(ObjectDelimiter + "CertThumbPrint=" + "" + LineDelimiter);
            }
            else
            {
                sb.Append(ObjectDelimiter + "CertThumbPrint=" + CertThumbPrint.ToString() + LineDelimiter);
            }
            sb.Append(ObjectDelimiter + "LogSink=" + LogSink.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "LogDirectory=" + LogDirectory + LineDelimiter);
            sb.Append(ObjectDelimiter + "LogFileName=" + LogFileName + LineDelimiter);
            sb.Append(ObjectDelimiter + "LogSeparator=" + LogSeparator + LineDelimiter);
            sb.Append(ObjectDelimiter + "LogLevel=" + LogLevel.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "FileLog_Enabled=" + FileLog_Enabled + LineDelimiter);
            sb.Append(ObjectDelimiter + "FileLog_LogLevel=" + FileLog_LogLevel.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "FileLog_LogFileName=" + FileLog_LogFileName + LineDelimiter);
            sb.Append(ObjectDelimiter + "FileLog_LogDirectory=" + FileLog_LogDirectory + LineDelimiter);
            // The key text here is "FileLog_Seperator", not the property name; ToData and ToXml
            // use the same text, so all three outputs agree on this key.
            sb.Append(ObjectDelimiter + "FileLog_Seperator=" + FileLog_Separator + LineDelimiter);
            sb.Append(ObjectDelimiter + "EventLog_Enabled=" + EventLog_Enabled + LineDelimiter);
            sb.Append(ObjectDelimiter + "EventLog_LogLevel=" + EventLog_LogLevel.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "EventLog_Separator=" + EventLog_Separator + LineDelimiter);

            //added syslog options
            sb.Append(ObjectDelimiter + "SysLog_Enabled=" + SysLog_Enabled + LineDelimiter);
            sb.Append(ObjectDelimiter + "SysLog_Protocol=" + SysLog_Protocol.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "SysLog_Target=" + SysLog_Target + LineDelimiter);
            sb.Append(ObjectDelimiter + "SysLog_Port=" + SysLog_Port.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "SysLog_Facility=" + SysLog_Facility.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "SysLog_Severity=" + SysLog_Severity.ToString() + LineDelimiter);

            sb.Append(ObjectDelimiter + "FullRequestResponseLogging=" + FullRequestResponseLogging.ToString() + LineDelimiter);
            // Unlike the plain concatenations above, this calls ToString on the string, so a null
            // directory would throw NullReferenceException.
            sb.Append(ObjectDelimiter + "FullRequestResponseLogDirectory=" + FullRequestResponseLogDirectory.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "CheckForUpdates=" + CheckForUpdates.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "CheckForUpdatesIncludeBetaVersions=" + CheckForUpdatesIncludeBetaVersions.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "UserInterfaceLanguage=" + UserInterfaceLanguage.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "UseProxy=" + UseProxy.ToString() + LineDelimiter);

            // The proxy object appends its own lines into this same builder, using the same
            // delimiters, between UseProxy and the worker account lines.
            ProxySettings.FillToStringBuilder(ObjectDelimiter, LineDelimiter, sb);
            
            sb.Append(ObjectDelimiter + "WorkerAccountSettings.UseWorkerAccount=" + WorkerAccountSettings.UseWorkerAccount.ToString() + LineDelimiter);

            sb.Append(ObjectDelimiter + "WorkerAccountSettings.ExecuteAsUser=" + WorkerAccountSettings.ExecuteAsUser.ToString() + LineDelimiter);
            // The key says LogOnUser but the value comes from the Username member; all three
            // outputs use this pairing.
            sb.Append(ObjectDelimiter + "WorkerAccountSettings.LogOnUser=" + WorkerAccountSettings.Username.ToString() + LineDelimiter);
            // The password is never read; a fixed mask is written instead, so the listing can be
            // logged without exposing it.
            sb.Append(ObjectDelimiter + "WorkerAccountSettings.LogOnPassword=" + "********" + LineDelimiter);
            sb.Append(ObjectDelimiter + "WorkerAccountSettings.Domain=" + WorkerAccountSettings.Domain.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "WorkerAccountSettings.LogonType=" + WorkerAccountSettings.LogonType.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "WorkerAccountSettings.LogonProvider=" + WorkerAccountSettings.LogonProvider.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "WorkerAccountSettings.LogonWithProfile=" + WorkerAccountSettings.LogonWithProfile.ToString() + LineDelimiter);

            sb.Append(ObjectDelimiter + "VersionToSkip=" + VersionToSkip.ToString() + LineDelimiter);

            sb.Append(ObjectDelimiter + "V2CertificateUpgradeDone=" + V2CertificateUpgradeDone.ToString() + LineDelimiter);

            sb.Append(ObjectDelimiter + "GatewayImplementation=" + GatewayImplementation.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "GatewayEnabled=" + GatewayEnabled.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "GatewayIPAddress=" + GatewayIPAddress.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "GatewayPort=" + GatewayPort.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "GatewayUseCompression=" + GatewayUseCompression.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "GatewayHostKey=" + GatewayHostKey.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "GatewayFingerprint=" + GatewayFingerprint.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "GatewayKeyLength=" + GatewayKeyLength.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "LocalHostRepresentations=" + String.Join(",",LocalHostRepresentations.ToArray()) + LineDelimiter);           
            sb.Append(ObjectDelimiter + "GatewayOnlyAllowRoyalTSAsClient=" + GatewayOnlyAllowRoyalTSAsClient.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "GatewayTimeout=" + GatewayTimeout.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "GatewayMaxConnections=" + GatewayMaxConnections.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "GatewayBlockIPsAfterUnsuccessfulLogins=" + GatewayBlockIPsAfterUnsuccessfulLogins.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "GatewayBlockingTimeOfIPs=" + GatewayBlockingTimeOfIPs.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "GatewayNumberOfLoginAttempts=" + GatewayNumberOfLoginAttempts.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "GatewayFailedLoginsTimeFrame=" + GatewayFailedLoginsTimeFrame.ToString() + LineDelimiter);

            // The endpoint blocking lines come after the gateway lines here, although the
            // properties are declared the other way round.
            sb.Append(ObjectDelimiter + "BlockIPsAfterUnsuccessfulLogins=" + BlockIPsAfterUnsuccessfulLogins.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "BlockIPsBlockingTimeOfIPs=" + BlockIPsBlockingTimeOfIPs.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "BlockIPsNumberOfLoginAttempts=" + BlockIPsNumberOfLoginAttempts.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "BlockIPsFailedLoginsTimeFrame=" + BlockIPsFailedLoginsTimeFrame.ToString() + LineDelimiter);

            sb.Append(ObjectDelimiter + "DocumentStoreEnabled=" + DocumentStoreEnabled.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "DocumentStoreRootFolder=" + DocumentStoreRootFolder.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "DocumentStoreNumberOfBackups=" + DocumentStoreNumberOfBackups.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "DocumentStoreACLEnabled=" + DocumentStoreACLEnabled.ToString() + LineDelimiter);

            sb.Append(ObjectDelimiter + "DocumentStoreMFAMode=" + DocumentStoreMFAMode.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "DocumentStoreMigrationTask1Done=" + DocumentStoreMigrationTask1Done.ToString() + LineDelimiter);

            // MFA methods
            sb.Append(ObjectDelimiter + "MFAEnabled_GenericTOTPAuthenticator=" + MFAEnabled_GenericTOTPAuthenticator.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "MFAEnabled_Yubikey=" + MFAEnabled_Yubikey.ToString() + LineDelimiter);
            sb.Append(ObjectDelimiter + "MFAEnabled_Duo=" + MFAEnabled_Duo.ToString() + LineDelimiter);
            // The Duo key, secret and host are all masked, so only the three MFA flags reveal
            // anything about the MFA setup.
            sb.Append(ObjectDelimiter + "MFADuo_IntegrationKey=" + "********" + LineDelimiter);
            sb.Append(ObjectDelimiter + "MFADuo_SecretKey=" + "********" + LineDelimiter);
            sb.Append(ObjectDelimiter + "MFADuo_Host=" + "********" + LineDelimiter);

            // The result always ends with a LineDelimiter, since one is appended after every
            // entry.
            return sb.ToString();
        }

        /// <summary>
        /// Returns a new dictionary of the same settings as text, keyed by the same names ToString
        /// writes, with the same masked values.
        /// </summary>
        public Dictionary<String, String> ToData()
        {
            // A new dictionary is built on each call, so callers can change it without affecting
            // this object.
            Dictionary<String, String> data = new Dictionary<string, string>();

            // Dictionary.Add throws ArgumentException on a repeated key, so every key added here,
            // and by the proxy object below, must be unique.
            data.Add("DraroTecInstallationGUID", DraroTecInstallationGUID);
            data.Add("ManagementEndpointEnabled", ManagementEndpointEnabled.ToString());
            data.Add("IPAddress", IPAddress);
            data.Add("Port", Port.ToString());
            data.Add("UseSSL", UseSSL.ToString());
            data.Add("UseCompression", UseCompression.ToString());
            data.Add("Authentication", Authentication.ToString());
            data.Add("AuthenticationCachingTime", AuthenticationCachingTime.ToString());
            // A null thumbprint is stored as "" so the key is always present; other string
            // properties added without ToString may go in as null values.
            if (CertThumbPrint == null)
            {
                data.Add("CertThumbPrint", "");
            }
            else
            {
                data.Add("CertThumbPrint", CertThumbPrint.ToString());
            }
            data.Add("LogSink", LogSink.ToString());
            data.Add("LogDirectory", LogDirectory);
            data.Add("LogFileName", LogFileName);
            data.Add("LogSeparator", LogSeparator);
            data.Add("LogLevel", LogLevel.ToString());
            data.Add("FileLog_Enabled", FileLog_Enabled.ToString());
            data.Add("FileLog_LogLevel", FileLog_LogLevel.ToString());
            data.Add("FileLog_LogFileName", FileLog_LogFileName);
            data.Add("FileLog_LogDirectory", FileLog_LogDirectory);
            // Same "FileLog_Seperator" key text as in ToString, so consumers of either output look
            // up the same key.
            data.Add("FileLog_Seperator", FileLog_Separator);

            data.Add("EventLog_Enabled", EventLog_Enabled.ToString());
            data.Add("EventLog_LogLevel", EventLog_LogLevel.ToString());
            data.Add("EventLog_Separator", EventLog_Separator);

            data.Add("SysLog_Enabled", SysLog_Enabled.ToString());
            data.Add("SysLog_Protocol", SysLog_Protocol.ToString());
            data.Add("SysLog_Target", SysLog_Target);
            data.Add("SysLog_Port", SysLog_Port.ToString());
            data.Add("SysLog_Facility", SysLog_Facility.ToString());
            data.Add("SysLog_Severity", SysLog_Severity.ToString());

            data.Add("FullRequestResponseLogging", FullRequestResponseLogging.ToString());
            data.Add("FullRequestResponseLogDirectory", FullRequestResponseLogDirectory.ToString());
            data.Add("CheckForUpdates", CheckForUpdates.ToString());
            data.Add("CheckForUpdatesIncludeBetaVersions", CheckForUpdatesIncludeBetaVersions.ToString());
            data.Add("UserInterfaceLanguage", UserInterfaceLanguage.ToString());
            data.Add("UseProxy", UseProxy.ToString());

            // The proxy object adds its own entries to this same dictionary; if one of its keys
            // equals a key added here, Add throws.
            ProxySettings.FillToData(data);
            
            data.Add("WorkerAccountSettings.UseWorkerAccount", WorkerAccountSettings.UseWorkerAccount.ToString());

            data.Add("WorkerAccountSettings.ExecuteAsUser", WorkerAccountSettings.ExecuteAsUser.ToString());
            data.Add("WorkerAccountSettings.LogOnUser", WorkerAccountSettings.Username.ToString());
            // Fixed mask instead of the real password, as in ToString.
            data.Add("WorkerAccountSettings.LogOnPassword", "********");
            data.Add("WorkerAccountSettings.Domain", WorkerAccountSettings.Domain.ToString());
            data.Add("WorkerAccountSettings.LogonType", WorkerAccountSettings.LogonType.ToString());
            data.Add("WorkerAccountSettings.LogonProvider", WorkerAccountSettings.LogonProvider.ToString());
            data.Add("WorkerAccountSettings.LogonWithProfile", WorkerAccountSettings.LogonWithProfile.ToString());

            data.Add("VersionToSkip", VersionToSkip.ToString());

            data.Add("V2CertificateUpgradeDone", V2CertificateUpgradeDone.ToString());

            data.Add("GatewayImplementation", GatewayImplementation.ToString());
            data.Add("GatewayEnabled", GatewayEnabled.ToString());
            data.Add("GatewayIPAddress", GatewayIPAddress.ToString());
            data.Add("GatewayPort", GatewayPort.ToString());
            data.Add("GatewayUseCompression", GatewayUseCompression.ToString());
            data.Add("GatewayHostKey", GatewayHostKey.ToString());
            data.Add("GatewayFingerprint", GatewayFingerprint.ToString());
            data.Add("GatewayKeyLength", GatewayKeyLength.ToString());
            data.Add("LocalHostRepresentations", String.Join(",", LocalHostRepresentations.ToArray()));
            data.Add("GatewayOnlyAllowRoyalTSAsClient", GatewayOnlyAllowRoyalTSAsClient.ToString());
            data.Add("GatewayTimeout", GatewayTimeout.ToString());
            data.Add("GatewayMaxConnections", GatewayMaxConnections.ToString());
            data.Add("GatewayBlockIPsAfterUnsuccessfulLogins", GatewayBlockIPsAfterUnsuccessfulLogins.ToString());
            data.Add("GatewayBlockingTimeOfIPs", GatewayBlockingTimeOfIPs.ToString());
            data.Add("GatewayNumberOfLoginAttempts", GatewayNumberOfLoginAttempts.ToString());
            data.Add("GatewayFailedLoginsTimeFrame", GatewayFailedLoginsTimeFrame.ToString());
            data.Add("BlockIPsAfterUnsuccessfulLogins", BlockIPsAfterUnsuccessfulLogins.ToString());
            data.Add("BlockIPsBlockingTimeOfIPs", BlockIPsBlockingTimeOfIPs.ToString());
            data.Add("BlockIPsNumberOfLoginAttempts", BlockIPsNumberOfLoginAttempts.ToString());
            data.Add("BlockIPsFailedLoginsTimeFrame", BlockIPsFailedLoginsTimeFrame.ToString());
            data.Add("DocumentStoreEnabled", DocumentStoreEnabled.ToString());
            data.Add("DocumentStoreRootFolder", DocumentStoreRootFolder.ToString());
            data.Add("DocumentStoreNumberOfBackups", DocumentStoreNumberOfBackups.ToString());
            data.Add("DocumentStoreACLEnabled", DocumentStoreACLEnabled.ToString());
            data.Add("DocumentStoreMFAMode", DocumentStoreMFAMode.ToString());
            data.Add("DocumentStoreMigrationTask1Done", DocumentStoreMigrationTask1Done.ToString());
            data.Add("MFAEnabled_GenericTOTPAuthenticator", MFAEnabled_GenericTOTPAuthenticator.ToString());
            data.Add("MFAEnabled_Yubikey", MFAEnabled_Yubikey.ToString());
            data.Add("MFAEnabled_Duo", MFAEnabled_Duo.ToString());
            // All three Duo values are masked, matching ToString and ToXml.
            data.Add("MFADuo_IntegrationKey", "********");
            data.Add("MFADuo_SecretKey", "********");
            data.Add("MFADuo_Host", "********");

            // The dictionary holds one entry per key added above plus whatever the proxy object
            // added.
            return data;
        }

        /// <summary>
        /// Writes each setting as a sibling element with no enclosing root element, so a caller
        /// must wrap the result before parsing it as a document.
        /// </summary>
        public String ToXml()
        {
            // Plain string building; the elements are written in sequence and never checked as XML
            // here.
            StringBuilder sb = new StringBuilder();

            // The id is written as it stands, without going through EscapeXML.
            sb.Append("<DraroTecInstallationGUID>" + DraroTecInstallationGUID + "</DraroTecInstallationGUID>");
            sb.Append("<ManagementEndpointEnabled>" + ManagementEndpointEnabled + "</ManagementEndpointEnabled>");
            // Text values pass through LogHandler.EscapeXML before they are placed between the
            // tags.
            sb.Append("<IPAddress>" + LogHandler.EscapeXML(IPAddress) + "</IPAddress>");
            sb.Append("<Port>" + Port.ToString() + "</Port>");
            sb.Append("<UseSSL>" + UseSSL.ToString() + "</UseSSL>");
            sb.Append("<UseCompression>" + UseCompression.ToString() + "</UseCompression>");
            sb.Append("<Authentication>" + Authentication.ToString() + "</Authentication>");

            sb.Append("<AuthenticationCachingTime>" + AuthenticationCachingTime.ToString() + "</AuthenticationCachingTime>");

            // A null thumbprint becomes an empty element, so the element is always present.
            if (CertThumbPrint == null)
            {
                sb.Append("<CertThumbPrint></CertThumbPrint>");
            }
            else
            {
                sb.Append("<CertThumbPrint>" + CertThumbPrint.ToString() + "</CertThumbPrint>");
            }

            // Numbers are written with ToString and need no escaping.
            sb.Append("<LogSink>" + LogSink.ToString() + "</LogSink>");
            sb.Append("<LogDirectory>" + LogHandler.EscapeXML(LogDirectory) + "</LogDirectory>");
            sb.Append("<LogFileName>" + LogHandler.EscapeXML(LogFileName) + "</LogFileName>");
            sb.Append("<LogSeparator>" + LogHandler.EscapeXML(LogSeparator) + "</LogSeparator>");
            sb.Append("<FileLog_Enabled>" + FileLog_Enabled + "</FileLog_Enabled>");
            sb.Append("<FileLog_LogLevel>" + FileLog_LogLevel.ToString() + "</FileLog_LogLevel>");
            sb.Append("<FileLog_LogFileName>" + LogHandler.EscapeXML(FileLog_LogFileName) + "</FileLog_LogFileName>");
            sb.Append("<FileLog_LogDirectory>" + LogHandler.EscapeXML(FileLog_LogDirectory) + "</FileLog_LogDirectory>");
            // The element name uses the same "FileLog_Seperator" spelling as the text and
            // dictionary keys.
            sb.Append("<FileLog_Seperator>" + LogHandler.EscapeXML(FileLog_Separator) + "</FileLog_Seperator>");

            // LogLevel is written after the file log elements here, while ToString writes it
            // before them; readers that match elements by name are unaffected by the order.
            sb.Append("<LogLevel>" + LogLevel.ToString() + "</LogLevel>");
            sb.Append("<EventLog_Enabled>" + EventLog_Enabled.ToString() + "</EventLog_Enabled>");
            sb.Append("<EventLog_LogLevel>" + EventLog_LogLevel.ToString() + "</EventLog_LogLevel>");
            sb.Append("<EventLog_Separator>" + LogHandler.EscapeXML(EventLog_Separator) + "</EventLog_Separator>");

            sb.Append("<SysLog_Enabled>" + SysLog_Enabled.ToString() + "</SysLog_Enabled>");
            sb.Append("<SysLog_Protocol>" + SysLog_Protocol.ToString() + "</SysLog_Protocol>");
            sb.Append("<SysLog_Target>" + LogHandler.EscapeXML(SysLog_Target) + "</SysLog_Target>");
            sb.Append("<SysLog_Port>" + SysLog_Port.ToString() + "</SysLog_Port>");
            sb.Append("<SysLog_Facility>" + SysLog_Facility.ToString() + "</SysLog_Facility>");
            sb.Append("<SysLog_Severity>" + SysLog_Severity.ToString() + "</SysLog_Severity>");

            sb.Append("<FullRequestResponseLogging>" + FullRequestResponseLogging.ToString() + "</FullRequestResponseLogging>");
            sb.Append("<FullRequestResponseLogDirectory>" + LogHandler.EscapeXML(FullRequestResponseLogDirectory.ToString()) + "</FullRequestResponseLogDirectory>");
            sb.Append("<CheckForUpdates>" + CheckForUpdates.ToString() + "</CheckForUpdates>");
            sb.Append("<CheckForUpdatesIncludeBetaVersions>" + CheckForUpdatesIncludeBetaVersions.ToString() + "</CheckForUpdatesIncludeBetaVersions>");
            sb.Append("<UserInterfaceLanguage>" + LogHandler.EscapeXML(UserInterfaceLanguage.ToString()) + "</UserInterfaceLanguage>");
            sb.Append("<UseProxy>" + UseProxy.ToString() + "</UseProxy>");

            // The proxy object appends its own elements into this builder, between UseProxy and
            // the worker account elements.
            ProxySettings.FillToXml(sb);

            sb.Append("<WorkerAccountSettings.UseWorkerAccount>" + WorkerAccountSettings.UseWorkerAccount.ToString() + "</WorkerAccountSettings.UseWorkerAccount>");

            sb.Append("<WorkerAccountSettings.ExecuteAsUser>" + WorkerAccountSettings.ExecuteAsUser.ToString() + "</WorkerAccountSettings.ExecuteAsUser>");
            // Element names contain a dot, such as "WorkerAccountSettings.LogOnUser", which is
            // still a valid XML name.
            sb.Append("<WorkerAccountSettings.LogOnUser>" + LogHandler.EscapeXML(WorkerAccountSettings.Username.ToString()) + "</WorkerAccountSettings.LogOnUser>");
            // The password element always holds the fixed mask, never the real value.
            sb.Append("<WorkerAccountSettings.LogOnPassword>********</WorkerAccountSettings.LogOnPassword>");
            sb.Append("<WorkerAccountSettings.Domain>" + LogHandler.EscapeXML(WorkerAccountSettings.Domain.ToString()) + "</WorkerAccountSettings.Domain>");
            sb.Append("<WorkerAccountSettings.LogonType>" + LogHandler.EscapeXML(WorkerAccountSettings.LogonType.ToString()) + "</WorkerAccountSettings.LogonType>");
            sb.Append("<WorkerAccountSettings.LogonProvider>" + LogHandler.EscapeXML(WorkerAccountSettings.LogonProvider.ToString()) + "</WorkerAccountSettings.LogonProvider>");
            sb.Append("<WorkerAccountSettings.LogonWithProfile>" + WorkerAccountSettings.LogonWithProfile.ToString() + "</WorkerAccountSettings.LogonWithProfile>");

            sb.Append("<VersionToSkip>" + VersionToSkip.ToString() + "</VersionToSkip>");

            sb.Append("<V2CertificateUpgradeDone>" + V2CertificateUpgradeDone.ToString() + "</V2CertificateUpgradeDone>");

            // From here on, numbers and booleans also pass through EscapeXML, which gives the same
            // text as long as it leaves digits and letters alone.
            sb.Append("<GatewayImplementation>" + LogHandler.EscapeXML(GatewayImplementation.ToString()) + "</GatewayImplementation>");
            sb.Append("<GatewayEnabled>" + LogHandler.EscapeXML(GatewayEnabled.ToString()) + "</GatewayEnabled>");
            sb.Append("<GatewayIPAddress>" + LogHandler.EscapeXML(GatewayIPAddress.ToString()) + "</GatewayIPAddress>");
            sb.Append("<GatewayPort>" + GatewayPort.ToString()+ "</GatewayPort>");
            sb.Append("<GatewayUseCompression>" + LogHandler.EscapeXML(GatewayUseCompression.ToString()) + "</GatewayUseCompression>");
            sb.Append("<GatewayHostKey>" + LogHandler.EscapeXML(GatewayHostKey.ToString()) + "</GatewayHostKey>");
            sb.Append("<GatewayFingerprint>" + LogHandler.EscapeXML(GatewayFingerprint.ToString()) + "</GatewayFingerprint>");
            sb.Append("<GatewayKeyLength>" + LogHandler.EscapeXML(GatewayKeyLength.ToString()) + "</GatewayKeyLength>");
            sb.Append("<LocalHostRepresentations>" + LogHandler.EscapeXML(String.Join(",", LocalHostRepresentations.ToArray())) + "</LocalHostRepresentations>");
            sb.Append("<GatewayOnlyAllowRoyalTSAsClient>" + LogHandler.EscapeXML(GatewayOnlyAllowRoyalTSAsClient.ToString()) + "</GatewayOnlyAllowRoyalTSAsClient>");
            sb.Append("<GatewayTimeout>" + LogHandler.EscapeXML(GatewayTimeout.ToString()) + "</GatewayTimeout>");
            sb.Append("<GatewayMaxConnections>" + LogHandler.EscapeXML(GatewayMaxConnections.ToString()) + "</GatewayMaxConnections>");
            sb.Append("<GatewayBlockIPsAfterUnsuccessfulLogins>" + LogHandler.EscapeXML(GatewayBlockIPsAfterUnsuccessfulLogins.ToString()) + "</GatewayBlockIPsAfterUnsuccessfulLogins>");
            sb.Append("<GatewayBlockingTimeOfIPs>" + LogHandler.EscapeXML(GatewayBlockingTimeOfIPs.ToString()) + "</GatewayBlockingTimeOfIPs>");
            sb.Append("<GatewayNumberOfLoginAttempts>" + LogHandler.EscapeXML(GatewayNumberOfLoginAttempts.ToString()) + "</GatewayNumberOfLoginAttempts>");
            sb.Append("<GatewayFailedLoginsTimeFrame>" + LogHandler.EscapeXML(GatewayFailedLoginsTimeFrame.ToString()) + "</GatewayFailedLoginsTimeFrame>");

            sb.Append("<BlockIPsAfterUnsuccessfulLogins>" + LogHandler.EscapeXML(BlockIPsAfterUnsuccessfulLogins.ToString()) + "</BlockIPsAfterUnsuccessfulLogins>");
            sb.Append("<BlockIPsBlockingTimeOfIPs>" + LogHandler.EscapeXML(BlockIPsBlockingTimeOfIPs.ToString()) + "</BlockIPsBlockingTimeOfIPs>");
            sb.Append("<BlockIPsNumberOfLoginAttempts>" + LogHandler.EscapeXML(BlockIPsNumberOfLoginAttempts.ToString()) + "</BlockIPsNumberOfLoginAttempts>");
            sb.Append("<BlockIPsFailedLoginsTimeFrame>" + LogHandler.EscapeXML(BlockIPsFailedLoginsTimeFrame.ToString()) + "</BlockIPsFailedLoginsTimeFrame>");

            sb.Append("<DocumentStoreEnabled>" + LogHandler.EscapeXML(DocumentStoreEnabled.ToString()) + "</DocumentStoreEnabled>");
            sb.Append("<DocumentStoreRootFolder>" + LogHandler.EscapeXML(DocumentStoreRootFolder.ToString()) + "</DocumentStoreRootFolder>");
            sb.Append("<DocumentStoreNumberOfBackups>" + LogHandler.EscapeXML(DocumentStoreNumberOfBackups.ToString()) + "</DocumentStoreNumberOfBackups>");
            sb.Append("<DocumentStoreACLEnabled>" + LogHandler.EscapeXML(DocumentStoreACLEnabled.ToString()) + "</DocumentStoreACLEnabled>");

            sb.Append("<DocumentStoreMFAMode>" + LogHandler.EscapeXML(DocumentStoreMFAMode.ToString()) + "</DocumentStoreMFAMode>");
            sb.Append("<DocumentStoreMigrationTask1Done>" + LogHandler.EscapeXML(DocumentStoreMigrationTask1Done.ToString()) + "</DocumentStoreMigrationTask1Done>");
            sb.Append("<MFAEnabled_GenericTOTPAuthenticator>" + LogHandler.EscapeXML(MFAEnabled_GenericTOTPAuthenticator.ToString()) + "</MFAEnabled_GenericTOTPAuthenticator>");
            sb.Append("<MFAEnabled_Yubikey>" + LogHandler.EscapeXML(MFAEnabled_Yubikey.ToString()) + "</MFAEnabled_Yubikey>");
            sb.Append("<MFAEnabled_Duo>" + LogHandler.EscapeXML(MFAEnabled_Duo.ToString()) + "</MFAEnabled_Duo>");
            // The Duo elements hold the fixed mask, as in the other two outputs.
            sb.Append("<MFADuo_IntegrationKey>********</MFADuo_IntegrationKey>");
            sb.Append("<MFADuo_SecretKey>********</MFADuo_SecretKey>");
            sb.Append("<MFADuo_Host>********</MFADuo_Host>");

            // Returns only the concatenated elements, with no XML declaration.
            return sb.ToString();
        }


        /// <summary>
        /// Removes a UTF-8 byte order mark from the start of the text if one is there; any other
        /// text, null or empty, comes back unchanged.
        /// </summary>
        public String RemovePreamble(String xml)
        {
            // GetPreamble returns the three UTF-8 byte order mark bytes.
            byte[] preamble = Encoding.UTF8.GetPreamble();
            // Decoding those bytes gives the single character U+FEFF, so the comparison below is
            // done on text rather than bytes.
            string cleanfromBOM = Encoding.UTF8.GetString(preamble, 0, preamble.Length);

            // An ordinal comparison matches the exact character; a culture-aware StartsWith can
            // treat U+FEFF as ignorable. The null and empty check comes first because StartsWith
            // cannot be called on a null string.
            if (!String.IsNullOrEmpty(xml) && xml.StartsWith(cleanfromBOM, StringComparison.Ordinal))
            {
                return (xml.Remove(0, cleanfromBOM.Length));
            }
            else
            {
                // Text without a leading mark, including null or empty input, is returned as the
                // same reference.
                return (xml);
            }
        }


    }
}
