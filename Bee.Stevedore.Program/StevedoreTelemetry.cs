/*
 * Collects per-task telemetry values in public fields, renders them as one-line JSON messages, and
 * delivers them through an outbox folder under the cache folder. Submit writes a message into a
 * staging folder and renames it into the outbox. Depending on the submit mode, it then posts the
 * outbox in-process with SendOutbox, launches a send-telemetry child process, or leaves the file
 * for a later sender. SendOutbox claims outbox files by renaming them into staging and posts the
 * well-formed ones as one batch. It deletes them after a successful response; otherwise it renames
 * them back into the outbox. Each field's Telemetry attribute, compared with the configured level,
 * decides whether and where it is emitted.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using NiceIO;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using Bee.Tools;
using Microsoft.Win32;


namespace Bee.Stevedore.Program
{
    public class StevedoreTelemetry
    {
        /// <summary>
        /// Shared instance whose level is None, so Submit returns at once and ToString yields "{}"
        /// without needing an event name or folders.
        /// </summary>
        public static StevedoreTelemetry None { get; } = new StevedoreTelemetry();

        /// <summary>
        /// Session ID plus the first letter of the level name, e.g. session "abc" at Anonymous
        /// gives "abc/A" and at Full gives "abc/F".
        /// </summary>
        public static string GetTelemetryReference(TelemetryLevel level) => TelemetrySupport.SessionId + "/" + level.ToString()[0];

        private StevedoreTelemetry()
        {
            TelemetryLevel = TelemetryLevel.None;
        }

        ///<summary>Max size of a single telemetry submission batch</summary>
        private const int k_MaxSubmissionBatchSize = 500_000;
        /// <summary>
        /// Used as the middle part of the "type" value in ToString; ToString throws while it is
        /// still None.
        /// </summary>
        private readonly EventName m_EventName;
        public TelemetryLevel TelemetryLevel { get; }
        private readonly string m_TelemetryUrl;
        private readonly StevedoreConfig.BaseHttpConfig m_NetworkSettings;
        /// <summary>
        /// Staging holds files while they are being written or sent; the outbox holds complete
        /// messages waiting to be sent, and only whole files are ever renamed into it.
        /// </summary>
        private readonly NPath m_StagingFolder;
        private readonly NPath m_OutboxFolder;
        /// <summary>
        /// Set when STEVEDORE_SYNC_TELEMETRY is non-empty; Submit then sends in-process whatever
        /// the submit mode.
        /// </summary>
        private bool force_sync_telemetry;
        /// <summary>
        /// Product part of the User-Agent header; GetUserAgentString appends the revision.
        /// </summary>
        private static readonly string k_UserAgent = typeof(StevedoreTelemetry).Assembly.GetName().Name;

        /// <summary>
        /// Every public instance field needs this attribute, because RenderMessageJson casts it
        /// without a null check. Level gates the field, and InCdpSchema puts it in the main message
        /// instead of the nested "adhoc" object.
        /// </summary>
        [Telemetry(TelemetryLevel.Anonymous, "The value of 'telemetry.tag' (if set in configuration file)", InCdpSchema = true)]
        public readonly string telemetry_tag;
        [Telemetry(TelemetryLevel.Anonymous, "The source revision from which the Bee/Stevedore executable was built", InCdpSchema = true)]
        public readonly string bee_rev;
        [Telemetry(TelemetryLevel.Full, "When an exception occurs: full exception details (possibly including information about the project and computer)", InCdpSchema = true)]
        public string exc_full;
        [Telemetry(TelemetryLevel.Anonymous, "When an exception occurs: the exception type", InCdpSchema = true)]
        public string exc_type;
        [Telemetry(TelemetryLevel.Anonymous, "Is Stevedore running headless? (macOS/Linux only)", InCdpSchema = true)]
        public readonly bool is_headless;
        [Telemetry(TelemetryLevel.Anonymous, InCdpSchema = true)]
        public readonly bool is_katana;
        [Telemetry(TelemetryLevel.Anonymous, "Is a user Stevedore configuration file present?", InCdpSchema = true)]
        public readonly bool is_usercfg;
        [Telemetry(TelemetryLevel.Full, "A unique machine ID (to correlate all Stevedore telemetry from your computer)", InCdpSchema = true)]
        public readonly string mid;
        [Telemetry(TelemetryLevel.Anonymous, "Operating system variant", InCdpSchema = true)]
        public readonly string os_type;
        [Telemetry(TelemetryLevel.Anonymous, ".NET runtime version", InCdpSchema = true)]
        public readonly string net_runtime;
        [Telemetry(TelemetryLevel.Anonymous, "A session ID (to correlate multiple Stevedore tasks during a single build command)", InCdpSchema = true)]
        public readonly string sid;
        [Telemetry(TelemetryLevel.Anonymous, "At what time was the current Stevedore task started?", InCdpSchema = true)]
        public string ts_steve_start;
        [Telemetry(TelemetryLevel.Anonymous, "At what time was the telemetry data recorded?", InCdpSchema = true)]
        public string ts_telemetry;
        [Telemetry(TelemetryLevel.Anonymous, "The Stevedore version number")]
        public readonly int steve_ver;
        /// <summary>
        /// Bit set built from which build-farm environment variables are present, emitted as its
        /// integer value.
        /// </summary>
        [Telemetry(TelemetryLevel.Anonymous, "Is Stevedore running in Fabrikam's build farm? (Fabrikam internal)")]
        public readonly BFVars unitybf;
        /// <summary>
        /// These IDs are parsed only at Full level, and a value that does not parse as an integer
        /// stays null and is left out of the message.
        /// </summary>
        [Telemetry(TelemetryLevel.Full, "Fabrikam build farm job and project IDs (Fabrikam internal)")]
        public readonly long? yamato_project;
        [Telemetry(TelemetryLevel.Full)]
        public readonly long? yamato_job;

        [Telemetry(TelemetryLevel.Anonymous, "When getting an artifact: the artifact name", InCdpSchema = true)]
        public string artifact_name;
        [Telemetry(TelemetryLevel.Anonymous, "When getting an artifact: the artifact version (including hash)", InCdpSchema = true)]
        public string artifact_version;
        [Telemetry(TelemetryLevel.Anonymous, "When getting an artifact: how many bytes were downloaded?", InCdpSchema = true)]
        public long? download_amount;
        [Telemetry(TelemetryLevel.Anonymous, "When getting an artifact: how long did the download take?", InCdpSchema = true)]
        public double? download_duration;
        [Telemetry(TelemetryLevel.Anonymous, "When getting an artifact: the download server hostname (non-Fabrikam hosts only when full telemetry is enabled)", InCdpSchema = true)]
        public string download_host;
        [Telemetry(TelemetryLevel.Anonymous, "When getting an artifact: how many times the download was retried (due to a network error)", InCdpSchema = true)]
        public int? download_retries;
        [Telemetry(TelemetryLevel.Anonymous, "When getting an artifact: is the requested artifact already cached?", InCdpSchema = true)]
        public bool? is_cached;
        [Telemetry(TelemetryLevel.Anonymous, "When getting an artifact: is Stevedore using a local file, rather than a \"real\" artifact?", InCdpSchema = true)]
        public bool? is_local;
        [Telemetry(TelemetryLevel.Anonymous, "When getting an artifact: is Stevedore using an HTTP proxy?", InCdpSchema = true)]
        public bool? is_proxy;
        [Telemetry(TelemetryLevel.Anonymous, "When getting an artifact: is the requested artifact already unpacked?", InCdpSchema = true)]
        public bool? is_unpacked;
        [Telemetry(TelemetryLevel.Anonymous, "When getting an artifact: the logical source repository name (e.g. \"public\")", InCdpSchema = true)]
        public string repo;
        [Telemetry(TelemetryLevel.Anonymous, "When getting an artifact: detailed timing, error and retry/failover information")]
        public string download_journal;

        /// <summary>
        /// At level None the constructor stops right away, leaving every other field at its
        /// default; only Submit's and ToString's early returns rely on the level then.
        /// </summary>
        public StevedoreTelemetry(StevedoreConfig config, EventName eventName)
        {
            TelemetryLevel = config.Global.Telemetry;
            if (TelemetryLevel == TelemetryLevel.None)
                return;

            m_EventName = eventName;
            m_NetworkSettings = new StevedoreConfig.BaseHttpConfig();
            // The telemetry-specific network settings are applied before the global ones, on a
            // fresh config object.
            m_NetworkSettings.SetDefaults(config.Global.TelemetryNetworkSettings);
            m_NetworkSettings.SetDefaults(config.Global);
            m_TelemetryUrl = config.Global.TelemetryUrl;
            // Both folders sit in the cache folder, so the staging-to-outbox renames stay within
            // one parent directory.
            m_StagingFolder = config.Global.CacheFolder.Combine("telemetry-staging");
            m_OutboxFolder = config.Global.CacheFolder.Combine("telemetry-outbox");
            bee_rev = TelemetrySupport.BeeRevInfo;
            steve_ver = StevedoreProgram.LinearVersion;
            telemetry_tag = config.Global.TelemetryTag;
            sid = TelemetrySupport.SessionId;
            os_type = HostPlatform.Pick(
                linux: "linux",
                mac: "mac",
                win: "win"
            );
            // Only non-Windows hosts can be headless; there, an unset or empty DISPLAY counts as
            // headless.
            is_headless = !HostPlatform.IsWindows && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));
            is_katana = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("UNITY_THISISABUILDMACHINE"));
            force_sync_telemetry = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STEVEDORE_SYNC_TELEMETRY"));
            // True if at least one of the configured file paths exists on disk.
            is_usercfg = config.ConfigFiles.Any(p => p.FileExists());

            // Example: with the build-machine variable and YAMATO_JOB_ID set, the bits are 1 | 8,
            // rendered as 9.
            unitybf = 0;
            if (is_katana)
                unitybf |= BFVars.UNITY_THISISABUILDMACHINE;
            var bokkenJobId = Environment.GetEnvironmentVariable("BOKKEN_JOBID");
            if (!string.IsNullOrEmpty(bokkenJobId))
                unitybf |= BFVars.BOKKEN_JOBID;
            var yamatoProjectId = Environment.GetEnvironmentVariable("YAMATO_PROJECT_ID");
            if (!string.IsNullOrEmpty(yamatoProjectId))
                unitybf |= BFVars.YAMATO_PROJECT_ID;
            var yamatoJobId = Environment.GetEnvironmentVariable("YAMATO_JOB_ID");
            if (!string.IsNullOrEmpty(yamatoJobId))
                unitybf |= BFVars.YAMATO_JOB_ID;

            net_runtime = "dotnet" + Environment.Version;
            
            // The build-farm IDs and the machine ID are gathered only when full telemetry is
            // enabled, because their attributes mark them Full.
            if (TelemetryLevel >= TelemetryLevel.Full)
            {
                long id;
                if (long.TryParse(yamatoProjectId, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                    yamato_project = id;
                if (long.TryParse(yamatoJobId, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                    yamato_job = id;
                // A machine ID failure does not abort construction: mid becomes "?" and the
                // exception is recorded in exc_type/exc_full.
                try {
                    mid = GetMachineId();
                }
                catch (Exception x)
                {
                    mid = "?";
                    SetException(x);
                }
            }
        }

        /// <summary>
        /// Fills the 16-byte id buffer with the host UUID and returns 0 on success; GetMachineId
        /// calls it only on macOS.
        /// </summary>
        [DllImport("libc")]  // macOS only
        private static extern int gethostuuid(byte[] id, byte[] wait);

        /// <summary>
        /// Flag values for unitybf, one bit per environment variable.
        /// </summary>
        [Flags]
        public enum BFVars
        {
            UNITY_THISISABUILDMACHINE = 1 << 0,
            BOKKEN_JOBID = 1 << 1,
            YAMATO_PROJECT_ID = 1 << 2,
            YAMATO_JOB_ID = 1 << 3,
            STEVEDORE_SYNC_TELEMETRY = 1 << 4,
        }

        /// <summary>
        /// The enum label becomes part of the message type, e.g. stevedoreGet gives
        /// "coremeta.stevedoreGet.v1".
        /// </summary>
        public enum EventName
        {
            None = 0,
            stevedoreGet = 1,
        }

        /// <summary>
        /// Win32 process creation, used only for the detached Windows launch in SubmitOutOfProcess;
        /// the command line is a StringBuilder because CreateProcessW may write to that buffer.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool CreateProcess(
                IntPtr lpApplicationName, StringBuilder lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
                bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory,
                [In] ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int CloseHandle(IntPtr hObject);

        /// <summary>
        /// Process-creation flag that starts the console child without a window.
        /// </summary>
        const uint CREATE_NO_WINDOW = 0x08000000;

        struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// Win32 STARTUPINFO layout; the caller must set cb to the structure size before passing it
        /// to CreateProcess.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFO
        {
            public Int32 cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public Int32 dwX;
            public Int32 dwY;
            public Int32 dwXSize;
            public Int32 dwYSize;
            public Int32 dwXCountChars;
            public Int32 dwYCountChars;
            public Int32 dwFillAttribute;
            public Int32 dwFlags;
            public Int16 wShowWindow;
            public Int16 cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// AsyncSuppressErrors is the default; Manual leaves messages in the outbox for an explicit
        /// SendOutbox call.
        /// </summary>
        internal enum SubmitMode
        {
            AsyncSuppressErrors = 0,
            SyncInProcess = 1,
            SyncOutOfProcess = 2,
            Manual = 3
        }

        /// <summary>
        /// Read from an environment variable on every access, so the setting also reaches child
        /// processes started afterwards, which inherit this process's environment.
        /// </summary>
        internal static SubmitMode CurrentSubmitMode
        {
            get
            {
                string text = Environment.GetEnvironmentVariable("BEE_INTERNAL_STEVEDORE_TELEMETRYSUBMITMODE");
                // Enum.TryParse accepts names or numbers, e.g. "Manual" or "3" give Manual; an
                // unset, empty or unparsable value falls back to AsyncSuppressErrors.
                return string.IsNullOrEmpty(text) || !Enum.TryParse(text, out SubmitMode result) ? SubmitMode.AsyncSuppressErrors : result;
            }
            set => Environment.SetEnvironmentVariable("BEE_INTERNAL_STEVEDORE_TELEMETRYSUBMITMODE", value.ToString());
        }

        ///<summary>Return a human readable string summary of this exception, containing no user paths.</summary>
        public static string GetAnonymousExceptionSummary(Exception exception)
        {
            // Builds the summary by walking the InnerException chain from the outermost exception
            // and joining the entries with '/'.
            StringBuilder summary = new StringBuilder();
            for (Exception x = exception; x != null; x = x.InnerException)
            {
                if (x != exception)
                    summary.Append('/');
                summary.Append(x is HumaneException humane ? humane.ToAnonymousString() : x.GetType().Name);
                // IOExceptions also carry their HResult in two's-complement hex unless it equals
                // this one value, e.g. "InvalidOperationException/IOException[0x80070020]".
                if (x is IOException && x.HResult != -2146232800)
                    summary.Append("[0x" + Convert.ToString(x.HResult, 16) + "]");
            }
            return summary.ToString();
        }

        /// <summary>
        /// exc_type is always set to the anonymous summary; the full text, with '\r' removed as
        /// RenderMessageJson's note relies on, is kept only at Full level.
        /// </summary>
        public void SetException(Exception exception)
        {
            exc_type = GetAnonymousExceptionSummary(exception);
            if (TelemetryLevel >= TelemetryLevel.Full)
                exc_full = exception.ToString().Replace("\r", "");
        }

        /// <summary>
        /// The message is persisted to the outbox before any send attempt, so a failed or skipped
        /// send leaves it there for a later SendOutbox run.
        /// </summary>
        public void Submit()
        {
            if (TelemetryLevel == TelemetryLevel.None)
                return;
            var filename = GetUniqueFilename();
            try {
                var outboxFile = m_OutboxFolder.EnsureDirectoryExists().Combine(filename);
                // The whole message is written under a "submit-" name in staging first, so the
                // outbox never holds a partly written file; the trailing '\n' is what SendOutbox's
                // format check expects.
                var stagingFile = m_StagingFolder.Combine("submit-" + filename)
                    .WriteAllText(this.ToString() + '\n');
                // A file system error while writing or renaming drops this message silently and
                // skips sending.
                AtomicRename(stagingFile.ToString(), outboxFile.ToString());
            }
            catch (SystemException x) when (x.IsFileSystemError())
            {
                return; // tolerate telemetry submission errors
            }

            // SyncInProcess or the environment override sends from this process; Manual does
            // nothing more; any other mode goes to SubmitOutOfProcess.
            var submitMode = CurrentSubmitMode;
            if (submitMode == SubmitMode.SyncInProcess || force_sync_telemetry)
            {
                SendOutbox();
            }
            else if (submitMode != SubmitMode.Manual)
            {
                SubmitOutOfProcess(submitMode);
            }
        }

        /// <summary>
        /// Appends the fields to msg. For machine output it appends comma-separated JSON members
        /// and collects non-schema fields into a separate object that is written as an "adhoc"
        /// string member. For human output it writes one "name: value" line per field, with
        /// non-schema lines prefixed "adhoc." and placed last.
        /// </summary>
        public void RenderMessageJson(StringBuilder msg, bool humanReadable)
        {
            StringBuilder adHoc = new StringBuilder(1024);
            if (!humanReadable)
                adHoc.Append('{');
            // A field is skipped when its attribute level is above the instance level or its value
            // is null.
            foreach (var field in typeof(StevedoreTelemetry).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                var telemetryAttr = (TelemetryAttribute)field.GetCustomAttribute(typeof(TelemetryAttribute));
                if (TelemetryLevel < telemetryAttr.Level)
                    continue;
                object value = field.GetValue(this);
                if (value == null)
                    continue;

                // Schema fields go straight into msg; the others go into adHoc, which for JSON
                // already starts with '{'.
                StringBuilder sb = telemetryAttr.InCdpSchema ? msg : adHoc;
                if (humanReadable)
                {
                    sb.Append(telemetryAttr.InCdpSchema ? "  " : "  adhoc.");
                    sb.Append(field.Name);
                    sb.Append(": ");
                }
                else
                {
                    sb.Append('"');
                    sb.Append(field.Name);
                    sb.Append("\":");
                }
                switch (value)
                {
                    // Booleans are written as 1 or 0, not true/false.
                    case bool bflag:
                        sb.Append(bflag ? '1' : '0');
                        break;
                    case string text:
                        // Note: text values can contain cr/lf which (unlike JSON itself) are not
                        // supported inside a multi-line message.
                        // The simplest solution is to skip cr, which we do when adding to exc_full.
                        // We could escape them here, but then if devs grep, retrieving actual cr
                        // characters might be painful.
                        SimpleJsonWriter.EmitValue(sb, text);
                        break;
                    case double f:
                        sb.Append(f.ToString(CultureInfo.InvariantCulture));
                        break;
                    case int i:
                        sb.Append(i.ToString(CultureInfo.InvariantCulture));
                        break;
                    case long l:
                        sb.Append(l.ToString(CultureInfo.InvariantCulture));
                        break;
                    case Enum _:
                        // numeric representations are more schema-friendly than labels
                        sb.Append(((int) value).ToString(CultureInfo.InvariantCulture));
                        break;
                    // Boxed nullable fields arrive as their underlying type or as null (already
                    // skipped), so only types outside these cases reach the throw.
                    default:
                        throw new InvalidOperationException($"Telemetry field {field.Name} is of unserializable type {value.GetType()}");
                }
                sb.Append(humanReadable ? '\n' : ',');
            }
            // Every field ends with a comma. Example: schema fields sid and os_type plus ad hoc
            // steve_ver=5 leave adHoc as {"steve_ver":5, which becomes {"steve_ver":5} and is
            // passed to EmitValue as one string. Without ad hoc fields, msg's final comma is
            // trimmed instead.
            if (humanReadable)
            {
                msg.Append(adHoc);
            }
            else if (adHoc.Length > 1)
            {
                adHoc[adHoc.Length - 1] = '}';
                msg.Append("\"adhoc\":");
                SimpleJsonWriter.EmitValue(msg, adHoc.ToString());
            }
            else if (msg.Length > 0)
                msg.Length -= 1; // finally, remove the extraneous comma
        }

        /// <summary>
        /// Produces {"type":"coremeta.&lt;event&gt;.v1","msg":{...}} on one line; SendOutbox's
        /// format check depends on this shape.
        /// </summary>
        public override string ToString()
        {
            if (TelemetryLevel == TelemetryLevel.None)
                return "{}";
            if (m_EventName == EventName.None)
                throw new InvalidOperationException(); // event name not yet set (still default value)
            // Side effect: each call restamps ts_telemetry with the current UTC time.
            ts_telemetry = IsoTimestamp.UtcToString(DateTime.UtcNow);
            
            StringBuilder meta = new StringBuilder(4 * 1024);
            meta.Append("{\"type\":");
            SimpleJsonWriter.EmitValue(meta, $"coremeta.{m_EventName}.v1");
            meta.Append(",\"msg\":{");
            RenderMessageJson(meta, false);
            meta.Append("}}");
            return meta.ToString();
        }

        /// <summary>
        /// Starts "send-telemetry" in a new process so the outbox can be sent without this process
        /// waiting, unless the mode asks for a synchronous result.
        /// </summary>
        private void SubmitOutOfProcess(SubmitMode submitMode)
        {
            var outboxPath = m_OutboxFolder.ToString();
            if (HostPlatform.IsWindows && submitMode == SubmitMode.AsyncSuppressErrors)
            {
                string stevePath = typeof(StevedoreProgram).Assembly.Location;
                string dotnetExe = Paths.DotNetExe.InQuotesResolved();
                // The extra 24 characters cover the fixed text appended around the two paths: 2
                // for the space and opening quote, 22 for the closing quote and " steve
                // send-telemetry".
                var sb = new StringBuilder(dotnetExe.Length + stevePath.Length + 24);
                sb.Append(dotnetExe);
                sb.Append(" \"");
                sb.Append(stevePath);
                sb.Append("\" steve send-telemetry");

                var startup = new STARTUPINFO();
                // Win32 rejects a STARTUPINFO whose cb is not the structure size.
                startup.cb = Marshal.SizeOf(startup);
                // Starts the child without inherited handles or a window, with the outbox folder
                // as its working directory. A false return is ignored, so a failed launch just
                // leaves the messages in the outbox.
                if (CreateProcess(IntPtr.Zero, sb,
                    IntPtr.Zero, IntPtr.Zero, false,
                    CREATE_NO_WINDOW, IntPtr.Zero,
                    outboxPath, ref startup,
                    out var p))
                {
                    // Just close the process again, it's fire and forget.
                    CloseHandle(p.hProcess);
                    CloseHandle(p.hThread);
                }
            }
            else
            {
                // Other platforms, and Windows in the synchronous modes, pass the outbox folder as
                // a command-line argument.
                try
                {
                    var info = StevedoreProgram.InvokeSelf(Paths.DotNetExe, "send-telemetry", m_OutboxFolder.ToString());
                    using (var process = Process.Start(info))
                    {
                        process.StandardInput.Close();
                        process.StandardOutput.Close();
                        // In async mode nothing is waited for; otherwise the child's stderr is
                        // copied to this console, the call blocks until exit, and a non-zero exit
                        // code throws.
                        if (submitMode == SubmitMode.AsyncSuppressErrors)
                        {
                            process.StandardError.Close();
                        }
                        else
                        {
                            Console.Error.WriteLine(process.StandardError.ReadToEnd());
                            process.WaitForExit();
                            if (process.ExitCode != 0)
                                throw new Exception(info.FileName + " " + info.Arguments + " exited with non-zero exit code");
                        }
                    }
                }
                catch (Exception) when (submitMode == SubmitMode.AsyncSuppressErrors)
                {
                    // Tolerate errors in async submissions
                }
            }
        }

        /// <summary>
        /// Sends at most one batch per call; files beyond the size limit stay in the outbox for the
        /// next call.
        /// </summary>
        public void SendOutbox()
        {
            NPath[] outboxFiles;
            try
            {
                // A missing outbox folder means there is nothing to send.
                outboxFiles = m_OutboxFolder.Files();
            }
            catch (IOException x) when (x.IsNotFoundError())
            {
                return;
            }

            var stagingFiles = new List<string>();
            var entriesToSend = new List<string>();
            int submissionPayloadSize = 0;
            try
            {
                foreach (var outboxFile in outboxFiles)
                {
                    // Renaming a file into staging claims it. Another sender that already moved
                    // the same file makes this rename fail, and the file is skipped here.
                    var stagingFile = m_StagingFolder.Combine("send-" + GetUniqueFilename()).ToString();
                    string text;
                    try
                    {
                        text = outboxFile.ReadAllText();
                        AtomicRename(outboxFile.ToString(), stagingFile);
                    }
                    catch (SystemException x) when (x.IsFileSystemError())
                    {
                        continue; // ignore failures (probably due to races with other processes)
                    }
                    // Malformed files are staged too, so they are deleted along with the sent ones
                    // after a successful post, and restored to the outbox if the post fails.
                    stagingFiles.Add(stagingFile);

                    // very rough check that it's a single-line well-formed message
                    bool isWellFormed = text.StartsWithOrdinal("{\"") && text.EndsWithOrdinal("}\n")
                        && text.IndexOfOrdinal("\"msg\":{\"") != -1
                        && text.IndexOf('\n') == text.Length - 1 && text.IndexOf('\r') == -1;
                    if (isWellFormed)
                    {
                        entriesToSend.Add(text);
                        // Each entry counts its UTF-8 size plus 20, and the loop stops once the
                        // total reaches 500,000. Example: with 1,000-byte entries, the 491st entry
                        // brings the total to 500,820 and ends the batch, so a batch can exceed
                        // the limit by its last entry.
                        submissionPayloadSize += Encoding.UTF8.GetByteCount(text) + 20;
                        if (submissionPayloadSize >= k_MaxSubmissionBatchSize)
                            break;
                    }
                    else
                    {
                        // Drop corrupt message files. We could try to do something else with them,
                        // but bundling telemetry directly with the user's output data seems bad.
                    }
                }
                // The send time in Unix milliseconds is inserted as the first member of each "msg"
                // object, e.g. "msg":{"ts":1700000000000,"sid":...
                var timestampInsertion = $"\"msg\":{{\"ts\":{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()},\"";
                var body = new StringBuilder(submissionPayloadSize);
                foreach (var entry in entriesToSend)
                    body.Append(entry.Replace("\"msg\":{\"", timestampInsertion));
                // The body is the messages joined as they are, each ending in '\n', so it is one
                // JSON object per line.
                var req = new HttpRequestMessage(HttpMethod.Post, m_TelemetryUrl)
                           { Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json") };
                // A non-success status throws, and the finally block then returns every staged
                // file to the outbox.
                using (var ex = new HttpExchange(m_NetworkSettings, GetUserAgentString(), req))
                    ex.Response.EnsureSuccessStatusCode();
                // Each staged file is deleted only after the server accepted the batch.
                foreach (var stagingFile in stagingFiles)
                {
                    try
                    {
                        File.Delete(stagingFile);
                    }
                    catch (SystemException x) when (x.IsFileSystemError())
                    {
                        // intentionally ignored; probably another process removed it
                    }
                }
                // Emptying the list stops the finally block from restoring files that were already
                // sent.
                stagingFiles.Clear();
            }
            finally
            {
                // Reinstancte any leftover staged files as messages to be re-sent later.
                foreach (var stagingFile in stagingFiles)
                {
                    // Each restored file gets a fresh random name, so it cannot collide with
                    // outbox files written in the meantime.
                    var outboxFile = m_OutboxFolder.Combine(GetUniqueFilename()).ToString();
                    try
                    {
                        AtomicRename(stagingFile, outboxFile);
                    }
                    catch (SystemException x) when (x.IsFileSystemError())
                    {
                        // intentionally ignored; probably another process removed it
                    }
                }
            }
        }

        /// <summary>
        /// Two random 12-character names joined, e.g. 24 characters with two dots, making
        /// collisions between concurrent processes unlikely.
        /// </summary>
        static string GetUniqueFilename() => Path.GetRandomFileName() + Path.GetRandomFileName();

        /// <summary>
        /// Below Full level, only hosts ending in the one fixed domain suffix are reported; any
        /// other host becomes null and is left out of the message.
        /// </summary>
        public string GetHostForTelemetry(string host) => TelemetryLevel >= TelemetryLevel.Full || host.EndsWithOrdinal(".unity3d.com") ? host : null;
        /// <summary>
        /// ": " in the revision is replaced, e.g. revision "main: abc" gives
        /// "&lt;assembly&gt;/main-abc"; an empty revision leaves just the assembly name.
        /// </summary>
        public string GetUserAgentString() => k_UserAgent + (string.IsNullOrEmpty(bee_rev) ? "" : "/" + bee_rev.Replace(": ", "-"));

        /// <summary>
        /// Used for both outbox and staging files; both folders share one parent, so the move is a
        /// rename, and a move that fails leaves the source in place.
        /// </summary>
        static void AtomicRename(string src, string dst)
        {
            Directory.Move(src, dst);
        }

        /// <summary>
        /// Feeds the ASCII scope prefix and then the raw ID into one SHA-256 instance, and keeps
        /// the first 16 Base64Url characters of the array returned by TransformFinalBlock.
        /// </summary>
        static string ObfuscateMachineId(byte[] rawMachineId)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var scope = Encoding.ASCII.GetBytes("Bee/MachineId");
                sha.TransformBlock(scope, 0, scope.Length, scope, 0);
                var hash = sha.TransformFinalBlock(rawMachineId, 0, rawMachineId.Length);
                return TelemetrySupport.Base64UrlEncode(hash).Substring(0, 16);
            }
        }

        /// <summary>
        /// Tries the platform's machine identifier in turn: the registry GUID on Windows, the host
        /// UUID on macOS, and /etc/machine-id on Linux. If none yields a value it throws, and the
        /// constructor turns that into mid = "?".
        /// </summary>
        public static string GetMachineId()
        {
            if (HostPlatform.IsWindows)
            {
                // The 64-bit registry view is opened explicitly so the same key is read whatever
                // the process bitness.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var subKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    string machineGuid = subKey?.GetValue("MachineGuid")?.ToString();
                    // Only a value of 36 characters, the textual GUID length with hyphens, is
                    // accepted; anything else falls through to the final throw on Windows.
                    if (machineGuid != null && machineGuid.Length == 36)
                        return ObfuscateMachineId(Encoding.ASCII.GetBytes(machineGuid));
                }
            }
            if (HostPlatform.IsOSX)
            {
                // The second buffer is passed as gethostuuid's wait argument.
                byte[] id = new byte[16], wait = new byte[16];
                if (gethostuuid(id, wait) == 0)
                    return ObfuscateMachineId(id);
            }
            if (HostPlatform.IsLinux)
            {
                // Reads up to the first 64 bytes of the file; a missing file throws, which the
                // constructor handles.
                using (var fs = new FileStream("/etc/machine-id", FileMode.Open, FileAccess.Read))  // static file defined by systemd
                {
                    var machineId = new byte[64];
                    fs.Read(machineId, 0, machineId.Length);
                    return ObfuscateMachineId(machineId);
                }
            }
            // Reached on unrecognized platforms and when the Windows or macOS lookup yields
            // nothing.
            throw new InvalidOperationException();
        }
    }
}
