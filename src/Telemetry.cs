/*
 * Collects gameplay telemetry events, turns each into an Avro record, caches them by event name,
 * writes each group to an .avro file in a local cache folder and uploads the files to an Amazon S3
 * bucket. Callers build a TelemetryEvent with Add calls and pass it to AddEvent. Flush runs after
 * a set number of events or turns, or when called directly: it writes and validates the files and
 * hands them to AmazonRequestSent, whose Update runs every frame through this component's Update,
 * deletes confirmed uploads and fires the completion callback. On Start, leftover cached files are
 * capped, checked and resent. Asynchronous geolocation and account callbacks update the pending
 * LogIn event in place, and every entry point is gated by UseTelemetry.
 */
using System;
using UnityEngine;
using Avro;
using Avro.File;
using Avro.Generic;
using System.IO;
using System.Collections.Generic;
using System.Net;
using Amazon.S3;
using Amazon.S3.Transfer;
using System.Linq;
using Amazon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Collections;
using Backend;
using Backend.Core;
using Backend.Civilizations;
using Backend.MatchSetup;
using Backend.Settlements;

/// <summary>
/// Lives on a GameObject that Instance creates and marks DontDestroyOnLoad, so cached events, the
/// pending LogIn event and in-flight uploads survive scene loads. Nested types reach it through the
/// static instance field rather than through Instance.
/// </summary>
public class Telemetry : MonoBehaviour
{
    /// <summary>
    /// Unity runs this constructor when AddComponent creates the component, so each instance gets a
    /// new random session_id, which CreateHeader and the TelemetryEvent constructor stamp on every
    /// event.
    /// </summary>
    private Telemetry()
    {
        session_id = Guid.NewGuid().ToString();
    }

    #region AVRO-SCHEMA
    /// <summary>
    /// Avro record schema template. TelemetryEvent renames the placeholder record to the event name
    /// and the header record to name_header. The order of the six header fields matters: the
    /// TelemetryEvent constructor writes values by index 0 to 5, and
    /// RemoveExternalIPFieldFromHeader removes index 4, which is ip_address.
    /// </summary>
    private const string BaseSchema = @"{
	                          ""name"":""eventName"",
	                          ""type"":""record"",
	                          ""fields"":
	                               [
	                                   {
	                                       ""name"":""header"",
	                                       ""type"":
	                                           {
	                                               ""name"":""eventName_header"",
	                                               ""type"":""record"",
	                                               ""fields"":
	                                                   [
	                                                       { ""name"":""event_type"", ""type"":""string"" },
	                                                       { ""name"":""timestamp"", ""type"":""long"" },
	                                                       { ""name"":""player_id"", ""type"":""string"" },
	                                                       { ""name"":""client_version"", ""type"":""string"" },
	                                                       { ""name"":""ip_address"", ""type"":""string"" },
	                                                       { ""name"":""session_id"", ""type"":""string"" }
	                                                   ]
	                                           }
	                                   }
	                               ]
	                       }";

    /// <summary>
    /// Template for the single "payload" field, which holds a record with no fields.
    /// TelemetryPayload fills a copy with raw name/value pairs, and ParseToAvroSchema fills another
    /// copy with typed Avro field definitions and appends it after the header.
    /// </summary>
    private const string PayloadSchema = @"{
                                        ""name"":""payload"",
                                        ""type"":
                                            {
                                                ""name"":""eventName_payload"",
                                                ""type"":""record"",
                                                ""fields"":
                                                    [

                                                    ]
                                            }
                                    }";
    #endregion

    #region ENUMS

    /// <summary>
    /// Chooses which counter triggers an automatic Flush. In EVENT_COUNTER mode AddEvent counts
    /// events; in TURN_COUNTER mode OnUniverseTurnComplete counts turns. The other counter is never
    /// advanced.
    /// </summary>
    public enum FlushMode
    {
        /// <summary>
        /// Flushes after turnToFlush completed turns.
        /// </summary>
        TURN_COUNTER = 0,
        /// <summary>
        /// Flushes after maxEventCounterSize added events; this is the default mode.
        /// </summary>
        EVENT_COUNTER = 1
    }

    #endregion

    #region CONSTS

    /// <summary>
    /// The counter is checked with &gt;=, so the 200th AddEvent since the last flush triggers
    /// Flush, which resets the counter to 0.
    /// </summary>
    private const int maxEventCounterSize = 200;
    /// <summary>
    /// The 101st completed turn since the last flush makes turnCounter reach 101 and triggers
    /// Flush.
    /// </summary>
    private const int turnToFlush = 101;
    /// <summary>
    /// When the cache folder holds this many .avro files or more at startup,
    /// CheckAvroFilesCountOnCacheDirectory deletes all of them instead of trying to resend them.
    /// </summary>
    private const int maxAvroFilesCount = 30;
    #endregion

    #region VARS
    /// <summary>
    /// Upload queue. It holds packages of files until their uploads finish or time out; it advances
    /// only when this component's Update calls its Update.
    /// </summary>
    private Telemetry.AmazonRequestSent amazonRequest = new Telemetry.AmazonRequestSent();
    /// <summary>
    /// Files waiting to be uploaded. Both Flush and the startup scan fill it and clear it in the
    /// same call, so no entries carry over from one call to the next.
    /// </summary>
    private List<Telemetry.CachedFile> cachedFiles = new List<Telemetry.CachedFile>();
    /// <summary>
    /// Events waiting for the next Flush, keyed by event name. Each group keeps the Avro schema
    /// built from the first event that had that name.
    /// </summary>
    private Dictionary<string, Telemetry.TelemetryEventGroup> eventGroupCache = new Dictionary<string, Telemetry.TelemetryEventGroup>();
    /// <summary>
    /// Created the first time RunTurnTimeWatch runs, then reset and restarted on each completed
    /// turn.
    /// </summary>
    private Stopwatch turnTime;
    private int eventCounter = 0;
    private int turnCounter = 0;
    /// <summary>
    /// When true, the startup scan deletes every cached file instead of sending it, and an S3
    /// client error marks the package as sent so that Update deletes its files.
    /// </summary>
    private bool deleteAvroFilesWhenPlayOffline = false;
    private JObject userDataResponse;
    /// <summary>
    /// The user fields start as the literal string "null", so the header ip_address and the LogIn
    /// string fields have a value before any lookup completes.
    /// </summary>
    private string userIP = "null";
    private string userCountryCode = "null";
    private string userCountryName = "null";
    private string userRegionCode = "null";
    /// <summary>
    /// -1 means no bound account; LogIn writes it as the string "null".
    /// </summary>
    private int userDravazaAccountID = -1;
    private string userDravazaAccountRealm = "null";
    private Telemetry.FlushMode flushMode = Telemetry.FlushMode.EVENT_COUNTER;
    /// <summary>
    /// Set by every Flush call. While true, Start skips the cache scan and packages use the fixed
    /// SEND_TIME_OUT_MIN timeout instead of a size-based one.
    /// </summary>
    private bool gameRequestClose = false;
    /// <summary>
    /// Base upload timeout in milliseconds, used by Package.CalculateTimeOut.
    /// </summary>
    private static readonly int SEND_TIME_OUT_MIN = 10000;
    /// <summary>
    /// Assumed upload speed in bytes per second; CalculateTimeOut uses it to stretch the timeout
    /// with package size.
    /// </summary>
    private static readonly int BYTE_POR_SECONDS_THEORICAL = 10000;
    /// <summary>
    /// Index in requestURL of the lookup currently running. Only HTTPGetRequestFailure advances it.
    /// </summary>
    private int currentRequestURLIndex;
    /// <summary>
    /// Geolocation endpoints, tried in order after a failure. HTTPGetRequestSuccess accepts only
    /// responses whose URL exactly matches an entry and reads field names specific to that entry.
    /// </summary>
    private string[]requestURL =
    {
        "http://ip-api.com/json",
        "http://freegeoip.net/json/",
        "http://ipinfo.io/json",
        "https://ipapi.co/json/",
        "https://api.ipify.org?format=json"
    };
    private string session_id = string.Empty;
    /// <summary>
    /// The LogIn event, kept after it has been queued so that later IP, country and account
    /// callbacks can change its fields before Flush writes it. Flush sets it back to null.
    /// </summary>
    private Telemetry.TelemetryEvent loginEvent;
    /// <summary>
    /// Gates ShowWaitingPopup and CloseWaitingPopup; while false, neither dispatches a message.
    /// </summary>
    private bool useTelemetryFrontend;
    #endregion

    #region STATIC VARS
    /// <summary>
    /// A space-separated configuration string read by the four accessors below: token 0 is the
    /// bucket, 1 the access key, 2 the secret key and 3 the region.
    /// </summary>
    private static string data = string.Empty;
    /// <summary>
    /// Set only by Instance. TelemetryEvent, AmazonRequestSent and Package read it directly, so
    /// Instance must have been accessed before events are created or uploads start.
    /// </summary>
    private static Telemetry instance = null;
    /// <summary>
    /// Static sink that carries the popup show and close messages to whatever listens on Messages.
    /// </summary>
    private static MessageSink messages = new MessageSink();
    #endregion

    #region SINGLETON
    /// <summary>
    /// Returns a constant false, so every caller that checks it takes its disabled branch: Create
    /// returns null, AddEvent and the Registry methods return early, and Start returns before
    /// scanning the cache.
    /// </summary>
    public static bool UseTelemetry()
    {
        return false;
    }

    /// <summary>
    /// Splits data on single spaces and returns token 0. The next three accessors return tokens 1,
    /// 2 and 3 the same way and throw IndexOutOfRangeException if data has fewer tokens.
    /// </summary>
    public static string GetExistingBucketName()
    {
        string existingBucketName = string.Empty;
        existingBucketName = data.Split(' ')[0];
        return existingBucketName;
    }

    public static string GetAWSAccessKey()
    {
        string aws_access_key = data.Split(' ')[1];
        return aws_access_key;
    }

    public static string GetAWSSecretKey()
    {
        string aws_secret_key = data.Split(' ')[2];
        return aws_secret_key;
    }

    public static string GetAWSRegion()
    {
        string aws_region = data.Split(' ')[3];
        return aws_region;
    }

    /// <summary>
    /// Builds the cache folder path under the user's LocalApplicationData and creates the folder on
    /// first use. The result ends with a slash, so callers can append a file name directly.
    /// </summary>
    public static string GetAvroFileCacheDirectoryPath()
    {
        string avroFileCacheDirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Master of Orion/Telemetry/Cache/");
        // Converting backslashes to forward slashes gives one spelling of the prefix.
        // RemoveCorruptedAvroFiles and GentPendingAvroFilesAndSendToAmazonS3 strip that prefix
        // from Directory.GetFiles results, and Package rebuilds paths with the same prefix.
        avroFileCacheDirectoryPath = avroFileCacheDirectoryPath.Replace("\\", "/");

        if (!Directory.Exists(avroFileCacheDirectoryPath))
        {
			if (UseTelemetry ())
				Client.Log("[Telemetry] Creating Telemetry Cache Directory: " + avroFileCacheDirectoryPath);
			       
           	Directory.CreateDirectory(avroFileCacheDirectoryPath);
        }

        return avroFileCacheDirectoryPath;
    }

    public static MessageSink Messages
    {
        get
        {
            return messages;
        }
    }

    /// <summary>
    /// Lazy singleton: the first access creates a GameObject and attaches the component, so it must
    /// happen on Unity's main thread. DontDestroyOnLoad keeps the object across scene changes.
    /// </summary>
    public static Telemetry Instance
    {
        get
        {
            if (instance == null)
            {
                GameObject gameObject = new GameObject("Telemetry");
                instance = gameObject.AddComponent<Telemetry>();
                GameObject.DontDestroyOnLoad(gameObject);
            }
            return instance;
        }
    }

    /// <summary>
    /// Runs after network logon. It asks for the bound account ID and registers for later bind
    /// notifications under the key "telemetry". Both callbacks store the ID and update loginEvent;
    /// OnDestroy removes this handler from NetworkLayer's onLoggedOnAction.
    /// </summary>
    public void OnNetworkLayerLogOn()
    {
        DravazaLogin.Instance.RequestBindedDravazaAccountIDAsync(new Action<int>(OnDravazaAccountIDRequest));
        DravazaLogin.Instance.RegistryToDravazaAccountBind("telemetry", new Action<int>(OnDravazaAccountBind));
    }


    /// <summary>
    /// Handles a successful geolocation response. A response is used only if it has a body, came
    /// from a URL listed in requestURL and is JSON. Each provider names its fields differently, so
    /// the URL chooses which keys are read.
    /// </summary>
    private void HTTPGetRequestSuccess(UnityEngine.WWW httpRequest)
    {
        if (httpRequest.text != null && httpRequest.text != string.Empty && requestURL.Contains(httpRequest.url))
        {
            // A non-JSON response is dropped without trying the next URL, because only
            // HTTPGetRequestFailure moves the chain forward.
            if (httpRequest.responseHeaders.ContainsKey("CONTENT-TYPE") && httpRequest.responseHeaders["CONTENT-TYPE"].Contains("application/json"))
            {
                try
                {
                    // A parse error falls to the catch below and is only logged; the user fields
                    // keep their "null" defaults.
                    JObject userDataResponse = JObject.Parse(httpRequest.text);

                    if (userDataResponse != null)
                    {
                        // The whole response is kept in userDataResponse. The setters below each
                        // store one value and also copy it into loginEvent if that event exists.
                        this.SetUserDataResponse(userDataResponse);
      

                        // The first two entries of requestURL supply IP, country code, country
                        // name and region. The third and fourth supply only IP and country code,
                        // and the fifth only the IP.
                        if (httpRequest.url == "http://ip-api.com/json")
                        {
                            this.SetUserIP((string)userDataResponse["query"]);
                            this.SetUserCountryCode((string)userDataResponse["countryCode"]);
                            this.SetUserCountryName((string)userDataResponse["country"]);
                            this.SetUserRegionCode((string)userDataResponse["region"]);
                            return;
                        }

                        else if (httpRequest.url == "http://freegeoip.net/json/")
                        {
                            this.SetUserIP((string)userDataResponse["ip"]);
                            this.SetUserCountryCode((string)userDataResponse["country_code"]);
                            this.SetUserCountryName((string)userDataResponse["country_name"]);
                            this.SetUserRegionCode((string)userDataResponse["region_code"]);
                            return;

                        }

                        else if (httpRequest.url == "http://ipinfo.io/json")
                        {
                            this.SetUserIP((string)userDataResponse["ip"]);
                            this.SetUserCountryCode((string)userDataResponse["country"]);
                            return;

                        }

                        else if (httpRequest.url == "https://ipapi.co/json/")
                        {
                            this.SetUserIP((string)userDataResponse["ip"]);
                            this.SetUserCountryCode((string)userDataResponse["country"]);
                            return;

                        }

                        else if (httpRequest.url == "https://api.ipify.org?format=json")
                        {
                            this.SetUserIP((string)userDataResponse["ip"]);
                            return;

                        }
                    }
                    
                }

                catch (Exception ex)
                {
                    Client.LogException(ex);
                }
            }
        }
    }

    /// <summary>
    /// Advances to the next URL in requestURL and starts it as a coroutine. With five entries, a
    /// failure at index 4 makes the index 5, which is past the end, so the chain stops and the user
    /// fields keep whatever they already hold.
    /// </summary>
    private void HTTPGetRequestFailure(UnityEngine.WWW httpRequest)
    {
        this.currentRequestURLIndex += 1;

        if (this.currentRequestURLIndex > (this.requestURL.Length-1))
        {
            return;
        }

        StartCoroutine(HTTPGetRequest(requestURL[this.currentRequestURLIndex], HTTPGetRequestSuccess, HTTPGetRequestFailure));
    }

    private void SetUserDataResponse(JObject jobjectResponse)
    {
        this.userDataResponse = jobjectResponse;
    }

    /// <summary>
    /// Each Set method here stores the value and then calls an On...Request method that updates
    /// loginEvent. The result is the same whether LogIn is created before or after the lookup
    /// completes, as long as it has not been flushed yet.
    /// </summary>
    private void SetUserIP(string userIP)
    {
        this.userIP = userIP;
        this.OnExternalIPRequest(userIP);
    }

    public string GetSessionID()
    {
        return this.session_id;
    }

    public string GetUserIP()
    {
        return this.userIP;
    }

    private void SetUserCountryCode(string userCountryCode)
    {
        this.userCountryCode = userCountryCode;
        this.OnUserCountryCodeRequest(userCountryCode);
    }

    private string GetUserCountryCode()
    {
        return this.userCountryCode;
    }


    private void SetUserCountryName(string userCountryName)
    {
        this.userCountryName = userCountryName;
        this.OnUserCountryNameRequest(userCountryName);
    }

    private string GetUserCountryName()
    {
        return this.userCountryName;
    }

    private void SetUserRegionCode(string userRegionCode)
    {
        this.userRegionCode = userRegionCode;
        this.OnUserRegionCodeRequest(userRegionCode);
    }

    private string GetUserRegionCode()
    {
        return this.userRegionCode;
    }

    private void SetUserDravazaAccountID(int userDravazaAccountID)
    {
        this.userDravazaAccountID = userDravazaAccountID;
    }

    private int GetUserDravazaAccountID()
    {
        return this.userDravazaAccountID;
    }

    private void SetUserDravazaAccountRealm(string userDravazaAccountRealm)
    {
        this.userDravazaAccountRealm = userDravazaAccountRealm;
    }

    private string GetUserDravazaAccountRealm()
    {
        return this.userDravazaAccountRealm;
    }
    /// <summary>
    /// Unity calls Start once. The cache scan runs only when telemetry is enabled and no close
    /// request has been recorded by Flush.
    /// </summary>
    private void Start()
    {
        if (!UseTelemetry())
            return;

        if(!this.gameRequestClose)
            CheckAvroFilesCacheStatus();
    }

    /// <summary>
    /// Runs the startup scan of cached files in a set order. First, if 30 or more files are
    /// waiting, all are deleted. Then unreadable files are removed. Only after that are the
    /// remaining files queued for upload. With telemetry off, or with
    /// deleteAvroFilesWhenPlayOffline set, the folder is emptied instead.
    /// </summary>
    private void CheckAvroFilesCacheStatus()
    {
        string avroFileCacheDirectoryPath = GetAvroFileCacheDirectoryPath();

        if (UseTelemetry())
        {
            if (this.deleteAvroFilesWhenPlayOffline)
            {
                DeleteAllAvroFilesOnCacheDirectory();
            }
            else
            {
                CheckAvroFilesCountOnCacheDirectory();
                RemoveCorruptedAvroFiles(avroFileCacheDirectoryPath);
                GentPendingAvroFilesAndSendToAmazonS3(avroFileCacheDirectoryPath);
            }
        }

        else
        {
            DeleteAllAvroFilesOnCacheDirectory();
        }
    }

    /// <summary>
    /// Reads every cached .avro file back, collects the ones that fail
    /// CheckIfAvroFileIsValidAndContainsPayload, then deletes them from last to first. An
    /// IOException or other error on one file is logged and the loop moves on to the next file.
    /// </summary>
    private void RemoveCorruptedAvroFiles(string directoryPath)
    {
        List<string> corruptedAvroFilesPath = new List<string>();

        string[] directoryAvroFiles = this.GetAvroFilesOnCacheDirectory();

        for (int i = 0; i < directoryAvroFiles.Length; i++)
        {

            // Removing the normalised folder prefix leaves only the file name, which is then
            // rejoined to the current folder path. The result is a forward-slash path that matches
            // the one Package builds.
            string sanitazedPath = directoryAvroFiles[i].Replace(directoryPath, string.Empty);
            string filePath = GetAvroFileCacheDirectoryPath() + sanitazedPath;

            // Called without a schema, so the reader uses the schema stored in the file itself.
            bool valid = CheckIfAvroFileIsValidAndContainsPayload(filePath);

            if (!valid)
            {
                string log = "[Telemetry] Avro file {0} corrupt! Mark to delete it!";
                log = string.Format(log, filePath);
                Client.Log(log);
                corruptedAvroFilesPath.Add(filePath);
            }
        }


        if (corruptedAvroFilesPath.Count > 0)
        {
            // The count is taken before any deletion, so the log reports every file judged
            // invalid, including any that could not be deleted.
            int deletedFilesCount = corruptedAvroFilesPath.Count;

            for (int i = corruptedAvroFilesPath.Count - 1; i >= 0; i--)
            {
                string filePath = corruptedAvroFilesPath[i];

                if (File.Exists(filePath))
                {
                    try
                    {
                        File.Delete(filePath);
                    }

                    catch (IOException exception)
                    {
                        string log2 = "[Telemetry] IOException when try to delete file {0}";
                        log2 = string.Format(log2, filePath);
                        Client.LogError(log2);
                        Client.LogException(exception);
                        continue;
                    }

                    catch (Exception ex)
                    {
                        Client.LogException(ex);
                        continue;
                    }
                }

                corruptedAvroFilesPath.RemoveAt(i);
            }

            string log = "[Telemetry] Deleted {0} corrupted Avro files!";
            log = string.Format(log, deletedFilesCount);
            Client.Log(log);
        }
    }

    /// <summary>
    /// If the folder holds maxAvroFilesCount files or more, it deletes them all rather than
    /// resending them, and empties cachedFiles. For example, 30 leftover files are deleted and 29
    /// are kept.
    /// </summary>
    private void CheckAvroFilesCountOnCacheDirectory()
    {

        if (this.GetAvroFilesOnCacheDirectory().Length >= maxAvroFilesCount)
        {
            string log = "[Telemetry] Cache directory: {0} contains: {1} pending files to send, but has reach maximun count: {2}. Delete all avro files!";
            log = StringEnrichment.Format(log, GetAvroFileCacheDirectoryPath(), this.GetAvroFilesOnCacheDirectory().Length, maxAvroFilesCount);
            Client.Log(log);
            DeleteAllAvroFilesOnCacheDirectory();
            this.cachedFiles.Clear();

        }
    }



    /// <summary>
    /// Queues every valid cached file for upload as one package with no completion callback. The S3
    /// folder for each file comes from its name. File names follow the eventName_filetime.avro
    /// pattern written by WriteRecordAsAvroFile.
    /// </summary>
    private void GentPendingAvroFilesAndSendToAmazonS3(string directoryPath)
    {
        string[] directoryAvroFiles = this.GetAvroFilesOnCacheDirectory();

        for (int i = 0; i < directoryAvroFiles.Length; i++)
        {

            string sanitazedPath = directoryAvroFiles[i].Replace(directoryPath, string.Empty);

            // Cuts the name at the last underscore. For "LogIn_131000000000000000.avro", timestamp
            // becomes "_131000000000000000.avro" and eventName becomes "LogIn". Using the last
            // underscore keeps event names that contain underscores whole.
            string timestamp = sanitazedPath.Substring(sanitazedPath.LastIndexOf("_"));

            string eventName = sanitazedPath.Replace(timestamp, string.Empty);


            string filePath = GetAvroFileCacheDirectoryPath() + sanitazedPath;
            // Validated again here even though RemoveCorruptedAvroFiles just ran, so a file that
            // could not be deleted there is still not uploaded.
            bool valid = CheckIfAvroFileIsValidAndContainsPayload(filePath);

            if (valid)
            {
                if(Telemetry.UseTelemetry())
                {
                    Client.Log("[Telemetry] Added pending *.avro file: " + directoryAvroFiles[i] + " to cachedFiles");
                }

                // filePath is the folder prefix plus the file name. Package.ContainsFilePath
                // compares upload completions against this value.
                this.cachedFiles.Add(new Telemetry.CachedFile(
                    fileNameAmazonS3: sanitazedPath,
                    directoryAmazonS3: eventName,
                    avroFileOutputPath: filePath,
                    stream: null));
            }
        }

        if (this.cachedFiles.Count > 0)
        {
            // No callback is passed, so finishing this startup batch calls nothing. A callback
            // already stored by an earlier Send is replaced with null.
            this.amazonRequest.Send(this.cachedFiles.ToArray(), null);
        }

        this.cachedFiles.Clear();
    }


    /// <summary>
    /// Returns full paths of the *.avro files in the cache folder, creating the folder first if it
    /// is missing.
    /// </summary>
    private string[] GetAvroFilesOnCacheDirectory()
    {
        string avroFileCacheDirectoryPath = GetAvroFileCacheDirectoryPath();
        return Directory.GetFiles(avroFileCacheDirectoryPath, "*.avro");
    }



    /// <summary>
    /// Removes the logon handler so NetworkLayer no longer calls this destroyed component.
    /// </summary>
    public void OnDestroy()
    {
        if (NetworkLayer.Get() != null)
        {
            NetworkLayer.Get().onLoggedOnAction -= this.OnNetworkLayerLogOn;
        }
       
    }

    /// <summary>
    /// Read by AmazonRequestSent when the S3 client fails, to decide whether the package's files
    /// should be deleted instead of kept for another attempt.
    /// </summary>
    public bool DeleteFilesOnOffline()
    {
        return this.deleteAvroFilesWhenPlayOffline;
    }
    #endregion

    #region TELEMETRY-LAYERS
    #region HEADER-LAYER
    /// <summary>
    /// Builds the header sub-record from the "header" field of the record's schema, using current
    /// values. Because ToGenericRecord calls it during Flush, the timestamp and IP are taken at
    /// write time, not when the event was created.
    /// </summary>
    private GenericRecord CreateHeader(GenericRecord record, string eventName)
    {
        Field headerField = record.Schema["header"];
        var recordSchemaHeaderField = headerField.Schema as RecordSchema;

        var header = new GenericRecord(recordSchemaHeaderField);
        header.Add("event_type", eventName);
        // DateTime.Now.Ticks is local time in 100-nanosecond units counted from the year 1.
        header.Add("timestamp",GetCurrentDataTimeTicks());
        header.Add("player_id", GetNetworkPlayerIDString());
        header.Add("client_version", GetClientVersion());
        // Reads userIP at write time, so an IP lookup that finishes before the flush reaches every
        // record, not only loginEvent.
        header.Add("ip_address", GetUserIP());
        header.Add("session_id", this.GetSessionID());
        return header;
    }

    #endregion

    #endregion

    #region UTILITY-FUNCTIONS
    public string GetUserPersonalName()
    {
        return NetworkLayer.Get().GetPlayerName();
    }

    private int GetNetworkPlayerID()
    {
        return (int)NetworkLayer.Get().GetPlayerID();
    }

    private string GetNetworkPlayerIDString()
    {
        return NetworkLayer.Get().GetPlayerID().ToString();
    }

    /// <summary>
    /// Returns the first address that DNS gives for the local host name, or "localhost" if the
    /// lookup throws.
    /// </summary>
    private string GetClientAdress()
    {
        try
        {
            string hostName = System.Net.Dns.GetHostName();

            if (hostName == null)
            {
                return "localhost";
            }

            String ipAddress = System.Net.Dns.GetHostAddresses(hostName)[0].ToString();

            return ipAddress;
        }

        catch (Exception ex)
        {
            Client.LogError(ex.Message);
            return "localhost";
        }
    }

    /// <summary>
    /// Local time in ticks. TicksToDateTime below turns the value back into a DateTime.
    /// </summary>
    private long GetCurrentDataTimeTicks()
    {
        return System.DateTime.Now.Ticks;
    }

    private DateTime TicksToDateTime(long ticks)
    {
        return new DateTime(ticks);
    }

    /// <summary>
    /// The major and minor numbers are fixed and the revision comes from GameVersion. For a
    /// REVISION of 123 the result is "2.1.123".
    /// </summary>
    private string GetClientVersion()
    {
        return 2.ToString()+"."+1.ToString() + "."+ GameVersion.REVISION.ToString();
    }

    /// <summary>
    /// Unity calls this every frame. It moves the upload queue forward: finished or timed-out
    /// packages are cleaned up and the flush callback runs.
    /// </summary>
    public void Update()
    {
        (this).amazonRequest.Update();
    }

    /// <summary>
    /// Deletes each path, walking backward so RemoveAt does not shift entries still to be visited.
    /// Paths that were deleted, or were already gone, are removed from the list. After the call the
    /// caller's list holds only the paths that failed to delete.
    /// </summary>
    public void DeleteFile(List<string> filesToDelete)
    {
        for (int i = filesToDelete.Count - 1; i >= 0; i--)
        {
            string filePath = filesToDelete[i];
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                filesToDelete.RemoveAt(i);
            }

            catch (IOException exception)
            {
                string log = "[Telemetry] IOException when try to delete file {0}";
                log = string.Format(log, filePath);
                Client.LogError(log);
                Client.LogException(exception);
            }

            catch (Exception exception)
            {
                Client.LogError(exception.Message);
                Client.LogException(exception);
            }
        }
    }
    #endregion

    #region TELEMETRY-EVENT
    /// <summary>
    /// Entry point for finished events. A null event, or telemetry being off, is ignored. A failure
    /// while caching is logged and not rethrown. In EVENT_COUNTER mode the event is still counted
    /// toward the automatic flush even if caching failed.
    /// </summary>
    public void AddEvent(Telemetry.TelemetryEvent telemetryEvent)
    {
        if(telemetryEvent == null || !UseTelemetry())
            return;

        try
        {
            this.CacheEvent(telemetryEvent);
        }
        catch(Exception ex)
        {
            Client.LogException(ex);
        }

        if (UseTelemetry())
        {
            if (flushMode == Telemetry.FlushMode.EVENT_COUNTER)
            {
                this.CheckEventcounterToFlush();
            }
  
        }
    }


    /// <summary>
    /// Adds one to eventCounter and calls Flush when it reaches 200. The counter is reset before
    /// the Flush call, and Flush resets it again.
    /// </summary>
    private void CheckEventcounterToFlush()
    {
        if (UseTelemetry())
        {
            if (flushMode == Telemetry.FlushMode.EVENT_COUNTER)
            {
                this.eventCounter += 1;

                if (this.eventCounter >= maxEventCounterSize)
                {
                    string log = "[Telemetry] Perform Flush data called by CheckEventcounterToFlush() -> universe turn: {0} eventCounter: {1} maxEventCounterSize: {2}.";
                    log = string.Format(log, Client.GetUniverse().turn, eventCounter, maxEventCounterSize);
                    Client.Log(log);

                    this.eventCounter = 0;
                    this.Flush();

                }
            }
        }
    }

    /// <summary>
    /// Adds one to turnCounter in TURN_COUNTER mode. On the 101st turn it logs, resets the counter
    /// and flushes.
    /// </summary>
    private void CheckTurnToFlush()
    {
        if (UseTelemetry())
        {
            if (flushMode == Telemetry.FlushMode.TURN_COUNTER)
            {
                this.turnCounter += 1;

                if (this.turnCounter >= turnToFlush)
                {

                    string log = "[Telemetry] Perform Flush data called by CheckTurnToFlush() -> universe turn: {0} turnCounter: {1} turnToFlush: {2}.";
                    log = string.Format(log, Client.GetUniverse().turn, turnCounter, turnToFlush);
                    Client.Log(log);

                    this.turnCounter = 0;
                    this.Flush();
                }
            }
        }
    }

    /// <summary>
    /// Groups events by name. The first event of a name builds the group's schema by parsing its
    /// JSON through GetSchema. Later events with that name join the group without a schema check,
    /// so all events of one name need the same fields with the same types.
    /// </summary>
    private void CacheEvent(Telemetry.TelemetryEvent telemetryEvent)
    {
        string eventName = telemetryEvent.GetEventName();

        if (this.eventGroupCache.ContainsKey(eventName))
        {
            this.eventGroupCache[eventName].Add(telemetryEvent);
        }

        else
        {
            Telemetry.TelemetryEventGroup telemetryEventGroup = new TelemetryEventGroup(eventName, telemetryEvent.GetSchema());
            telemetryEventGroup.Add(telemetryEvent);
            this.eventGroupCache.Add(eventName, telemetryEventGroup);
        }
    }
    /// <summary>
    /// Writes every cached group to its own Avro file, keeps the files that read back correctly and
    /// hands them to the upload queue. A given callback is called later by AmazonRequestSent.Update
    /// once all packages are done, or right away when there is nothing to send and the call is a
    /// close request.
    /// </summary>
    public void Flush(Action onFlushedCompleteCallback = null, bool gameRequestClose = false)
    {
        try
        {
            if (onFlushedCompleteCallback != null)
            {
                Client.Log("[Telemetry] Request Flush with onFlushedCompleteCallback, maybe [VelnotoGame] RequestApplicationQuit()");
            }

            // Stored for Start and for Package.HasTimedOut. A close request switches packages to
            // the fixed SEND_TIME_OUT_MIN timeout.
            this.gameRequestClose = gameRequestClose;
            this.turnCounter = 0;
            this.eventCounter = 0;

            // Returning here skips the corrupted-file scan and the clearing of loginEvent at the
            // end of the method. A LogIn event can therefore still be updated until a flush that
            // has events to write.
            if (!UseTelemetry() || this.eventGroupCache.Count <= 0)
            {
                Client.LogWarning("[Telemetry] Request Flush but not Avro files to send!");

                if (onFlushedCompleteCallback != null)
                {
                    Client.Log("[Telemetry] Call onFlushedCompleteCallback!");
                    onFlushedCompleteCallback.Invoke();
                    onFlushedCompleteCallback = null;
                }
                
                return;
            }

            // The keys are copied to an array first because the loop reads the dictionary by key
            // and the dictionary is cleared after the loop.
            string[] eventGroupKeysArray = this.eventGroupCache.Keys.ToArray();

            for (int i = 0; i < eventGroupKeysArray.Length; i++)
            {
                Telemetry.CachedFile cachedFile = this.WriteEventGroupToAvroFile(this.eventGroupCache[eventGroupKeysArray[i]]);
                var schema = this.eventGroupCache[eventGroupKeysArray[i]].GetSchema();
                // The file is read back with the group's schema. A file that fails stays on disk,
                // unqueued, and the RemoveCorruptedAvroFiles call at the end of Flush deletes it.
                if (cachedFile != null && CheckIfAvroFileIsValidAndContainsPayload(cachedFile.GetFilePath(),schema))
                {
                    this.cachedFiles.Add(cachedFile);
                }

            }

            // Cleared even if some groups failed to write. Events from a failed group are dropped,
            // not retried.
            this.eventGroupCache.Clear();

            // Walks backward so RemoveAt does not skip entries. A missing file would make Package
            // throw when it reads file sizes.
            for (int i = cachedFiles.Count - 1; i >= 0; i--)
            {
                if(!File.Exists(cachedFiles[i].GetFilePath()))
                {
                    if (Telemetry.UseTelemetry())
                    {
                        Client.LogWarning("[Telemetry] Avro file: " + cachedFiles[i].GetFileNameAmazonS3() + " not exists in path: " + cachedFiles[i].GetFilePath() + " maybe user delete it!. Remove this file from cachedFiles to send list!");
                    }
                    cachedFiles.RemoveAt(i);
                }
            }

            // The popup is shown only for flushes that pass a callback. AmazonRequestSent.Update
            // closes it when that callback runs.
            if (onFlushedCompleteCallback != null)
            {
                ShowWaitingPopup();
            }

            if (this.cachedFiles.Count > 0)
            {
                // Send stores the callback, replacing any callback from an earlier send that has
                // not finished yet.
                this.amazonRequest.Send(this.cachedFiles.ToArray(), onFlushedCompleteCallback);
                this.cachedFiles.Clear();
            }
            else
            {

                this.cachedFiles.Clear();
                Client.LogWarning("[Telemetry] Request Flush but not Avro files to send!");

                // With no files and a close request, the callback runs right away so the caller
                // waits for nothing.
                if (gameRequestClose)
                {
                    if (onFlushedCompleteCallback != null)
                    {
                        Client.Log("[Telemetry] Call onFlushedCompleteCallback!");
                        this.CloseWaitingPopup();
                        onFlushedCompleteCallback.Invoke();
                        onFlushedCompleteCallback = null;

                    }

                }
            }
        }

        catch (AvroRuntimeException runTimeException)
        {
            Client.LogException(runTimeException);
        }

        catch (AvroException avroException)
        {
            Client.LogException(avroException);
        }

        catch (Exception exception)
        {
            Client.LogException(exception);
        }

        // Runs after every flush that reaches the writing stage. It also removes files that failed
        // the read-back check above.
        this.RemoveCorruptedAvroFiles(GetAvroFileCacheDirectoryPath());

        // After this point, late geolocation or account callbacks no longer change any event,
        // because the LogIn event has already been written.
        this.loginEvent = null;
    }

    /// <summary>
    /// Writes all records of a group, one per payload of each event, to a new file in the cache
    /// folder. Any Avro or general exception is logged and null is returned, so Flush skips that
    /// group.
    /// </summary>
    private Telemetry.CachedFile WriteEventGroupToAvroFile(Telemetry.TelemetryEventGroup group)
    {
        var schema = group.GetSchema();
        string eventGroupName = group.GetEventGroupName();
        var genericRecord = group.GetGenericRecord();
        string avroFileOutputPath = GetAvroFileCacheDirectoryPath();

        try
        {
            return this.WriteRecordAsAvroFile(schema, genericRecord, eventGroupName, avroFileOutputPath);
        }
        catch (AvroRuntimeException runTimeException)
        {
            Client.LogException(runTimeException);
            return null;
        }

        catch (AvroException avroException)
        {
            Client.LogException(avroException);
            return null;
        }

        catch (Exception exception)
        {
            Client.LogException(exception);
            return null;
        }
    }
    #endregion

    #region AVRO-FILEWRITER

    /// <summary>
    /// Opens an Avro file writer on a new file, appends every record, closes it and returns a
    /// CachedFile that describes it. On any exception it logs the event name and returns null.
    /// </summary>
    private Telemetry.CachedFile WriteRecordAsAvroFile(Schema schema, GenericRecord[] records, string eventName, string cacheOutputPath)
    {
        Telemetry.CachedFile result = null;

        try
        {
            string fileExtension = ".avro";
            // ToFileTime gives a 100-nanosecond count, so two flushes rarely produce the same
            // name. For LogIn the result looks like "LogIn_131000000000000000.avro", which
            // GentPendingAvroFilesAndSendToAmazonS3 later splits at the last underscore.
            string fileName = eventName + "_" + System.DateTime.Now.ToFileTime() + fileExtension;
            string path = cacheOutputPath + fileName;
            DatumWriter<GenericRecord> datumWriter = new GenericDatumWriter<GenericRecord>(schema);
            // The writer uses the schema passed in, which is the group's schema from its first
            // event. Each record must match it.
            IFileWriter<GenericRecord> dataFileWriter = DataFileWriter<GenericRecord>.OpenWriter(datumWriter, path);

            for (int i = 0; i < records.Length; i++)
            {
                dataFileWriter.Append(records[i]);
            }

            // Close writes the file's final data. If Append throws, Close is skipped and the
            // incomplete file is left for the corrupted-file scan to delete.
            dataFileWriter.Close();
            // The S3 file name, the S3 folder (the event name) and the full local path. The full
            // path is what Package matches against when an upload completes.
            result = new Telemetry.CachedFile(fileName, eventName, path);
        }
        catch (AvroRuntimeException runTimeException)
        {
            Client.LogError("[Telemetry] WriteRecordAsAvroFile() Error appending Event: " + eventName);
            Client.LogException(runTimeException);
        }

        catch (AvroException avroException)
        {
            Client.LogError("[Telemetry] WriteRecordAsAvroFile() Error appending Event: " + eventName);
            Client.LogException(avroException);
        }

        catch (Exception exception)
        {
            Client.LogError("[Telemetry] WriteRecordAsAvroFile() Error appending Event: " + eventName);
            Client.LogException(exception); 
        }

        return result;
    }
    #endregion

    #region AVRO-VALIDACIÓN
    /// <summary>
    /// Returns true when the file opens and at least one record has both a "header" and a "payload"
    /// value. An empty file, an unreadable file or any exception gives false. Passing a schema
    /// makes the reader use it instead of the schema stored in the file.
    /// </summary>
    private bool CheckIfAvroFileIsValidAndContainsPayload(string filePath, Schema schema= null)
    {
        bool result = false;

        IFileReader<GenericRecord> dataFileReader = null;

        try
        {
            if(schema != null)
            {
                 dataFileReader = DataFileReader<GenericRecord>.OpenReader(filePath, schema);
            }
             
            else
            {
                 dataFileReader = DataFileReader<GenericRecord>.OpenReader(filePath);
            }

            if (dataFileReader != null)
            {
                GenericRecord record = null;

                // Reads every record, not just the first, so one good record anywhere in the file
                // is enough for true.
                while (dataFileReader.HasNext())
                {
                    record = dataFileReader.Next();
                    object headerRecord, payloadRecord;

                    if (record.TryGetValue("header", out headerRecord)
                        && record.TryGetValue("payload", out payloadRecord)
                        )
                    {

                        result = true;
                    }
                }

                // The reader is disposed only on this path. If an exception is thrown, it skips
                // this line and goes straight to the catch blocks.
                dataFileReader.Dispose();
            }
           
        }

        catch (AvroRuntimeException runTimeException)
        {
            // The formatted text is built in each catch, but only the exception itself is logged.
            string log = "[Telemetry] Get Exception with file: {0}. Avro File validation failed! mark file as corrupt.";
            log = string.Format(log, filePath);
            Client.LogException(runTimeException);
            result = false;
        }

        catch (AvroException avroException)
        {
            string log = "[Telemetry] Get Exception with file: {0}. Avro File validation failed! mark file as corrupt.";
            log = string.Format(log, filePath);
            Client.LogException(avroException);
            result = false;
        }

        catch (Exception exception)
        {
            string log = "[Telemetry] Get Exception with file: {0}. Avro File validation failed! mark file as corrupt.";
            log = string.Format(log, filePath);
            Client.LogException(exception);
            result = false;
        }

        return result;
    }

    private void ReadAvroFile(string filePath, Schema schema = null)
    {

        IFileReader<GenericRecord> reader = null;

        if (schema != null)
            reader = DataFileReader<GenericRecord>.OpenReader(filePath, schema);

        else
            reader = DataFileReader<GenericRecord>.OpenReader(filePath);

        GenericRecord record = null;

        while (reader.HasNext())
        {
            record = reader.Next();
            object payloadRecord;

            if (record.TryGetValue("payload", out payloadRecord))
            {
                GenericRecord payload = (GenericRecord)payloadRecord;

                object payloadNameValue;
                payload.TryGetValue("name", out payloadNameValue);

                object playerRaceNameValue;
                payload.TryGetValue("player_race_name", out playerRaceNameValue);

                object statsValue;

                // stats is read only when its value is a dictionary. Its keys and values are then
                // copied into a string-to-string map.
                if (payload.TryGetValue("stats", out statsValue) && typeof(IDictionary).IsAssignableFrom(statsValue.GetType()))
                {
                    IDictionary dict = (IDictionary)statsValue;
                    Dictionary<string, string> stats = new Dictionary<string, string>();
                    foreach (var key in dict.Keys)
                    {
                        stats.Add(key.ToString(), dict[key].ToString());
                    }
                }
            }
        }
    }
    #endregion AVRO-VALIDACIÓN

    #region AVRO-CACHE-DIRECTORIO
    /// <summary>
    /// Deletes every *.avro file in the cache folder, creating the folder first if needed, through
    /// the general helper below.
    /// </summary>
    private void DeleteAllAvroFilesOnCacheDirectory()
    {
        DeleteDirectoryFilesByExtension(GetAvroFileCacheDirectoryPath(), ".avro");
    }


    /// <summary>
    /// Deletes all files whose names match "*" plus the extension, so ".avro" gives the pattern
    /// "*.avro". A missing folder is logged and skipped. The first IO error stops the loop and is
    /// logged as a warning, leaving the remaining files in place.
    /// </summary>
    private void DeleteDirectoryFilesByExtension(string directoryPath, string extension)
    {
        if (!Directory.Exists(directoryPath))
        {
            if(Telemetry.UseTelemetry())
            {
                Client.Log("[Telemetry] CleanAvroTestDirectoryContent() Directory: " + directoryPath + " not exists!");
            }

            return;
        }

        try
        {
            DirectoryInfo info = new DirectoryInfo(directoryPath);

            string pattern = "*{0}";
            pattern = StringEnrichment.Format(pattern, extension);

            FileInfo[] files = info.GetFiles(pattern);

            for (int i = 0; i < files.Length; i++)
            {
                files[i].Delete();
            }

            if(files.Length > 0 && Telemetry.UseTelemetry())
            {
                Client.Log("[Telemetry] Deleted: " + files.Length + " *.avro Files! on: " + directoryPath);
            }

           
        }

        catch (IOException ioException)
        {
            string description = "[Telemetry] DeleteDirectoryFilesByExtension() -> IOException when try to delete file!";
            Client.LogError(description);
            Client.LogWarning("[Telemetry] DeleteDirectoryFilesByExtension()" + ioException.ToString());
        }

        catch (Exception exception)
        {
            string description = "[Telemetry] DeleteDirectoryFilesByExtension() -> IOException when try to delete file!";
            Client.LogError(description);
            Client.LogWarning("[Telemetry] DeleteDirectoryFilesByExtension()" + exception.ToString());
        }
    }

    #endregion AVRO-CACHE-DIRECTORIO

    #region PUBLIC-EVENT-API
    /// <summary>
    /// Returns null whenever telemetry is off or the event cannot be built, so every caller checks
    /// for null before calling Add.
    /// </summary>
    public static Telemetry.TelemetryEvent CreateTelemetryEvent(string eventName)
    {
        return TelemetryEvent.Create(eventName);
    }



    /// <summary>
    /// Builds the LogIn event from platform identity, language, location, account, system info and
    /// the user's interface, tactical, graphics, gameplay and content settings. Settings maps are
    /// stored as strings. Any exception is logged and the event is not queued.
    /// </summary>
    public void RegistryClientLogInTelemetryEvent(Universe universe)
    {
        try
        {
            if (!UseTelemetry())
                return;

            Telemetry.TelemetryEvent telemetryEvent = CreateTelemetryEvent("LogIn");
            if (telemetryEvent == null)
                return;
            string gameEdition = string.Empty;
            // A fixed platform string; the same value is written by the LogOff, account and
            // tutorial events.
            gameEdition = "gog";



            telemetryEvent.Add("external_platform", gameEdition);
            telemetryEvent.Add("platform_account_name", NetworkLayer.Get().GetPlayerName());
            telemetryEvent.Add("platform_account_id", (int)NetworkLayer.Get().GetPlayerID());
            telemetryEvent.Add("login_timestamp", System.DateTime.Now.Ticks);
            telemetryEvent.Add("client_language", Localization.Get().GetCurrentLanguage().Name);
            // Stored before the location and account fields are added. A callback that arrives at
            // any point after this sees loginEvent and can overwrite those fields.
            this.loginEvent = telemetryEvent;

            // These hold the current values, which may still be "null". OnUserCountryCodeRequest
            // and the other handlers overwrite them later, matching by name and only while the
            // values are strings.
            telemetryEvent.Add("country_code", GetUserCountryCode());
            telemetryEvent.Add("country_name", GetUserCountryName());
            telemetryEvent.Add("region_code", GetUserRegionCode());

            telemetryEvent.Add("dravaza_realm", GetUserDravazaAccountRealm());
            // The string form is required: the account callbacks update this field through the
            // string overload of SetPayloadPropertyValue, which only changes properties whose
            // current value is a string.
            string dravaza_id = GetUserDravazaAccountID() == -1 ? "null" : GetUserDravazaAccountID().ToString();
            telemetryEvent.Add("dravaza_id", dravaza_id);

            Dictionary<string, string> systemSpecifications = this.GetSystemSpecifications();
            // Every key is filled with "null" up front in GetSystemSpecifications, so this map
            // always has the same keys, even when some hardware queries fail.
            telemetryEvent.Add("system_info", systemSpecifications);

            SettingsGroup settings = UserSettings.GetSettings(UserSettings.Type.Interface);
            bool showSubtitles = settings.GetBool("ShowSubtitles", false);
            string interfaceLanguage = Localization.Get().GetCurrentLanguage().Name;
            string audioLanguage = Localization.Get().GetCurrentSubtitleLanguage().Name;
            string subtitleLanguage = Localization.Get().GetCurrentVoiceLanguage().Name;

            SettingsGroup settings2 = UserSettings.GetSettings(UserSettings.Type.Gameplay);
            bool show_enemy_fast_animation = settings2.GetBool("DisableOthersFleetAnimations", false);
            bool show_player_fast_animation = settings2.GetBool("DisablePlayerFleetAnimations", false);


            Dictionary<string, string> interfaceSettings = new Dictionary<string, string>();
            interfaceSettings.Add("show_subtitles", showSubtitles.ToString());
            interfaceSettings.Add("interface_language", interfaceLanguage);
            interfaceSettings.Add("subtitle_language", audioLanguage);
            interfaceSettings.Add("voice_language", subtitleLanguage);
            interfaceSettings.Add("show_enemy_fast_animation", show_enemy_fast_animation.ToString());
            interfaceSettings.Add("show_player_fast_animation", show_player_fast_animation.ToString());


            telemetryEvent.Add("interface_settings", interfaceSettings);


            Dictionary<string, string> tactical_interface_settings = new Dictionary<string, string>();
            // Converts the stored number to a label: 0 gives "off", 1 "on", 2 "only_selected", 3
            // "only_damaged". The default of -1, or any other value, leaves an empty string.
            int show_health_bar_value = settings2.GetInt("ShowHealthBar", -1); //none, all, selected, damaged
            string show_health_bar = string.Empty;

            switch (show_health_bar_value)
            {
                case 0:
                    {
                        show_health_bar = "off";
                        break;
                    }

                case 1:
                    {
                        show_health_bar = "on";
                        break;

                    }

                case 2:
                    {
                        show_health_bar = "only_selected";
                        break;

                    }

                case 3:
                    {
                        show_health_bar = "only_damaged";
                        break;

                    }


            }


            bool show_floating_text = settings2.GetBool("ShowFloatingText", false);

            tactical_interface_settings.Add("show_health_bar", show_health_bar);
            tactical_interface_settings.Add("show_floating_text", show_floating_text.ToString());

            telemetryEvent.Add("tactical_interface_settings", tactical_interface_settings);

            SettingsGroup graphics = UserSettings.GetSettings(UserSettings.Type.Graphics);
            string resolution = graphics.GetString("Resolution", string.Empty);
            bool fullscreen = graphics.GetBool("Fullscreen", false);
            int qualityID = graphics.GetInt("Quality", -1); //very_low, low, medium, high, v.high, ultra
            // Any stored vsync value above 0 counts as enabled. A missing value (-1) or 0 gives
            // false.
            bool vsync = graphics.GetInt("vsync", -1) > 0;
            string quality = string.Empty;

            // 0 to 5 map to very_low up to ultra. Values outside that range leave quality empty.
            switch (qualityID)
            {
                case 0:
                    {
                        quality = "very_low";
                        break;
                    }

                case 1:

                    {
                        quality = "low";
                        break;
                    }

                case 2:

                    {
                        quality = "medium";
                        break;
                    }

                case 3:

                    {
                        quality = "high";
                        break;
                    }

                case 4:

                    {
                        quality = "very_high";
                        break;
                    }

                case 5:

                    {
                        quality = "ultra";
                        break;
                    }
            }

            int antiAliasingID = graphics.GetInt("AA", -1);
            string antiAliasing = string.Empty; //disable, 2x, 4x, 8x

            // 0 gives "disabled", 1 to 3 give "2x", "4x" and "8x". Any other value leaves it
            // empty.
            switch (antiAliasingID)
            {
                case 0:
                    {
                        antiAliasing = "disabled";
                        break;
                    }

                case 1:
                    {
                        antiAliasing = "2x";
                        break;
                    }

                case 2:
                    {
                        antiAliasing = "4x";
                        break;
                    }

                case 3:
                    {
                        antiAliasing = "8x";
                        break;
                    }
            }

            Dictionary<string, string> graphicsSettings = new Dictionary<string, string>();
            graphicsSettings.Add("resolution", resolution);
            graphicsSettings.Add("quality", quality);
            graphicsSettings.Add("v-sync", vsync.ToString());
            graphicsSettings.Add("antialiasing", antiAliasing);
            graphicsSettings.Add("fullscreen", fullscreen.ToString());

            telemetryEvent.Add("graphics_settings", graphicsSettings);


            Dictionary<string, string> gameplaySettings = new Dictionary<string, string>();

            bool mute_GNN = settings2.GetBool("disable_gnn", false);
            bool mute_advisor = settings2.GetBool("DisableResearchAdvisor", false);
            bool disable_advisor_tips = settings2.GetBool("DisableAdvisor", false);
            bool disable_camera_focus = settings2.GetBool("DisableOnTurnCameraFocus", false);
            bool enable_auto_turn = settings2.GetBool("AutoTurn", false);

            gameplaySettings.Add("disable_gnn", mute_GNN.ToString());
            gameplaySettings.Add("mute_advisor", mute_advisor.ToString());
            gameplaySettings.Add("disable_advisor_tips", disable_advisor_tips.ToString());
            gameplaySettings.Add("disable_camera_focus", disable_camera_focus.ToString());
            gameplaySettings.Add("enable_auto_turn", enable_auto_turn.ToString());

            telemetryEvent.Add("gameplay_settings", gameplaySettings);

            Dictionary<string, string> tactical_gameplay_settings = new Dictionary<string, string>();

            bool pause_on_start = settings2.GetBool("PauseOnStart", false);
            tactical_gameplay_settings.Add("pause_on_start", pause_on_start.ToString());

            int start_camera_modeID = settings2.GetInt("StartCameraMode", -1); //tdc, perspective, cinematic

            string start_camera_mode = string.Empty;


            // 0 to 2 give top_down, perspective and cinematic. Anything else leaves it empty.
            switch (start_camera_modeID)
            {
                case 0:
                    {
                        start_camera_mode = "top_down";
                        break;
                    }

                case 1:
                    {
                        start_camera_mode = "perspective";
                        break;
                    }

                case 2:
                    {
                        start_camera_mode = "cinematic";
                        break;
                    }
            }




            tactical_gameplay_settings.Add("start_camera_mode", start_camera_mode);



            int pause_camera_modeID = settings2.GetInt("ResetCameraMode", -1); //keep camera, tdc, perspective

            string pause_camera_mode = string.Empty;


            // 0 gives keep_current, 1 top_down, 2 perspective. Anything else leaves it empty.
            switch (pause_camera_modeID)
            {

                case 0:
                    {
                        pause_camera_mode = "keep_current";
                        break;
                    }

                case 1:
                    {
                        pause_camera_mode = "top_down";
                        break;
                    }

                case 2:
                    {
                        pause_camera_mode = "perspective";
                        break;
                    }

            }



            tactical_gameplay_settings.Add("pause_camera_mode", pause_camera_mode);

            bool enable_admiral_ai_by_default = settings2.GetBool("EnableAI", false);
            tactical_gameplay_settings.Add("enable_admiral_ai_by_default", enable_admiral_ai_by_default.ToString());

            bool show_tactical_battle_setup = settings2.GetBool("ShowFirstBattlePopup", false);
            tactical_gameplay_settings.Add("show_tactical_battle_setup", show_tactical_battle_setup.ToString());


            telemetryEvent.Add("tactical_gameplay_settings", tactical_gameplay_settings);

            // Reads the default Content settings group rather than the user's settings, so
            // retro_fleets reports the default value.
            SettingsGroup settings3 = UserSettings.GetDefaultSettings(UserSettings.Type.Content);


            Dictionary<string, string> content_settings = new Dictionary<string, string>();

            bool retro_fleets = settings3.GetBool("UseRetroFleets", false);

            content_settings.Add("retro_fleets", retro_fleets.ToString());

            telemetryEvent.Add("content_settings", content_settings);

            // Queued last, after every field has been added. The event is also stored in
            // loginEvent, so it can still change until the next Flush that writes events.
            this.AddEvent(telemetryEvent);

        }

        catch (Exception ex)
        {
            Client.LogError("[Telemetry] catch Exception: RegistryClientLogInTelemetryEvent() -> [Exception]: " + ex);
        }

    }

    /// <summary>
    /// Records the bound account event. Both account callbacks call it only for IDs above 0. The ID
    /// is added as a long, so in this event dravaza_id is an Avro long.
    /// </summary>
    public void RegistryClientGetWGAccountBinded(long dravazaAccountID)
    {
        if (!UseTelemetry())
            return;

        Telemetry.TelemetryEvent telemetryEvent = CreateTelemetryEvent("DravazaNetAccountID");
        if (telemetryEvent == null)
            return;

        string gameEdition = string.Empty;
        gameEdition = "gog";

        telemetryEvent.Add("external_platform", gameEdition);
        telemetryEvent.Add("platform_account_name", NetworkLayer.Get().GetPlayerName());
        telemetryEvent.Add("platform_account_id", (int)NetworkLayer.Get().GetPlayerID());
        telemetryEvent.Add("client_language", Localization.Get().GetCurrentLanguage().Name);
        // This event stores the current time under the key logoff_timestamp, the same key the
        // LogOff event uses.
        telemetryEvent.Add("logoff_timestamp", System.DateTime.Now.Ticks);

        telemetryEvent.Add("country_code", GetUserCountryCode());
        telemetryEvent.Add("country_name", GetUserCountryName());
        telemetryEvent.Add("region_code", GetUserRegionCode());

        telemetryEvent.Add("dravaza_id", dravazaAccountID);

        telemetryEvent.Add("dravaza_realm", GetUserDravazaAccountRealm());

        this.AddEvent(telemetryEvent);
    }

    /// <summary>
    /// Builds the LogOff event from platform identity, language, the current location values and
    /// the stored account ID and realm.
    /// </summary>
    public void RegistryClientLogoffTelemetryEvent(Universe universe)
    {
        if (!UseTelemetry())
            return;

        Telemetry.TelemetryEvent telemetryEvent = CreateTelemetryEvent("LogOff");
        if (telemetryEvent == null)
            return;

        string gameEdition = string.Empty;
        gameEdition = "gog";



        telemetryEvent.Add("external_platform", gameEdition);
        telemetryEvent.Add("platform_account_name", NetworkLayer.Get().GetPlayerName());
        telemetryEvent.Add("platform_account_id", (int)NetworkLayer.Get().GetPlayerID());
        telemetryEvent.Add("client_language", Localization.Get().GetCurrentLanguage().Name);
        telemetryEvent.Add("logoff_timestamp", System.DateTime.Now.Ticks);

        telemetryEvent.Add("country_code", GetUserCountryCode());
        telemetryEvent.Add("country_name", GetUserCountryName());
        telemetryEvent.Add("region_code", GetUserRegionCode());

        // This is written as an int, so the field is an Avro int in LogOff, while the same field
        // is a string in LogIn and a long in DravazaNetAccountID.
        telemetryEvent.Add("dravaza_id", GetUserDravazaAccountID());

        telemetryEvent.Add("dravaza_realm", GetUserDravazaAccountRealm());

        this.AddEvent(telemetryEvent);
    }

    /// <summary>
    /// Records the end of a game with one payload per major civilization. With a victory message,
    /// the winner's race key and the victory type are recorded; without one, the reason is "Player
    /// Defeated" and the winner key stays empty.
    /// </summary>
    public void RegistryClientEndGameTelemetryEvent(Universe universe, MessagePlayerVictorius messagePlayerVictorius = null)
    {
        if (!UseTelemetry())
            return;

        Telemetry.TelemetryEvent telemetryEvent = CreateTelemetryEvent("EndGame");

        if (telemetryEvent == null)
            return;

        string endGameReason = string.Empty;

        if (messagePlayerVictorius != null)
        {
            endGameReason = messagePlayerVictorius.victoryType.ToString();
        }

        else
        {
            endGameReason = "Player Defeated";
        }

        string winnerRaceKey = string.Empty;
        MajorCivilization winnerCivilization = null;

        if (messagePlayerVictorius != null)
        {
            // Assumes the civilization ID in the message resolves to a civilization. Only a major
            // civilization supplies a winner race key.
            Civilization winnerCiv = Client.GetUniverse().GetCivilizationByID(messagePlayerVictorius.CivID);

            if (winnerCiv.IsMajorCivilization())
            {
                winnerCivilization = winnerCiv as MajorCivilization;
            }


            if (winnerCivilization != null)
            {
                winnerRaceKey = winnerCivilization.race.key;
            }
        }

        bool debug = false;

        // Each pass adds one civilization's fields and then calls EndPayLoad, so the next Add
        // starts a new payload. Four major civilizations give four payloads, which ToGenericRecord
        // turns into four records in one file.
        foreach (MajorCivilization civ in universe.MajorCivilizations)
        {
            telemetryEvent.Add("game_id", Client.Get().GetGameID());

            telemetryEvent.Add("winner_race_key", winnerRaceKey);
            telemetryEvent.Add("end_game_reason", endGameReason);
            telemetryEvent.Add("end_game_turn_number", universe.turn);
            telemetryEvent.Add("is_debug", debug);

            string raceKey = civ.race.key;

            // For a custom race the stereotype key is recorded instead of the custom key, so every
            // value comes from the set of built-in races.
            if (civ.race.isCustom)
            {
                raceKey = civ.race.stereotype;
            }

            telemetryEvent.Add("player_race_key", raceKey);
            telemetryEvent.Add("is_custom_race", civ.race.isCustom);
            telemetryEvent.Add("is_artificial_intelligence", civ.IsAIControlled());




            Dictionary<string, int> player_stats = new Dictionary<string, int>();
            player_stats.Add("general_score", civ.GetScore().GetTotalScore());
            player_stats.Add("army_score", civ.GetScore().GetMilitaryScore());
            player_stats.Add("colonies", civ.GetScore().colonies);
            player_stats.Add("population", civ.GetScore().population);
            player_stats.Add("credits_score", civ.GetScore().GetEconomicScore());
            player_stats.Add("scientific_score", civ.GetScore().GetScientificScore());
            player_stats.Add("diplomatic_score", civ.GetScore().GetDiplomaticScore());

            telemetryEvent.Add("stats", player_stats);
            // Marks the payload as closed. No payload is opened after the last civilization,
            // because only the next Add would open one.
            telemetryEvent.EndPayLoad();
        }

        this.AddEvent(telemetryEvent);
    }

    /// <summary>
    /// Records a game start or load. Values are taken from the current save if there is one,
    /// otherwise from the live config, plus player stats from the save's last turn and the current
    /// state of the Orion guardian and Orion star colonization.
    /// </summary>
    public void RegistryClientStartGameTelemetryEvent(Universe universe)
    {
        if (!UseTelemetry())
            return;

        // With no current save, the counters and timestamps below stay at 0, and config stays as
        // the client's live config.
        Savegame savegame = TimelineManager.Get().current;
        ConfigGame config = Client.Get().config;
        int playersCount = 0;
        int aiOpponentsCount = 0;
        long timePlayedInSeconds = 0;
        long firstPlayed = 0;
        long lastPlayed = 0;
        int turnsPlayed = 0;
        int score = 0;
        float population = 0f;
        int colonies = 0;
        float credits = 0f;
        int warfronts = 0;
        int knownRaces = 0;

        RaceType localRace = Client.GetUniverse().GetRaceByKey(universe.localPlayer.raceKey);
        string raceName = Client.GetUniverse().GetRaceByKey(universe.localPlayer.raceKey).Name;

        if (savegame != null)
        {
            config = savegame.config;
            string localRaceKey = savegame.localRaceKey;

            // A key that is not a built-in race is looked up as a custom race and replaced by its
            // stereotypeKey, so GetRaceByKey receives a built-in key.
            if (!SerializedData<RaceType>.Has(localRaceKey))
            {
                CustomRace customRace = savegame.config.GetCustomRace(localRaceKey);

                if (customRace != null)
                {
                    localRaceKey = customRace.stereotypeKey;
                }
            }

            RaceType savedRace = Client.GetUniverse().GetRaceByKey(localRaceKey);
            raceName = savedRace.Name;
            playersCount = savegame.config.GetMajorCivilizationsCount(false);

            // Counts only AI entries whose race type is "MajorCivilization", so other kinds of AI
            // civilization in the config are left out of ai_opponents.
            List<RaceType> aiRaces = savegame.config.civilizations
                .Where(m => m.AI)
                .Select(m => Client.GetUniverse().GetRaceByKey(m.raceKey))
                .Where(m => m.type == "MajorCivilization")
                .ToList();

            aiOpponentsCount = aiRaces.Count;

            if (savegame.lastTurnStats != null)
            {
                // The save stores FILETIME values. Converting them gives DateTime ticks, the same
                // unit as the other timestamps in these events.
                firstPlayed = DateTime.FromFileTime(savegame.firstTimePlayed).Ticks;
                lastPlayed = DateTime.FromFileTime(savegame.lastTimePlayed).Ticks;
                // playTime is taken as seconds. 3725 gives a TimeSpan of 1:02:05, which is 3725
                // seconds again.
                TimeSpan playTime = new TimeSpan(0, 0, 0, savegame.lastTurnStats.playTime);
                timePlayedInSeconds = (long)playTime.TotalSeconds;
                score = savegame.lastTurnStats.score;
                population = savegame.lastTurnStats.population;
                colonies = savegame.lastTurnStats.colonies;
                credits = savegame.lastTurnStats.credits;
                warfronts = savegame.lastTurnStats.warfronts;
                knownRaces = savegame.lastTurnStats.knownRaces;
            }

            turnsPlayed = savegame.lastTurn;
        }

        Telemetry.TelemetryEvent telemetryEvent = CreateTelemetryEvent("StartLoadGame");

        if (telemetryEvent == null)
            return;

        bool debug = false;
        string difficulty = string.Empty;

        if (config.difficulty != null)
        {
            difficulty = config.difficulty;
        }

        // Removes the word and every underscore, so "difficulty_normal" becomes "normal". A null
        // difficulty becomes an empty string first, which avoids calling Replace on null.
        difficulty = difficulty.Replace("difficulty", string.Empty);
        difficulty = difficulty.Replace("_", string.Empty);

        string raceKey = universe.localPlayer.raceKey;

        if (localRace.isCustom)
        {
            raceKey = localRace.stereotype;
        }

        telemetryEvent.Add("player_race_key", raceKey);
        telemetryEvent.Add("is_custom_race", localRace.isCustom);
        telemetryEvent.Add("players", playersCount);
        telemetryEvent.Add("is_debug", debug);
        telemetryEvent.Add("game_id", Client.Get().GetGameID());

        string galaxyType = config.galaxyModel;
        galaxyType = galaxyType.Replace("galaxy", string.Empty);
        galaxyType = galaxyType.Replace("_", string.Empty);

        string galaxyAge = config.galaxyAge;
        galaxyAge = galaxyAge.Replace("galaxy", string.Empty);
        galaxyAge = galaxyAge.Replace("_", string.Empty);

        string galaxySize = config.galaxySize;
        galaxySize = galaxySize.Replace("galaxy", string.Empty);
        galaxySize = galaxySize.Replace("_", string.Empty);
        // Also removes the galaxy type, so with galaxyModel "galaxy_spiral", a size of
        // "galaxy_spiral_large" becomes "spirallarge" and then "large".
        galaxySize = galaxySize.Replace(galaxyType, string.Empty);

        Dictionary<string, string> gameSettings = new Dictionary<string, string>();
        gameSettings.Add("galaxy_type", galaxyType);
        gameSettings.Add("galaxy_age", galaxyAge);
        gameSettings.Add("galaxy_size", galaxySize);
        gameSettings.Add("difficulty", difficulty);
        gameSettings.Add("ai_opponents", aiOpponentsCount.ToString());
        gameSettings.Add("big_bang_seed", config.galaxySeed.ToString());
        telemetryEvent.Add("game_settings", gameSettings);

        telemetryEvent.Add("time_played_in_seconds", timePlayedInSeconds);
        telemetryEvent.Add("first_played", firstPlayed);
        telemetryEvent.Add("last_played", lastPlayed);
        telemetryEvent.Add("turns_played", turnsPlayed);

        Dictionary<string, bool> advancedSettings = new Dictionary<string, bool>();
        advancedSettings.Add("random_events", config.allowRandomEvents);
        advancedSettings.Add("pirates", config.allowPirates);
        advancedSettings.Add("monsters", config.allowMonsters);
        advancedSettings.Add("independent_planets", config.allowIndependentPlanets);
        advancedSettings.Add("ship_design", config.allowShipDesign);
        advancedSettings.Add("show_all_planets", config.showAllPlanets);
        advancedSettings.Add("show_all_anomalies", config.showAnomalies);
        advancedSettings.Add("allow_racial_traits", config.allowPerks);
        advancedSettings.Add("spawn_early_game_planets", config.spawnEarlyGamePlanets);
        telemetryEvent.Add("advanced_settings", advancedSettings);

        Dictionary<string, bool> victoryTypes = new Dictionary<string, bool>();
        victoryTypes.Add("excellence", config.useExcellenceCondition);
        victoryTypes.Add("technological", config.useScientificCondition);
        victoryTypes.Add("economic", config.useEconomicCondition);
        victoryTypes.Add("diplomatic", config.useDiplomaticCondition);
        victoryTypes.Add("antarans", config.useAntaransVictoryCondition);
        telemetryEvent.Add("victory_types", victoryTypes);

        Dictionary<string, string> playerData = new Dictionary<string, string>();
        playerData.Add("race_name", raceName);
        playerData.Add("score", score.ToString());
        playerData.Add("population", population.ToString());
        playerData.Add("colonies", colonies.ToString());
        playerData.Add("credits", credits.ToString());
        playerData.Add("warfronts", warfronts.ToString());
        playerData.Add("known_races", knownRaces.ToString());

        string planetsDiscovered = string.Empty;
        Civilization localCivilization = Client.GetUniverse().GetLocalPlayerCivilization();

        if (localCivilization != null)
        {
            // Counts only known planets that have been explored, recorded as a string. The value
            // stays empty when there is no local civilization.
            int exploredPlanets = localCivilization.GetKnownPlanets().Where(m => m.IsExplored()).Count();
            planetsDiscovered = exploredPlanets.ToString();
        }

        playerData.Add("planets_discovered", planetsDiscovered);
        telemetryEvent.Add("player_data", playerData);

        Dictionary<string, string> orionData = new Dictionary<string, string>();
        bool guardianDefeated = false;
        string guardianDefeatedByRace = "null";
        int guardianDefeatedTurn = -1;
        string guardianDefeatedByAI = "null";

        // Expects exactly one OrionCivilization in the universe. The result is used without a null
        // check.
        OrionCivilization orionCivilization = Client.GetUniverse().Civilizations.FirstOrDefault(m => m.GetType() == typeof(OrionCivilization)) as OrionCivilization;

        if (orionCivilization.IsGuardianKilled())
        {
            Civilization guardianKiller = orionCivilization.GetGuardianKiller();

            if (guardianKiller != null)
            {
                guardianDefeatedByRace = guardianKiller.race.key;

                if (guardianKiller.race.isCustom)
                {
                    guardianDefeatedByRace = guardianKiller.race.stereotype;
                }
            }

            guardianDefeated = true;
            guardianDefeatedTurn = orionCivilization.GetGuardianKilledTurn();

            if (orionCivilization.IsGuardianKilledByAIPlayer())
            {
                guardianDefeatedByAI = "True";
            }
        }

        // Unknown or false values are written as the string "null" rather than "False". Every
        // value in orion_data is a string, so the map has a single value type.
        string guardianDefeatedValue = guardianDefeated ? "True" : "null";
        orionData.Add("orion_guardian_defeated", guardianDefeatedValue);
        orionData.Add("orion_guardian_defeated_by_race", guardianDefeatedByRace);
        string guardianDefeatedTurnValue = guardianDefeatedTurn != -1 ? guardianDefeatedTurn.ToString() : "null";
        orionData.Add("orion_guardian_defeated_turn", guardianDefeatedTurnValue);
        orionData.Add("orion_guardian_defeated_by_ai", guardianDefeatedByAI);

        bool orionPlanetColonized = false;
        string orionPlanetColonizedRace = "null";
        bool orionPlanetColonizedByAI = false;

        // Uses the first civilization that has any colony on a planet whose home star is the Orion
        // star. With none, all three colonization fields stay "null".
        Civilization orionColonizer = Client.GetUniverse().Civilizations.FirstOrDefault(m => m.Colonies.Any(c => c.ColonizedPlanet.homeStar.isOrionStar));

        if (orionColonizer != null)
        {
            orionPlanetColonizedRace = orionColonizer.race.key;

            if (orionColonizer.race.isCustom)
            {
                orionPlanetColonizedRace = orionColonizer.race.stereotype;
            }

            orionPlanetColonized = true;

            if (orionColonizer.player != null)
            {
                orionPlanetColonizedByAI = orionColonizer.IsAIControlled();
            }
        }

        // A false value is written as "null", so the field shows either "True" or "null".
        orionData.Add("orion_planet_colonized", orionPlanetColonized ? orionPlanetColonized.ToString() : "null");
        orionData.Add("orion_planet_colonized_race", orionPlanetColonizedRace);
        orionData.Add("orion_planet_colonized_by_ai_player", orionPlanetColonizedByAI ? orionPlanetColonizedByAI.ToString() : "null");
        telemetryEvent.Add("orion_data", orionData);

        this.AddEvent(telemetryEvent);
    }

    /// <summary>
    /// Records tutorial progress. The match counts as completed when the completion timestamp is
    /// above 0. Elapsed seconds run from the start timestamp to now, both in DateTime ticks.
    /// </summary>
    public void RegistryClientPlayTutorialTelemetryEvent(Universe universe, long onTutorialStartTimeStamp, long onTutorialCompletedTimeStamp)
    {
        if (!UseTelemetry() || universe == null)
            return;

        Telemetry.TelemetryEvent telemetryEvent = CreateTelemetryEvent("PlayTutorial");

        if (telemetryEvent == null)
            return;

        bool debug = false;
        telemetryEvent.Add("is_debug", debug);

        string gameEdition = string.Empty;
        gameEdition = "gog";

        telemetryEvent.Add("external_platform", gameEdition);
        telemetryEvent.Add("platform_account_name", NetworkLayer.Get().GetPlayerName());
        telemetryEvent.Add("platform_account_id", (int)NetworkLayer.Get().GetPlayerID());
        telemetryEvent.Add("client_language", Localization.Get().GetCurrentLanguage().Name);
        telemetryEvent.Add("tutorial_turns_played", universe.turn);

        bool tutorialCompleted = onTutorialCompletedTimeStamp > 0;
        telemetryEvent.Add("tutorial_match_completed", tutorialCompleted);

        long tutorialStartTimestamp = 0;

        if (onTutorialStartTimeStamp != 0)
        {
            tutorialStartTimestamp = onTutorialStartTimeStamp;
        }

        telemetryEvent.Add("tutorial_game_start_timestamp", tutorialStartTimestamp);

        long tutorialCompletedTimestamp = 0;

        if (onTutorialCompletedTimeStamp != 0)
        {
            tutorialCompletedTimestamp = onTutorialCompletedTimeStamp;
        }

        telemetryEvent.Add("tutorial_completed_timestamp", tutorialCompletedTimestamp);
        telemetryEvent.Add("game_id", Client.Get().GetGameID());

        // A start ten minutes before now gives a TimeSpan of 600 seconds. The cast to int drops
        // any fraction.
        long nowTicks = System.DateTime.Now.Ticks;
        DateTime startDate = new DateTime(onTutorialStartTimeStamp);
        DateTime nowDate = new DateTime(nowTicks);
        TimeSpan timePlayed = nowDate - startDate;
        int secondsPlayed = (int)timePlayed.TotalSeconds;
        telemetryEvent.Add("tutorial_time_in_seconds_played", secondsPlayed);

        this.AddEvent(telemetryEvent);
    }

    /// <summary>
    /// Called by the game when a turn completes. It counts the turn toward an automatic flush in
    /// TURN_COUNTER mode and always restarts the turn stopwatch.
    /// </summary>
    public void OnUniverseTurnComplete()
    {
        if (UseTelemetry() && flushMode == Telemetry.FlushMode.TURN_COUNTER)
        {
            this.CheckTurnToFlush();
        }

        this.RunTurnTimeWatch();
    }

    /// <summary>
    /// Requests the external IP page as a coroutine. On an HTTP/1.1 200 OK status, the text between
    /// the first colon and the next "&lt;" is passed to success; any other status calls failure.
    /// </summary>
    private IEnumerator HTTPRequestExternalIP(Action<string> success, Action failure)
    {
        WWW requestExternalIP = new WWW("http://checkip.dyndns.org");

        if (requestExternalIP == null)
            yield return null;

        yield return requestExternalIP;

        string textResponse = string.Empty;

        if (requestExternalIP.responseHeaders.ContainsKey("STATUS") && requestExternalIP.responseHeaders["STATUS"] == "HTTP/1.1 200 OK")
        {
            textResponse = requestExternalIP.text;
            // Keeps what follows the first colon, then cuts at the next "<". A body without "<"
            // makes Substring throw inside the coroutine.
            textResponse = textResponse.Substring(textResponse.IndexOf(":") + 1);
            textResponse = textResponse.Substring(0, textResponse.IndexOf("<"));

            if (success != null)
                success.Invoke(textResponse);
        }

        else
        {
            if (failure != null)
            {
                failure.Invoke();
            }
        }

        yield break;
    }
    #region "TEMP REQUEST"
    /// <summary>
    /// Handlers for HTTPRequestExternalIP. A success goes through SetUserIP, so loginEvent is
    /// updated as well.
    /// </summary>
    private void OnExternalIPSuccess(string externalIP)
    {
        this.SetUserIP(externalIP);
    }

    private void OnExternalIPFailure()
    {
    }

    /// <summary>
    /// General GET coroutine. Yielding the WWW object makes Unity resume it after the download
    /// finishes. A success requires the STATUS header to equal exactly "HTTP/1.1 200 OK"; anything
    /// else, including other success codes, goes to failure.
    /// </summary>
    private IEnumerator HTTPGetRequest(string url, Action<WWW> success, Action<WWW> failure)
    {
        WWW httpGetRequest = new WWW(url);

        if (httpGetRequest == null)
            yield return null;

        yield return httpGetRequest;

        if (httpGetRequest.responseHeaders.ContainsKey("STATUS") && httpGetRequest.responseHeaders["STATUS"] == "HTTP/1.1 200 OK")
        {


            if (success != null)
                success.Invoke(httpGetRequest);
        }

        else
        {
            if (failure != null)
            {
                failure.Invoke(httpGetRequest);
            }
        }

        yield break;
    }
    public bool GameRequestClose()
    {
        return this.gameRequestClose;
    }


    /// <summary>
    /// Creates the stopwatch on first use, then resets and restarts it. The elapsed time therefore
    /// measures time since the last completed turn.
    /// </summary>
    private void RunTurnTimeWatch()
    {
        if (turnTime == null)
        {
            turnTime = new Stopwatch();
            turnTime.Stop();

        }

        turnTime.Reset();
        turnTime.Start();
    }

    /// <summary>
    /// Requires at least one OnUniverseTurnComplete call, which creates turnTime.
    /// </summary>
    public float GetLastEndTurnElpasedInMilliseconds()
    {
        return this.turnTime.ElapsedMilliseconds;
    }

    /// <summary>
    /// 2500 milliseconds gives 2.5 seconds.
    /// </summary>
    public float GetLastEndTurnElpasedInSeconds()
    {
        return this.turnTime.ElapsedMilliseconds / 1000.0f;
    }

    #endregion

    #region CALLBACK-DRAVAZA
    /// <summary>
    /// An ID of 0 or more updates the login event. Only an ID greater than 0 logs a separate
    /// DravazaNetAccountID event. The realm is updated only when it has changed.
    /// </summary>
    private void OnDravazaAccountIDRequest(int bindedDravazaAccountID)
    {
        // The ID is stored even when it is negative, so LogOff and later events see the value
        // reported.
        this.SetUserDravazaAccountID(bindedDravazaAccountID);

        if (this.loginEvent != null && bindedDravazaAccountID >= 0)
        {
            string wgAccountId = bindedDravazaAccountID.ToString();
            // Works only because LogIn added dravaza_id as a string. The string overload changes
            // only string-typed properties.
            this.loginEvent.SetPayloadPropertyValue("dravaza_id", wgAccountId);
        }


        string dravazaRealm = DravazaLogin.Instance.GetRealmURL();

        if (this.loginEvent != null && !string.IsNullOrEmpty(dravazaRealm))
        {

            // Unlike OnDravazaAccountBind, this handler sets the realm only when the value has
            // changed.
            if (dravazaRealm != this.GetUserDravazaAccountRealm())
            {
                this.SetUserDravazaAccountRealm(dravazaRealm);
                this.loginEvent.SetPayloadPropertyValue("dravaza_realm", dravazaRealm);
            }
        }

        // 0 updates the LogIn event but does not record a separate account event.
        if (bindedDravazaAccountID > 0)
        {
            this.RegistryClientGetWGAccountBinded(bindedDravazaAccountID);
        }
    }

    /// <summary>
    /// Same steps as the request handler, except that the realm is always stored and written
    /// whenever loginEvent exists and the realm URL is not empty.
    /// </summary>
    private void OnDravazaAccountBind(int bindedDravazaAccountID)
    {
        this.SetUserDravazaAccountID(bindedDravazaAccountID);

        if (this.loginEvent != null && bindedDravazaAccountID >= 0)
            this.loginEvent.SetPayloadPropertyValue("dravaza_id", bindedDravazaAccountID.ToString());

        string realmURL = DravazaLogin.Instance.GetRealmURL();

        if (this.loginEvent != null && !string.IsNullOrEmpty(realmURL))
        {
            this.SetUserDravazaAccountRealm(realmURL);
            this.loginEvent.SetPayloadPropertyValue("dravaza_realm", realmURL);
        }

        if (bindedDravazaAccountID > 0)
        {
            this.RegistryClientGetWGAccountBinded(bindedDravazaAccountID);
        }
    }
    #endregion
    /// <summary>
    /// Replaces the ip_address entry in the LogIn event's JSON header when a real IP arrives. The
    /// value "unknown" and empty values are ignored. The Avro header is built separately by
    /// CreateHeader from userIP, which SetUserIP has already updated.
    /// </summary>
    private void OnExternalIPRequest(string externalIP)
    {
        if (this.loginEvent != null && !string.IsNullOrEmpty(externalIP))
        {
            if (externalIP != "unknown")
            {
                this.loginEvent.RemoveExternalIPFieldFromHeader();
                this.loginEvent.SetExternalIPHeader(externalIP);
            }
        }
    }

    /// <summary>
    /// The three location handlers change LogIn only when they receive a non-empty value, so a
    /// provider that sends no value keeps the current field.
    /// </summary>
    private void OnUserCountryCodeRequest(string userCountryCode)
    {
        if (this.loginEvent != null && !string.IsNullOrEmpty(userCountryCode))
            this.loginEvent.SetPayloadPropertyValue("country_code", userCountryCode);
    }

    private void OnUserCountryNameRequest(string userCountryName)
    {
        if (this.loginEvent != null && !string.IsNullOrEmpty(userCountryName))
            this.loginEvent.SetPayloadPropertyValue("country_name", userCountryName);
    }

    private void OnUserRegionCodeRequest(string userRegionCode)
    {
        if (this.loginEvent != null && !string.IsNullOrEmpty(userRegionCode))
            this.loginEvent.SetPayloadPropertyValue("region_code", userRegionCode);
    }



    /// <summary>
    /// Returns a map with every key present. Each value starts as "null" and is replaced once its
    /// query succeeds. An exception stops the queries, and the keys not yet reached keep "null".
    /// </summary>
    public Dictionary<string, string> GetSystemSpecifications()
    {
        Dictionary<string, string> specifications = new Dictionary<string, string>();

        // Filling every key first means the map always has the same keys, whatever fails below.
        specifications.Add("operating_system", "null");
        specifications.Add("operating_system_bit", "null");

        specifications.Add("cpu_logical_cores_number", "null");
        specifications.Add("cpu_type", "null");
        specifications.Add("cpu_vendor", "null");
        specifications.Add("cpu_model", "null");
        specifications.Add("cpu_frequency", "null");

        specifications.Add("gpu_device_vendor", "null");
        specifications.Add("gpu_device_id", "null");
        specifications.Add("gpu_device_name", "null");
        specifications.Add("gpu_device_type", "null");
        specifications.Add("gpu_device_version", "null");
        specifications.Add("gpu_memory_size_in_megabytes", "null");
        specifications.Add("gpu_multi_threaded", "null");
        specifications.Add("gpu_shader_level", "null");

        specifications.Add("system_memory_size_in_megabytes", "null");


        specifications.Add("screen_current_resolution", "null");


        try
        {
            string operatingSystem = SystemInfo.operatingSystem;

            if (!string.IsNullOrEmpty(operatingSystem))
            {
                specifications["operating_system"] = operatingSystem;

                string operating_system_bit = "null";


                if (operatingSystem.Contains("bit"))
                {
                    // Takes the text from two characters before "bit". For an OS string ending in
                    // "64bit", this gives "64bit" and then "64". If "bit" sits within the first
                    // two characters, Substring throws and the catch leaves the remaining keys at
                    // "null".
                    operating_system_bit = operatingSystem.Substring(operatingSystem.IndexOf("bit") - 2);
                    operating_system_bit = operating_system_bit.Replace("bit", string.Empty);
                }



                specifications["operating_system_bit"] = operating_system_bit;
            }

            string processorCount = SystemInfo.processorCount.ToString();

            if (!string.IsNullOrEmpty(processorCount))
            {
                specifications["cpu_logical_cores_number"] = SystemInfo.processorCount.ToString();
            }


            string processorType = SystemInfo.processorType;

            if (!string.IsNullOrEmpty(processorType))
            {
                specifications["cpu_type"] = processorType;


                string cpu_frequency = processorType.Replace("(R)", string.Empty);
                // The (TM) marks are removed from the processor string. For "Vendor(R) Name(TM) X
                // CPU @ 3.40GHz", this gives "Vendor(R) Name X CPU @ 3.40GHz".
                cpu_frequency = processorType.Replace("(TM)", string.Empty);

                string cpu_model = cpu_frequency;

                // In the example, the text after the last "@", trimmed, gives a frequency of
                // "3.40GHz". Without "@", the whole cleaned string stays in cpu_frequency.
                if (cpu_frequency.Contains("@"))
                {
                    cpu_frequency = cpu_frequency.Substring(cpu_frequency.LastIndexOf("@"));
                    cpu_frequency = cpu_frequency.Replace("@", string.Empty);
                    cpu_frequency = cpu_frequency.Trim();
                }

                // Removes the frequency and "@" from the model text. In the example, the text
                // after the last "(R)", without "(R)" and "CPU" and trimmed, is "Name X". Without
                // "@", model equals the frequency string, so it becomes empty.
                cpu_model = cpu_model.Replace(cpu_frequency, string.Empty);
                cpu_model = cpu_model.Replace("@", string.Empty);

                if (cpu_model.Contains("(R)"))
                {
                    cpu_model = cpu_model.Substring(cpu_model.LastIndexOf("(R)"));
                    cpu_model = cpu_model.Replace("(R)", string.Empty);
                    cpu_model = cpu_model.Replace("CPU", string.Empty);
                    cpu_model = cpu_model.Trim();
                }


                string cpu_vendor = "null";

                if (processorType.Contains("(R)"))
                {
                    // Everything before the first "(R)" is the vendor, "Vendor" in the example.
                    // Without "(R)", the vendor stays "null".
                    cpu_vendor = processorType.Remove(processorType.IndexOf("(R)"));
                    cpu_vendor = cpu_vendor.Trim();
                }




                specifications["cpu_vendor"] = cpu_vendor;
                specifications["cpu_model"] = cpu_model;
                specifications["cpu_frequency"] = cpu_frequency;
            }

            string graphicsDeviceVendor = SystemInfo.graphicsDeviceVendor;

            if (!string.IsNullOrEmpty(graphicsDeviceVendor))
            {
                specifications["gpu_device_vendor"] = graphicsDeviceVendor;
            }

            string graphicsDeviceID = SystemInfo.graphicsDeviceID.ToString();

            if (!string.IsNullOrEmpty(graphicsDeviceID))
            {
                specifications["gpu_device_id"] = graphicsDeviceID;
            }

            string graphicsDeviceName = SystemInfo.graphicsDeviceName;

            if (!string.IsNullOrEmpty(graphicsDeviceName))
            {
                specifications["gpu_device_name"] = graphicsDeviceName;
            }


            string graphicsDeviceType = SystemInfo.graphicsDeviceType.ToString();

            if (!string.IsNullOrEmpty(graphicsDeviceType))
            {
                specifications["gpu_device_type"] = graphicsDeviceType;
            }



            string graphicsDeviceVersion = SystemInfo.graphicsDeviceVersion;

            if (!string.IsNullOrEmpty(graphicsDeviceVersion))
            {
                specifications["gpu_device_version"] = graphicsDeviceVersion;
            }

            // Unity reports graphics memory in megabytes, as the key name says.
            string graphicsMemorySize = SystemInfo.graphicsMemorySize.ToString(); //in MB

            if (!string.IsNullOrEmpty(graphicsMemorySize))
            {
                specifications["gpu_memory_size_in_megabytes"] = graphicsMemorySize;
            }

            string graphicsMultiThreaded = SystemInfo.graphicsMultiThreaded.ToString();

            if (!string.IsNullOrEmpty(graphicsMultiThreaded))
            {
                specifications["gpu_multi_threaded"] = graphicsMultiThreaded;
            }

            string graphicsShaderLevel = SystemInfo.graphicsShaderLevel.ToString();

            if (!string.IsNullOrEmpty(graphicsShaderLevel))
            {
                specifications["gpu_shader_level"] = graphicsShaderLevel;
            }



            // Also in megabytes.
            string systemMemory = SystemInfo.systemMemorySize.ToString(); //in MB

            if (!string.IsNullOrEmpty(systemMemory))
            {
                specifications["system_memory_size_in_megabytes"] = systemMemory;
            }

            string screenCurrentResolution = Screen.currentResolution.ToString();

            if (!string.IsNullOrEmpty(screenCurrentResolution))
            {
                specifications["screen_current_resolution"] = screenCurrentResolution;
            }
        }

        catch (UnauthorizedAccessException authorizedException)
        {
            Client.LogError("[Telemetry] catch Exception: AddSystemSpecifications() -> [UnauthorizedAccessException]: " + authorizedException);
        }

        catch (DriveNotFoundException driveNotFoundException)
        {
            Client.LogError("[Telemetry] catch Exception: AddSystemSpecifications() -> [DriveNotFoundException]: " + driveNotFoundException);
        }

        catch (IOException ioException)
        {
            Client.LogError("[Telemetry] catch Exception: AddSystemSpecifications() -> [IOException]: " + ioException);
        }

        catch (Exception ex)
        {
            Client.LogError("[Telemetry] catch Exception: AddSystemSpecifications() -> [Exception]: " + ex);
        }

        return specifications;
    }

    /// <summary>
    /// Logs the specifications. Each pass appends a "[{0}] = [{1}]" template to the log and formats
    /// it right away with that pair.
    /// </summary>
    private void ShowSystemSpecifications()
    {
        var system_spec = this.GetSystemSpecifications();

        string log = "[Telemetry] System Specifications:\n";

        foreach (var pair in system_spec)
        {
            log += "[{0}] = [{1}] \n";
            log = StringEnrichment.Format(log, pair.Key, pair.Value);
        }

        Client.Log(log);
    }


    /// <summary>
    /// Does nothing unless useTelemetryFrontend is set. Otherwise it dispatches localized title and
    /// text through the static message sink for a listener to show. AmazonRequestSent.Update or
    /// Flush closes it when the callback runs.
    /// </summary>
    private void ShowWaitingPopup()
    {

        if(!this.useTelemetryFrontend)
            return;
         
        string popupTitle = Localization.Get().GetText("FE_TELEMETRY_SEND_EVENTS_WAIT_TITLE").ToUpper();
     

        string popupMessage = Localization.Get().GetText("FE_TELEMETRY_SEND_EVENTS_WAIT_DESCRIPTION");

        Telemetry.messages.Dispatch(new MessageTelemetryFrontendShowPopup(popupTitle, popupMessage));

    }

    private void CloseWaitingPopup()
    {
        if (!this.useTelemetryFrontend)
            return;

        Telemetry.messages.Dispatch(new MessageTelemetryFrontendClosePopup());
    }
    #endregion

    /// <summary>
    /// Message sent through Messages to ask the frontend to show the wait popup with a given title
    /// and text.
    /// </summary>
    public class MessageTelemetryFrontendShowPopup : Message
    {
        private string popupTitle = string.Empty;
        private string popupMessage = string.Empty;

        public MessageTelemetryFrontendShowPopup(string popupTitle, string popupMessage)
        {
            // identifier is set from ToString().
            this.identifier = this.ToString();
            this.popupTitle = popupTitle;
            this.popupMessage = popupMessage;
        }

        public string GetPopupTitle()
        {
            return this.popupTitle;
        }

        public string GetPopupMessage()
        {
            return this.popupMessage;
        }
    }

    /// <summary>
    /// Message sent through Messages to ask the frontend to close the wait popup.
    /// </summary>
    public class MessageTelemetryFrontendClosePopup : Message
    {
        public MessageTelemetryFrontendClosePopup()
        {
            this.identifier = this.ToString();
        }
    }

    /// <summary>
    /// One payload of an event as raw JSON. Its fields array holds one single-property object per
    /// value, such as {"players": 4}, not Avro field definitions. ParseToAvroSchema later derives
    /// the types from these values.
    /// </summary>
    private class TelemetryPayload
    {
        private JObject jobject;
        private JArray fieldsArray;
        private string eventName = string.Empty;

        public TelemetryPayload(string eventName)
        {
            jobject = JObject.Parse(PayloadSchema);
            this.eventName = eventName;
            // Names the payload record eventName_payload, the name ParseToAvroSchema copies into
            // the schema.
            jobject["type"]["name"] = eventName + "_payload";
            fieldsArray = jobject["type"]["fields"] as JArray;
        }

        #region General
        public string GetEventName()
        {
            return eventName;
        }
        public JObject GetJObject()
        {
            return jobject;
        }
        #endregion

        #region ADD_DATA
        /// <summary>
        /// The value becomes a JSON token of its own type, so an int and a long both become Integer
        /// tokens. TelemetryEvent records which one was meant in integerPropertyTypeHelper.
        /// </summary>
        public void Add(string name, object value)
        {
            object val = value;
            fieldsArray.Add(new JObject(new JProperty(name, val)));
        }

        /// <summary>
        /// Turns the dictionary into a nested JSON object. {"colonies": 3} under the name "stats"
        /// becomes {"stats": {"colonies": 3}}, which ParseToAvroSchema turns into an Avro map
        /// field.
        /// </summary>
        private JObject CreateMap<T>(string name, Dictionary<string, T> map)
        {
            JObject jsonMap = new JObject();
            string[] mapKeys = map.Keys.ToArray();
            T[] mapValues = map.Values.ToArray();

            for (int i = 0; i < mapKeys.Count(); i++)
            {
                jsonMap.Add(new JProperty(mapKeys[i], mapValues[i]));
            }

            JObject record = new JObject(new JProperty(name, jsonMap));

            return record;
        }

        private void AddMap<T>(string name, Dictionary<string, T> map)
        {
            var result = this.CreateMap<T>(name, map);
            fieldsArray.Add(result);
        }

        public void Add(string name, Dictionary<string, int> map)
        {
            this.AddMap(name, map);

        }

        public void Add(string name, Dictionary<string, string> map)
        {
            this.AddMap(name, map);
        }

        public void Add(string name, Dictionary<string, long> map)
        {
            this.AddMap(name, map);

        }

        public void Add(string name, Dictionary<string, bool> map)
        {
            this.AddMap(name, map);
        }

        public void Add(string name, Dictionary<string, object> map)
        {
            this.AddMap(name, map);

        }
        #endregion
    }

    #region TELEMETRY-EVENTCLASS
    /// <summary>
    /// Holds an event as JSON shaped like BaseSchema. fields[0] is the header with values, and
    /// fields[1] onward are payloads. ParseToAvroSchema turns this JSON into an Avro schema, and
    /// ToGenericRecord turns it into one record per payload.
    /// </summary>
    public class TelemetryEvent
    {
        private string eventName = string.Empty;
        JObject jobject;
        JArray fieldsArray;
        private Telemetry.TelemetryPayload currentPayload;
        /// <summary>
        /// Maps JSON token type names to Avro type names. "Integer" stays as a key because
        /// GetValueType passes it through when no name is registered, and it maps to int.
        /// </summary>
        private Dictionary<string, string> parserTypeMap = new Dictionary<string, string>() { { "Integer", "int" }, { "String", "string" }, { "Int64", "long" }, { "Boolean", "boolean" },{"Object","map"} };
        /// <summary>
        /// Records whether each integer field name was added as int ("Integer") or long ("Int64").
        /// JSON cannot tell them apart, and the Avro type depends on it. Only the first
        /// registration of a name counts.
        /// </summary>
        private Dictionary<string, string> integerPropertyTypeHelper = new Dictionary<string, string>();
        /// <summary>
        /// Set by EndPayLoad. The next Add then opens a new payload, so one event can hold several
        /// payloads.
        /// </summary>
        private bool payloadEnded;
        /// <summary>
        /// The number of payloads, which equals the number of records ToGenericRecord will produce.
        /// </summary>
        private int payloadChilds;

        #region CONSTRUCTOR


        /// <summary>
        /// Private, so events are built through Create. It changes each header entry from a {name,
        /// type} pair to a single {name: value} object and then writes the values by index. This
        /// requires Telemetry.instance to exist, and it opens the first payload.
        /// </summary>
        private TelemetryEvent(string eventName)
        {
            this.eventName = eventName;

            jobject = JObject.Parse(BaseSchema);
            jobject["name"] = eventName;
            jobject["fields"][0]["type"]["name"] = eventName + "_header";


            fieldsArray = jobject["fields"] as JArray;
            JArray headerFieldArray = jobject["fields"][0]["type"]["fields"] as JArray;

            var arrayType = headerFieldArray.Children<JObject>().ToArray();

            List<KeyValuePair<string, string>> valuesPair = new List<KeyValuePair<string, string>>();

            for (int i = 0; i < arrayType.Length; i++)
            {
                var properties = arrayType[i].Properties().ToArray();
                string name = (string)properties[0].Value;
                string type = (string)properties[1].Value;
                valuesPair.Add(new KeyValuePair<string, string>(name, type));
            }

            // The header array is emptied and rebuilt in the same order. Index 0 is event_type and
            // index 5 is session_id, matching the assignments below.
            headerFieldArray.RemoveAll();

            for (int i = 0; i < valuesPair.Count; i++)
            {
                headerFieldArray.Add(new JObject(new JProperty(valuesPair[i].Key, valuesPair[i].Value)));
            }

            headerFieldArray[0]["event_type"] = eventName;
            // Throws NullReferenceException if Telemetry.Instance has never been accessed. Create
            // catches it and returns null.
            headerFieldArray[1]["timestamp"] = Telemetry.instance.GetCurrentDataTimeTicks();
            headerFieldArray[2]["player_id"] = Telemetry.instance.GetNetworkPlayerIDString();
            headerFieldArray[3]["client_version"] = Telemetry.instance.GetClientVersion();
            headerFieldArray[4]["ip_address"] = Telemetry.instance.GetUserIP();
            headerFieldArray[5]["session_id"] = Telemetry.instance.GetSessionID();

            this.AddPayLoad(new TelemetryPayload(eventName));
        }
        #endregion
        #region UPDATE-EXTERNAL-IP-FIELD

        /// <summary>
        /// Adds a new ip_address entry at the end of the JSON header. It is called right after
        /// RemoveExternalIPFieldFromHeader removes index 4, the original position of ip_address.
        /// </summary>
        public void SetExternalIPHeader(string externalIP)
        {
            JArray headerFieldArray = jobject["fields"][0]["type"]["fields"] as JArray;
            headerFieldArray.Add(new JObject(new JProperty("ip_address", externalIP)));
        }

        public void RemoveExternalIPFieldFromHeader()
        {
            JArray headerFieldArray = jobject["fields"][0]["type"]["fields"] as JArray;
            headerFieldArray[4].Remove();
        }
        #endregion

        #region ADD-REMOVE PAYLOAD
        /// <summary>
        /// Appends the payload to fields after the header, counts it, makes it the target for the
        /// following Add calls and reopens the event for adding.
        /// </summary>
        private void AddPayLoad(TelemetryPayload telemetryPayLoad)
        {
            this.payloadEnded = false;
            fieldsArray.Add(telemetryPayLoad.GetJObject());
            payloadChilds++;
            currentPayload = telemetryPayLoad;
        }
        #endregion

        #region GET-PAYLOAD-VALUES
        public string GetEventName()
        {
            return eventName;
        }

        /// <summary>
        /// Collects the properties of every payload, so a named update reaches all payloads.
        /// </summary>
        private IEnumerable<JProperty> GetAllPayloadProperties()
        {
            List<JProperty> props = new List<JProperty>();

            for (int i = 0; i < this.payloadChilds; i++)
            {
                props.AddRange(this.GetPayloadProperties(i));
            }

            return props;
        }

        /// <summary>
        /// Finds every payload property with this name whose current JSON value is a string, and
        /// replaces the value. A property stored as a number or boolean is left unchanged. The int
        /// and long overloads below work the same way for integer values.
        /// </summary>
        public void SetPayloadPropertyValue(string propertyName, string propertyValue)
        {
            JTokenType desiredType = JTokenType.String;

            var search = this.GetAllPayloadProperties().Where(m => (m.Name == propertyName) && (desiredType == m.Value.Type)).ToArray();

            for (int i = 0; i < search.Length; i++)
            {
                search[i].Value = propertyValue;
            }

        }

        public void SetPayloadPropertyValue(string propertyName, int propertyValue)
        {
            JTokenType desiredType = JTokenType.Integer;

            var search = this.GetAllPayloadProperties().Where(m => (m.Name == propertyName) && (desiredType == m.Value.Type)).ToArray();

            for (int i = 0; i < search.Length; i++)
            {
                search[i].Value = propertyValue;
            }

        }

        public void SetPayloadPropertyValue(string propertyName, long propertyValue)
        {
            JTokenType desiredType = JTokenType.Integer;

            var search = this.GetAllPayloadProperties().Where(m => (m.Name == propertyName) && (desiredType == m.Value.Type)).ToArray();

            for (int i = 0; i < search.Length; i++)
            {
                search[i].Value = propertyValue;
            }

        }

        /// <summary>
        /// Payload i sits at fields[i + 1] because fields[0] is the header. The result is every
        /// {name: value} property of that payload.
        /// </summary>
        private IEnumerable<JProperty> GetPayloadProperties(int payLoadChildIndex)
        {
            return jobject["fields"][payLoadChildIndex + 1]["type"]["fields"]

                .Children().Cast<JObject>().Properties();
        }
        #endregion

        #region AVRO-SCHEMA-PARSE
        /// <summary>
        /// Returns the Avro type name of a JSON value. An integer is checked in
        /// integerPropertyTypeHelper by its property name, so "turns_played" added as int gives
        /// "int" and a field added as long gives "long". An unmapped token type, such as Float, is
        /// logged and gives an empty string.
        /// </summary>
        private string GetValueType(JToken value)
        {
            string mainType = value.Type.ToString();

            if (mainType == "Integer")
            {
                string propertyName = (value.Parent as JProperty).Name;

                if (this.integerPropertyTypeHelper.ContainsKey(propertyName))
                {
                    mainType = this.integerPropertyTypeHelper[propertyName];
                }
            }

            if (this.parserTypeMap.ContainsKey(mainType))
            {
                mainType = this.parserTypeMap[mainType];
            }

            else
            {
                Client.LogError("[TelemetryPayload] can not accept Value Type: " + mainType);
                return string.Empty;
            }

            return mainType;
        }
        #endregion

        #region TELEMETRYEVENT-EVENT-CREATE
        /// <summary>
        /// Returns null when telemetry is off or construction throws, for example when
        /// Telemetry.instance is not set yet. Callers therefore check for null before use.
        /// </summary>
        public static Telemetry.TelemetryEvent Create(string eventName)
        {
            if (!UseTelemetry())
            {
                Client.UCPDebugLog("Discarding TelemetryEvent::Create::" + eventName, "TelemetryEvent");
                return null;
            }

            try
            {
                Telemetry.TelemetryEvent telemetryEvent = new Telemetry.TelemetryEvent(eventName);
                return telemetryEvent;
            }

            catch (Exception exeption)
            {
                string log = "[Telemetry] Exception at Create TelemetryEvent {0}.";
                log = string.Format(log, eventName);

                Client.LogError(log);
                Client.LogException(exeption);
                return null;
            }
        }
        #endregion

        #region TELEMETRYEVENT-EVENT-ADD
        #region OVERRIDE-VALUES
        /// <summary>
        /// Adding to an ended event opens a new payload first, so each call writes into the current
        /// payload.
        /// </summary>
        public void Add(string name, int value)
        {

            if (this.payloadEnded)
            {
                this.AddPayLoad(new TelemetryPayload(eventName));
            }

            currentPayload.Add(name, value);


            // Only the first type registered for a name counts. If the same name is later added
            // with Add(string, long), it still maps to int.
            if (!this.integerPropertyTypeHelper.ContainsKey(name))
            {
                this.integerPropertyTypeHelper.Add(name, "Integer");
            }




        }

        public void Add(string name, string value)
        {

            // A null string is replaced with the literal "string" and a warning is logged. The
            // field stays a valid Avro string instead of becoming a JSON null, which has no type
            // in parserTypeMap.
            if (value == null)
            {
                string log = "[Telemetry] Can not add null [string]. Please check it. add string as default!";

                if (name != null)
                {
                    log = "[Telemetry] Can not add null [string] with name: [{0}] Please check it. add string as default!";
                    log = StringEnrichment.Format(log, name);
                }

                Client.LogWarning(log);
                value = "string";
            }

            if (this.payloadEnded)
            {
                this.AddPayLoad(new TelemetryPayload(eventName));
            }

            currentPayload.Add(name, value);
        }

        /// <summary>
        /// Same as the int overload, except it registers the name as Int64, so the schema gives it
        /// the Avro type long.
        /// </summary>
        public void Add(string name, long value)
        {
            if (this.payloadEnded)
            {
                this.AddPayLoad(new TelemetryPayload(eventName));
            }

            currentPayload.Add(name, value);

            if (!this.integerPropertyTypeHelper.ContainsKey(name))
            {
                this.integerPropertyTypeHelper.Add(name, "Int64");
            }
        }

        public void Add(string name, bool value)
        {
            if (this.payloadEnded)
            {
                this.AddPayLoad(new TelemetryPayload(eventName));
            }

            currentPayload.Add(name, value);
        }
        #endregion

        #region ADD-COLLECTIONS
        public void Add(string name, Dictionary<string, int> map)
        {
            if (map == null)
            {
                string log = "[Telemetry] Can not add null [Dictionary<string, int>]. Please check it. Add Empty [Dictionary<string, int>] as Default!";

                if (name != null)
                {
                    log = "[Telemetry] Can not add null [Dictionary<string, int>] with name: [{0}]. Please check it. Add Empty [Dictionary<string, int>] as Default!";
                    log = StringEnrichment.Format(log, name);
                }

                Client.LogWarning(log);
                map = new Dictionary<string, int>();
            }

            // An empty map gets one placeholder entry. ParseToAvroSchema reads the first entry to
            // choose the Avro map value type, and with no entry the type would be empty.
            if (map.Count() == 0)
            {
                int val = 0;
                map.Add("name", val);
            }

            if (this.payloadEnded)
            {
                this.AddPayLoad(new TelemetryPayload(eventName));
            }

            currentPayload.Add(name, map);
        }

        public void Add(string name, Dictionary<string, string> map)
        {
            if (map == null)
            {
                string log = "[Telemetry] Can not add null [Dictionary<string, string>]. Please check it. Add Empty [Dictionary<string, string>] as Default!";

                if (name != null)
                {
                    log = "[Telemetry] Can not add null [Dictionary<string, string>] with name: [{0}]. Add Empty [Dictionary<string, string>] as Default!";
                    log = StringEnrichment.Format(log, name);
                }

                Client.LogWarning(log);
                map = new Dictionary<string, string>();
            }

            // An empty string map gets the placeholder entry "empty" with the value "string", for
            // the same value-type reason as the int map.
            if (map.Count() == 0)
            {
                string val = "string";
                map.Add("empty", val);
            }


            else
            {
                string[] keysArray = map.Keys.ToArray();

                for (int i = 0; i < keysArray.Length; i++)
                {
                    if (keysArray[i] == null)
                    {
                        string log = "[Telemetry] Finded null string on [Dictionary<string, string>] with name: [{0}] in key index: {1}. Add string as Default!";
                        log = StringEnrichment.Format(log, name, i.ToString());
                        Client.LogWarning(log);
                        keysArray[i] = "string";
                    }
                }


            }



            if (this.payloadEnded)
            {
                this.AddPayLoad(new TelemetryPayload(eventName));
            }

            currentPayload.Add(name, map);
        }

        public void Add(string name, Dictionary<string, bool> map)
        {
            if (map == null)
            {
                string log = "[Telemetry] Can not add null [Dictionary<string, bool>]. Please check it. Add Empty [Dictionary<string, bool>] as Default!";

                if (name != null)
                {
                    log = "[Telemetry] Can not add null [Dictionary<string, bool>] with name: [{0}]. Add Empty [Dictionary<string, bool>] as Default!";
                    log = StringEnrichment.Format(log, name);
                }

                Client.LogWarning(log);
                map = new Dictionary<string, bool>();
            }

            // An empty bool map gets a false placeholder, so the schema can still read boolean as
            // its value type.
            if (map.Count() == 0)
            {
                bool val = false;
                map.Add("name", val);
            }


            if (this.payloadEnded)
            {
                this.AddPayLoad(new TelemetryPayload(eventName));
            }

            currentPayload.Add(name, map);
        }
        #endregion
        #endregion

        #region TELEMETRY-PAYLOAD
        /// <summary>
        /// Closes the current payload. The next Add on this event starts a new payload, as the
        /// EndGame loop does for each civilization.
        /// </summary>
        public void EndPayLoad()
        {
            this.payloadEnded = true;
        }
        #endregion

        #region PARSE
        /// <summary>
        /// Builds the Avro schema JSON from scratch. The base and payload templates are parsed
        /// again, the record, header and payload names are copied in, and one typed field is added
        /// for each value in the first payload. Later payloads are not read, so they must hold the
        /// same fields with the same types.
        /// </summary>
        public string ParseToAvroSchema()
        {
            JObject result = JObject.Parse(BaseSchema);

            JObject base_payloadSchema = JObject.Parse(PayloadSchema);
            JArray arrayFields = result["fields"] as JArray;

            string tempName = (string)this.jobject["name"];

            result["name"] = tempName;

            string tempHeaderName = (string)this.jobject["fields"][0]["type"]["name"];

            result["fields"][0]["type"]["name"] = tempHeaderName;

            // The payload record is named from fields[1], the first payload, so all records of the
            // event share that one name.
            string payloadType = (string)this.jobject["fields"][1]["type"]["name"];

            base_payloadSchema["type"]["name"] = payloadType;

            arrayFields.Add(base_payloadSchema);

            // The first object in the JSON whose name is "payload" is fields[1], the first
            // payload, even when the event has several.
            JObject payloadObject = this.jobject.Descendants()
                                                 .Where(m => m.Type == JTokenType.Object && m["name"] != null && (string)m["name"] == "payload")
                                                 .FirstOrDefault() as JObject;

            JArray basePayloadArrayFields = payloadObject["type"]["fields"] as JArray;
            JArray arrayOnlyPayload = base_payloadSchema["type"]["fields"] as JArray;

            var list = basePayloadArrayFields.Children().Cast<JObject>().ToList();

            for (int i = 0; i < list.Count(); i++)
            {
                var fieldProperties = list[i].Properties().ToList();

                for (int j = 0; j < fieldProperties.Count(); j++)
                {

                    var valueType = fieldProperties[j].Value.Type;
                    string newType = GetValueType(fieldProperties[j].Value);

                    // A plain value becomes {"name": field, "type": t}. For example {"players":
                    // 4}, registered as int, becomes {"name":"players","type":"int"}.
                    if (valueType != JTokenType.Object)
                    {
                        JObject payloadType2 = new JObject();
                        payloadType2.Add("name", fieldProperties[j].Name);
                        payloadType2.Add("type", newType);
                        arrayOnlyPayload.Add(payloadType2);
                    }

                    else
                    {
                        string payload_name = string.Empty;
                        string payload_value = string.Empty;

                        JObject innerJObject = fieldProperties[j].Value as JObject;

                        // For a map, the first entry decides the value type, which is why Add puts
                        // a placeholder into empty maps. newType is "map" here because an Object
                        // token maps to "map".
                        JProperty firstPayloadPropertie = innerJObject.Properties().FirstOrDefault();

                        if (firstPayloadPropertie != null)
                        {
                            payload_value = this.GetValueType(firstPayloadPropertie.Value);
                            payload_name = newType;
                        }

                        // For example, {"stats": {"colonies": 3}} becomes
                        // {"name":"stats","type":{"type":"map","values":"int"}}.
                        JObject finalType = new JObject();
                        finalType.Add("type", payload_name);
                        finalType.Add("values", payload_value);


                        JObject mapType = new JObject();
                        mapType.Add("name", fieldProperties[j].Name);
                        mapType.Add("type", finalType);

                        arrayOnlyPayload.Add(mapType);
                    }
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Parses the generated JSON with Avro's Schema.Parse, which throws if the JSON is not a
        /// valid schema. It is called once per group in CacheEvent and once per event in
        /// ToGenericRecord.
        /// </summary>
        public Schema GetSchema()
        {
            string schemaJson = this.ParseToAvroSchema();
            Schema schema = Schema.Parse(schemaJson);

            return schema;

        }

        public RecordSchema GetRecordSchema()
        {
            return this.GetSchema() as RecordSchema;
        }

        /// <summary>
        /// Returns one GenericRecord per payload. Each record gets a header from CreateHeader at
        /// call time and a payload record built from that payload's JSON values. The values are
        /// converted to int, long, bool, string or a typed dictionary, following the same type
        /// rules as the schema.
        /// </summary>
        public GenericRecord[] ToGenericRecord()
        {
            RecordSchema recordSchema = GetRecordSchema();

            // This record is used only to look up the payload field's schema in the loop below.
            GenericRecord record = new GenericRecord(recordSchema);

            GenericRecord[] genericRecords = new GenericRecord[this.payloadChilds];

            for (int i = 0; i < genericRecords.Length; i++)
            {
                genericRecords[i] = new GenericRecord(recordSchema);
                genericRecords[i].Add("header", Telemetry.instance.CreateHeader(genericRecords[i], this.GetEventName()));
            }

            for (int j = 0; j < payloadChilds; j++)
            {
                Field payloadField = record.Schema["payload"];
                var recordSchemaPayloadField = payloadField.Schema as RecordSchema;
                var recordPayload = new GenericRecord(recordSchemaPayloadField);

                var listProperties = this.GetPayloadProperties(j).ToList<JProperty>();

                for (int i = 0; i < listProperties.Count(); i++)
                {
                    JTokenType valueType = listProperties[i].Value.Type;
                    object valueAvro = null;

                    switch (valueType)
                    {
                        case JTokenType.String:
                            {
                                valueAvro = (string)(listProperties[i].Value);
                                break;
                            }

                        // An integer becomes an int or a long depending on the type registered for
                        // its name. Any other type leaves valueAvro null.
                        case JTokenType.Integer:
                            {
                                string value = GetValueType(listProperties[i].Value);

                                if (value == "int")
                                {
                                    valueAvro = (int)listProperties[i].Value;
                                }

                                else if (value == "long")
                                {
                                    try
                                    {
                                        valueAvro = (long)listProperties[i].Value;
                                    }

                                    catch (InvalidCastException exception)
                                    {
                                        string log = "[Telemetry] InvalidCastException on ToGenericRecord() on try to cast a propertie value (JSON) to long value(C#)";

                                        if (listProperties[i].Value != null)
                                        {
                                            log = "[Telemetry] InvalidCastException on ToGenericRecord() on try to cast a propertie value (JSON): {0} to long value(C#)";
                                            log = string.Format(log, (string)listProperties[i].Value);
                                        }

                                        Client.LogError(log);
                                        Client.LogException(exception);
                                    }

                                    catch (Exception ex)
                                    {
                                        Client.LogException(ex);
                                    }

                                }

                                break;
                            }

                        case JTokenType.Boolean:
                            {
                                valueAvro = (bool)listProperties[i].Value;
                                break;
                            }

                        // For a map, the last entry decides the value type, while the schema uses
                        // the first entry. The JSON object is then deserialized into a dictionary
                        // of that type.
                        case JTokenType.Object:
                            {
                                JObject innerPayload = (listProperties[i].Value as JObject);
                                JProperty property = innerPayload.Properties().LastOrDefault();

                                string type = string.Empty;
                                if (property != null)
                                {
                                    string stringType = property.Value.Type.ToString();

                                    if (stringType == "Integer")
                                    {
                                        string propertyName = (property.Value.Parent as JProperty).Name;

                                        if (this.integerPropertyTypeHelper.ContainsKey(propertyName))
                                        {
                                            stringType = this.integerPropertyTypeHelper[propertyName];
                                        }
                                    }

                                    type = this.parserTypeMap[stringType];

                                    if (type == "int")
                                    {
                                        Dictionary<string, int> stats = JsonConvert.DeserializeObject<Dictionary<string, int>>(innerPayload.ToString());
                                        valueAvro = stats;
                                    }

                                    else if (type == "string")
                                    {
                                        Dictionary<string, string> stats = JsonConvert.DeserializeObject<Dictionary<string, string>>(innerPayload.ToString());
                                        valueAvro = stats;
                                    }

                                    else if (type == "long")
                                    {
                                        Dictionary<string, long> stats = JsonConvert.DeserializeObject<Dictionary<string, long>>(innerPayload.ToString());
                                        valueAvro = stats;
                                    }

                                    else if (type == "boolean")
                                    {
                                        Dictionary<string, bool> stats = JsonConvert.DeserializeObject<Dictionary<string, bool>>(innerPayload.ToString());
                                        valueAvro = stats;
                                    }
                                }

                                break;
                            }
                    }

                    // Each value is stored under its JSON property name, which is also the field
                    // name in the schema.
                    recordPayload.Add(listProperties[i].Name, valueAvro);
                }

                genericRecords[j].Add("payload", recordPayload);
            }

            return genericRecords;
        }

        /// <summary>
        /// Returns the event's full JSON, header and payloads, for logging. It is not the Avro
        /// schema.
        /// </summary>
        public override string ToString()
        {
            return jobject.ToString();
        }

        #endregion
    }
    #endregion

    #region CACHED-FILES
    /// <summary>
    /// Describes one local .avro file for upload: its file name, which is also the last part of the
    /// S3 key, its S3 folder, which is the event name, and its full local path.
    /// </summary>
    public class CachedFile
    {
        private MemoryStream stream;
        private string fileNameAmazonS3 = string.Empty;
        private string directoryAmazonS3 = string.Empty;
        private string avroFileOutputPath = string.Empty;

        /// <summary>
        /// The optional stream is stored only when one is given. Every caller shown passes null or
        /// leaves it out.
        /// </summary>
        public CachedFile(string fileNameAmazonS3, string directoryAmazonS3, string avroFileOutputPath, MemoryStream stream = null)
        {
            this.fileNameAmazonS3 = fileNameAmazonS3;
            this.directoryAmazonS3 = directoryAmazonS3;
            this.avroFileOutputPath = avroFileOutputPath;

            if (stream != null)
            {
                this.stream = stream;
            }
        }

        public string GetFileNameAmazonS3()
        {
            return this.fileNameAmazonS3;
        }

        public string GetDirectoryNameAmazonS3()
        {
            return this.directoryAmazonS3;
        }

        public string GetFilePath()
        {
            return this.avroFileOutputPath;
        }

        public MemoryStream GetMemoryStream()
        {
            return stream;
        }
    }
    #endregion

    #region EVENT-GROUPING
    /// <summary>
    /// Holds the events cached under one name, together with the schema built from the first of
    /// them. The writer uses this schema for every record in the group.
    /// </summary>
    public class TelemetryEventGroup
    {
        private Schema schema;

        private string eventGroupName = string.Empty;
        private List<Telemetry.TelemetryEvent> events = new List<Telemetry.TelemetryEvent>();

        public TelemetryEventGroup(string eventGroupName, Schema schema)
        {
            this.schema = schema;
            this.eventGroupName = eventGroupName;
        }

        public void Add(Telemetry.TelemetryEvent telemetryEvent)
        {
            this.events.Add(telemetryEvent);
        }

        public Schema GetSchema()
        {
            return this.schema;
        }

        public string GetEventGroupName()
        {
            return this.eventGroupName;
        }

        /// <summary>
        /// Each event contributes one record per payload. A group holding a LogIn event with one
        /// payload and an EndGame event with four payloads would give five records, in the order
        /// the events were added.
        /// </summary>
        public GenericRecord[] GetGenericRecord()
        {
            return this.events.SelectMany(m => m.ToGenericRecord()).ToArray();
        }

        public IEnumerable<Telemetry.TelemetryEvent> GetTelemetryEvents()
        {
            return this.events;
        }
    }
    #endregion

    #region MAIN TELEMETRY-FUNCTION
    /// <summary>
    /// Upload queue. Send turns files into a Package and starts a coroutine that creates an S3
    /// client and begins an asynchronous upload for each file. Upload callbacks mark files as sent,
    /// and Update removes finished or timed-out packages, deletes their sent files and runs the
    /// stored flush callback once the queue is empty.
    /// </summary>
    private class AmazonRequestSent
    {
        /// <summary>
        /// Becomes the S3 client's Timeout in seconds.
        /// </summary>
        private const int timeOutSecs = 1;
        /// <summary>
        /// Only one callback is kept, so a later Send replaces a callback that has not run yet.
        /// </summary>
        private Action onFlushCompleteCallback;
        /// <summary>
        /// True from Send until Update finds the queue empty. This makes the callback run once per
        /// drained queue.
        /// </summary>
        private bool sendingPackages;
        /// <summary>
        /// Locked on every access, because upload completion callbacks can run off Unity's main
        /// thread while Update runs on it.
        /// </summary>
        private List<Telemetry.AmazonRequestSent.Package> packages = new List<Telemetry.AmazonRequestSent.Package>();

        public AmazonRequestSent()
        {
         
        }


        /// <summary>
        /// Stores the callback, marks the queue busy, adds a package for the files and starts the
        /// connect coroutine on Telemetry.instance. That instance must exist and stay active, or
        /// the coroutine will not run.
        /// </summary>
        public void Send(Telemetry.CachedFile[] cachedFiles, Action callback)
        {
            this.onFlushCompleteCallback = callback;
            this.sendingPackages = true;

            Telemetry.AmazonRequestSent.Package package = new Telemetry.AmazonRequestSent.Package(cachedFiles);

            lock (packages)
            {
                packages.Add(package);
            }



            Telemetry.instance.StartCoroutine(ConnectToAmazonS3(package, SendCacheFilesToAmazonS3Async));
        }

        private IEnumerator ConnectToAmazonS3(Telemetry.AmazonRequestSent.Package package, Action<AmazonS3Client, Telemetry.AmazonRequestSent.Package> callback)
        {
            string AWSAccessKey = Telemetry.GetAWSAccessKey();
            string AWSSecretKey = Telemetry.GetAWSSecretKey();

            // Sets the region on the static AWSConfigs before the client is created, so the
            // setting applies to every S3 client created afterward.
            AWSConfigs.AWSRegion = Telemetry.GetAWSRegion ();

            Amazon.S3.AmazonS3Config config = new AmazonS3Config();
            TimeSpan timeOut = TimeSpan.FromSeconds(timeOutSecs);
            config.Timeout = timeOut;

            AmazonS3Client client = new AmazonS3Client(AWSAccessKey, AWSSecretKey, config);

            // Yielding a plain object makes Unity resume the coroutine on the next frame, so the
            // upload starts one frame after Send.
            yield return client;

            callback(client, package);
            yield break;
        }

        /// <summary>
        /// Starts one asynchronous upload per file to the bucket from GetExistingBucketName. A
        /// failure to start one file is logged and the loop continues. Only an AmazonS3Exception
        /// that escapes the loop goes through OnAmazonS3ClientError.
        /// </summary>
        private void SendCacheFilesToAmazonS3Async(AmazonS3Client amazonS3Client, Telemetry.AmazonRequestSent.Package package)
        {
            try
            {

                string cachedFileName = string.Empty;
                string cachedFilePath = string.Empty;
                string cachedDirectoryName = string.Empty;
                string cachedDirectoryLocation = string.Empty;
                string existingBucketName = Telemetry.GetExistingBucketName();


                for (int i = 0; i < package.GetCacheFiles().Length; i++)
                {
                    cachedFileName = package.GetCacheFiles()[i].GetFileNameAmazonS3();
                    // The local path is rebuilt from the cache folder and the file name. It must
                    // match CachedFile.GetFilePath for the completion to be matched back to its
                    // package.
                    cachedFilePath = Telemetry.GetAvroFileCacheDirectoryPath() + cachedFileName;

                    cachedDirectoryName = package.GetCacheFiles()[i].GetDirectoryNameAmazonS3();

                    // The key is incoming/eventName/playerID/fileName, for example
                    // incoming/LogIn/42/LogIn_131000000000000000.avro.
                    cachedDirectoryLocation = "incoming/" + cachedDirectoryName + "/" + Telemetry.instance.GetNetworkPlayerIDString() + "/" + cachedFileName;

                    try
                    {
                        TransferUtilityUploadRequest transferUtilityUploadRequest = new TransferUtilityUploadRequest
                        {
                            BucketName = existingBucketName,
                            FilePath = cachedFilePath,
                            Key = cachedDirectoryLocation,

                        };


                        TransferUtility fileTransferUtility = new TransferUtility(amazonS3Client);

                        package.StartSend();
                        // The state pairs the local path with its TransferUtility, so the callback
                        // can call EndUpload on it and find the package the path belongs to.
                        fileTransferUtility.BeginUpload(transferUtilityUploadRequest, CallbackWithFilepath, new KeyValuePair<string, TransferUtility>(cachedFilePath, fileTransferUtility));
                    }

                    catch (AmazonS3Exception amazonS3Exception)
                    {
                        string log = "An Error, number {0}, occurred when creating a bucket with the message {1}";
                        log = string.Format(log, amazonS3Exception.ErrorCode, amazonS3Exception.Message);
                        Client.LogError(log);
                        Client.LogException(amazonS3Exception);
                    }

                    catch (Exception ex)
                    {
                        Client.LogException(ex);
                    }
                }

                Client.Log("[Telemetry] Send: " + package.GetCacheFiles().Length + " files to AmazonS3!");
            }

            catch (AmazonS3Exception ex)
            {
                string log = "[Telemetry] SendAsyncCacheFilesToAmazonS3() AmazonS3Exception An Error, number {0}, occurred when creating a bucket with the message '{1}";
                log = StringEnrichment.Format( log, ex.ErrorCode, ex.Message);
                Client.LogError(log);
                this.OnAmazonS3ClientError(package);
                Client.LogException(ex);
            }
            catch (Exception ex)
            {
                Client.LogException(ex);
            }
        }


        /// <summary>
        /// Logs that the bucket could not be reached. If offline deletion is enabled, all files in
        /// the package are marked sent so that Update deletes them. Otherwise they are kept for the
        /// next startup scan.
        /// </summary>
        private void OnAmazonS3ClientError(AmazonRequestSent.Package package)
        {
            string existingBucketName = Telemetry.GetExistingBucketName();


            if (Telemetry.UseTelemetry())
            {
                Client.Log("[Telemetry] Bucket: " + existingBucketName + " not exists or client are offline!");
            }

            if (Telemetry.instance.DeleteFilesOnOffline())
            {
                package.MarkAsSended();
            }
        }

        /// <summary>
        /// Completion callback for BeginUpload. If EndUpload throws, the file is not marked sent,
        /// so its package can end only by timeout and the file stays on disk for the next startup
        /// scan.
        /// </summary>
        private void CallbackWithFilepath(IAsyncResult asyncResult)
        {
            if (asyncResult.AsyncState != null)
            {
                try
                {
                    ((KeyValuePair<string, TransferUtility>)asyncResult.AsyncState).Value.EndUpload(asyncResult);
                }
                catch (Exception ex)
                {
                    Client.LogException(ex);
                    return;
                }
            }
            lock (packages)
            {
                // AsyncState carries the local path passed to BeginUpload, paired with its
                // transfer utility. That path is how a completion is matched back to its package.
                if (asyncResult.AsyncState != null && asyncResult.IsCompleted)
                {
                    // The local path stored in AsyncState for this upload.
                    string filePath = ((KeyValuePair<string, TransferUtility>)asyncResult.AsyncState).Key;
                    // Finds the package whose files include this path. If none is found, for
                    // example because Update already removed the package after a timeout, the
                    // completion is ignored.
                    Telemetry.AmazonRequestSent.Package package = packages.FirstOrDefault(m => m.ContainsFilePath(filePath));

                    if (package != null)
                    {
                        package.OnFileSended(filePath);
                    }
                }
            }
        }

        /// <summary>
        /// Walks backward so that RemoveAt does not shift packages still to be checked. A finished
        /// or timed-out package has its sent files deleted and is removed, while its unsent files
        /// stay in the cache. When the last package is gone, the stored callback runs once and the
        /// wait popup closes.
        /// </summary>
        public void Update()
        {
            lock (packages)
            {
                for (int i = packages.Count - 1; i >= 0; i--)
                {
                    if (packages[i].IsFinish() || packages[i].HasTimedOut())
                    {
                        if(packages[i].HasTimedOut())
                        {
                            Client.Log("[Telemetry] package as timed-out");
                        }

                        Telemetry.AmazonRequestSent.Package package = packages[i];

                        try
                        {
                            // DeleteFile receives only the paths confirmed as sent. Files whose
                            // upload did not complete stay in the cache for the next startup scan.
                            Telemetry.instance.DeleteFile(package.GetFilesSended());
                            
                        }

                        catch(Exception ex)
                        {
                            Client.LogWarning("[Telemetry] " + ex.ToString());
                        }
                        packages.RemoveAt(i);
                    }
                }

                // Requiring sendingPackages keeps the callback from running again on later frames
                // with an empty queue.
                if (this.sendingPackages && packages.Count <= 0)
                {
                    this.sendingPackages = false;
                    if (this.onFlushCompleteCallback != null)
                    {
                        Client.Log("[Telemetry] Call onFlushCompleteCallback");
                        this.onFlushCompleteCallback();
                        this.onFlushCompleteCallback = null;
                        Telemetry.Instance.CloseWaitingPopup();
                    }
                }
            }
        }

        /// <summary>
        /// One batch of files from a single Send. It tracks which local paths have finished
        /// uploading, when the last upload started, and the total size in bytes, which sets the
        /// timeout.
        /// </summary>
        private class Package
        {
            private List<string> fileSended = new List<string>();
            private List<string> filesPath = new List<string>();
            private int filesToSend = 0;
            private Telemetry.CachedFile[] cachedFiles;
            private bool finish;
            private Stopwatch sendTime;
           
            private long packageFileLenght;

            public Package(Telemetry.CachedFile[] cachedFiles)
            {
                this.cachedFiles = cachedFiles;
                // The target is the number of files passed in, while filesPath drops duplicates.
                // If the same path appeared twice, the sent count could never reach the target,
                // and only a timeout would end the package.
                filesToSend = cachedFiles.Length;

                for(int i = 0; i < cachedFiles.Length; i++)
                {
                    string cachedFileName = cachedFiles[i].GetFileNameAmazonS3();
                    string cachedFilePath = Telemetry.GetAvroFileCacheDirectoryPath() + cachedFileName;

                    if(!filesPath.Contains(cachedFilePath))
                    {
                        filesPath.Add(cachedFilePath);
                    }
                }


                // Reads each file's size now, so every path must exist when the package is built.
                // Flush removes missing files before calling Send.
                this.packageFileLenght = this.CalculatePackageFileLenght();
            }

            public Telemetry.CachedFile[] GetCacheFiles()
            {
                return this.cachedFiles;
            }

            public List<string> GetFilesPath()
            {
                return this.filesPath;
            }

            /// <summary>
            /// Matches against each CachedFile's stored local path, which uses the same folder
            /// prefix as the path given to BeginUpload.
            /// </summary>
            public bool ContainsFilePath(string filePath)
            {
                return cachedFiles.FirstOrDefault(m => m.GetFilePath() == filePath) != null;
            }

            /// <summary>
            /// Ignores repeated reports for the same path. The package counts as finished when the
            /// number of distinct sent paths reaches the number of files.
            /// </summary>
            public void OnFileSended(string filePath)
            {
                if (!fileSended.Contains(filePath))
                {
                    fileSended.Add(filePath);
                }

                if (this.fileSended.Count >= filesToSend)
                    this.finish = true;
            }

            public List<string> GetFilesSended()
            {
                return fileSended;
            }

            public bool IsFinish()
            {
                return finish;
            }

            /// <summary>
            /// Returns false until StartSend has created the stopwatch. After that it compares the
            /// elapsed time with the size-based timeout, or with the fixed SEND_TIME_OUT_MIN during
            /// a close request so the game does not wait longer.
            /// </summary>
            public bool HasTimedOut()
            {

                float timeOut = CalculateTimeOut();
                if(Telemetry.instance.GameRequestClose())
                {
                    timeOut = SEND_TIME_OUT_MIN;
                }

                return sendTime != null && sendTime.ElapsedMilliseconds > timeOut;
            }

            /// <summary>
            /// Marks every path as sent and finishes the package. Update will then delete all of
            /// its files, whether or not they were uploaded.
            /// </summary>
            public void MarkAsSended()
            {
                for(int i = 0; i < filesPath.Count; i++)
                {
                    this.fileSended.Add(filesPath[i]);
                }

                this.finish = true;
            }

            /// <summary>
            /// Called once per file as its upload begins. Each call replaces the stopwatch, so the
            /// timeout counts from the most recent upload start.
            /// </summary>
            internal void StartSend()
            {
                sendTime = new Stopwatch();
                sendTime.Start();
            }

            private long CalculatePackageFileLenght()
            {
                long lenght = 0;

                for(int i = 0; i < filesPath.Count; i++)
                {
                    lenght += new FileInfo(filesPath[i]).Length;
                }

                return lenght;
            }

            /// <summary>
            /// 10000 ms plus one second per 10000 bytes. The division is integer and happens before
            /// the multiplication, so 25000 bytes gives 2 × 1000 plus 10000, which is 12000 ms, and
            /// a package under 10000 bytes gets the 10000 ms base.
            /// </summary>
            private float CalculateTimeOut()
            {
                return SEND_TIME_OUT_MIN + (this.packageFileLenght/BYTE_POR_SECONDS_THEORICAL * 1000);
            }

            public long GetPackageFileLenght()
            {
                return packageFileLenght;
            }
        }
    }
    #endregion
}
