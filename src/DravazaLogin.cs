/*
 * Links the GOG Galaxy identity of the running game to a web account over HTTPS. Public entry
 * points fetch the user's preferred realm, a captcha challenge, an OAuth token, an encrypted GOG
 * app ticket, account creation, bind and unbind operations, activation status and redeem codes.
 * Each step's callback either starts the next request or turns the response into HTTPResponseError
 * values. Steps share state through fields: the captcha step stores the session cookie the token
 * request sends, the token step stores the access token that bind and unbind read, and the ticket
 * step stores the ticket that later requests send. Binding results go to PlayerPrefs, and reads
 * fall back to UserSettings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Experimental.Networking;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Steamworks;
using Galaxy.Api;

/// <summary>
/// Singleton component that links the game-store account to a Dravaza account. Every request runs
/// as a coroutine on this object, and results come back through callbacks rather than return
/// values. The 202 polling flows all share one timeout timer, driven by Update.
/// </summary>
public class DravazaLogin : MonoBehaviour
{
    /// <summary>
    /// Error categories handed to failure callbacks. Handlers build them from HTTP status headers,
    /// from codes in the JSON body, or from substrings of the transport error text.
    /// </summary>
    public enum HTTPResponseErrorType
    {
        UNKNOWN,
        ERROR_404_NOT_FOUND,
        ERROR_405_NOT_ALLOWED,
        WEBSITE_UNAVAILABLE,
        BAD_REQUEST_400,
        STEAM_NETWORK_NOT_AVAILABLE,
        GOG_NETWORK_NOT_AVAILABLE,
        EMAIL_BLANK,
        EMAIL_MIN_LENGHT,
        EMAIL_MAX_LENGHT,
        EMAIL_INVALID,
        PASSWORD_BLANK,
        PASSWORD_WEAK,
        PASSWORD_MIN_LENGHT,
        PASSWORD_MAX_LENGHT,
        PASSWORD_INVALID,
        NICKNAME_BLANK,
        NICKNAME_INVALID,
        NICKNAME_MIN_LENGHT,
        NICKNAME_MAX_LENGHT,
        NICKNAME_CONFLICT,
        UID_CONFLICT,
        LOGIN_CONFLICT,
        CHALLANGE_INVALID,
        CHALLANGE_NOT_FOUND,
        INVALID_GRANT,
        EXTERNAL_ALREADY_BOUND,
        ACCOUNT_NOT_ACTIVATED,
        ACCOUNT_NOT_BINDED,
        INVALID_CLIENT,
        INVALID_EXTERNAL_PARAMETERS,
        BIND_DENIED,
        GOG_INVALID_ENCRYPTED_SESSION_TICKET,
        DNS_PROBE_FINISHED_BAD_CONFIG,
        /// <summary>
        /// Reported when a chain that keeps getting 202 ACCEPTED replies is still polling after the
        /// shared timer passes response202Time.
        /// </summary>
        TIME_OUT_RESPONSE_202,
        /// <summary>
        /// Also used by OnGetLocationWithExternalCredentialsFailure for a 504 gateway timeout, not
        /// only for SSL timeouts.
        /// </summary>
        SSL_CONNECTION_TIMEOUT,
        ERROR_409_CONFLICT,
        NICKNAME_ALREADY_TAKEN,
        LOGIN_ALREADY_TAKEN,
        EXTERNAL_ID_ALREADY_TAKEN,
        GENERIC,
        TEMPORARLY_UNAVAILABLE,
        NOT_FREE_PROMO_CODES
    }

    /// <summary>
    /// Holds one mapped failure: its category, the raw transport error string, the response body
    /// text, and the parsed JSON body when a handler parsed it. Any field may be empty, and callers
    /// may receive an empty array when no rule matched.
    /// </summary>
    public class HTTPResponseError
    {
        HTTPResponseErrorType type;
        string error = string.Empty;
        string text = string.Empty;
        /// <summary>
        /// Null unless the handler parsed the body as JSON before building the error.
        /// </summary>
        JObject errorObject;

        public HTTPResponseError(HTTPResponseErrorType type, string error = "", string text = "", JObject errorObject = null)
        {
            this.type = type;
            this.error = error;
            this.text = text;
            this.errorObject = errorObject;
        }

        public HTTPResponseErrorType GetHTTPResponseErrorType()
        {
            return type;
        }

        public string GetError()
        {
            return error;
        }

        public string GetText()
        {
            return text;
        }

        public JObject GetErrorObject()
        {
            return errorObject;
        }

        /// <summary>
        /// Builds a four-placeholder template and fills it through StringEnrichment.Format. A null
        /// JSON object is rendered as an empty string so formatting never dereferences null.
        /// </summary>
        public override string ToString()
        {
            string toString = "Type {0}, error {1}, text {2}, JSON {3}";
            string errorObjectBuff = string.Empty;
            if (errorObject != null)
            {
                errorObjectBuff = errorObject.ToString();
            }
            toString = StringEnrichment.Format(toString, type.ToString(), error, text, errorObjectBuff);
            return toString;
        }
    }

    /// <summary>
    /// Credentials that travel unchanged through the token, bind and account-creation chains. The
    /// nickname is only sent when creating an account, and the captcha is the user's typed answer
    /// to the image from RequestCaptchaChallangeAsync.
    /// </summary>
    public class DravazaAccountData
    {
        string userEmail = string.Empty;
        string userNickName = string.Empty;
        string password = string.Empty;
        /// <summary>
        /// Sent as the "captcha" form field and header of the token request.
        /// </summary>
        string captcha = string.Empty;

        public DravazaAccountData(string userEmail, string password, string captcha, string userNickName = "")
        {
            this.userEmail = userEmail;
            this.userNickName = userNickName;
            this.password = password;
            this.captcha = captcha;
        }

        public string GetUserEmail()
        {
            return userEmail;
        }

        public string GetUserNickName()
        {
            return userNickName;
        }

        public string GetPassword()
        {
            return password;
        }

        public string GetCaptcha()
        {
            return captcha;
        }
    }

    /// <summary>
    /// Seconds of accumulated Time.deltaTime after which 202 polling is treated as timed out.
    /// Update compares the timer against this value.
    /// </summary>
    private const float response202Time = 15f;

    #region defaultvalues
    /// <summary>
    /// Number of bytes of aditionalData passed to RequestEncryptedAppTicket. It defaults to 100,
    /// can be changed by SetRequestedEncryptedAppSessionTicketDataSize, and should not exceed the
    /// 1024-byte buffer allocated per request.
    /// </summary>
    private uint dataSize = 100;
    /// <summary>
    /// Written by reference by GetEncryptedAppTicket, then used to copy only that many bytes of the
    /// buffer into the stored ticket.
    /// </summary>
    private uint ticketSize;
    /// <summary>
    /// Reallocated at 1024 bytes by every ticket request. It is the data sent with the request and
    /// also the output buffer the ticket is read back into.
    /// </summary>
    private byte[] aditionalData;
    /// <summary>
    /// The ticket listener's callbacks call these stored delegates. A new ticket request replaces
    /// both, so only the latest caller is notified.
    /// </summary>
    private Action<HTTPResponseError[]> onGOGRequestEncrypedTicketFailure;
    private Action onGOGRequestEncrypedTicketSuccess;
    #endregion

    /// <summary>
    /// The {0} placeholder receives the current realm in GetUserAgent. For example, realm "eu"
    /// gives the agent "moo-eu/0.0.1".
    /// </summary>
    private string gameName = "moo-{0}";
    /// <summary>
    /// This fixed string is what the User-Agent carries. GetGameVersion is not used for it.
    /// </summary>
    private string gameVersion = "0.0.1";

    /// <summary>
    /// Sent as Accept-Language on most account requests.
    /// </summary>
    private string searchLenguage = "en";
    /// <summary>
    /// Realm subdomain used by the realm-detection request. It is also the last fallback of
    /// GetRealmURL and GetReedemCodeRealm.
    /// </summary>
    private string defaultRealm = "ru";
    /// <summary>
    /// Realm key returned by the realm API and stored by SavePreferredUserRealm. GetRealmURL
    /// translates it through realmMap, so it is a key of that map, not a subdomain.
    /// </summary>
    private string preferredRealm = string.Empty;
    private string country = string.Empty;
    /// <summary>
    /// Session cookie captured from the captcha challenge response. RequestAccessTokenWithCaptcha
    /// sends it back so the server can match the typed captcha to its challenge.
    /// </summary>
    private string wgni_sessionid = string.Empty;
    /// <summary>
    /// Set by OnValidateCredentials. Bind, unbind and the post-bind token test read it from here
    /// rather than from callback parameters.
    /// </summary>
    private string access_token = string.Empty;
    /// <summary>
    /// Path returned by the challenge request. It is appended to the realm host to download the
    /// captcha image.
    /// </summary>
    private string captchaURL = string.Empty;
    private string steamUserAuthSessionTicket = string.Empty;
    private string encryptedSessionTicket = string.Empty;
    /// <summary>
    /// Explicit realm choice set by SetRequestedRealm. When non-empty it wins over every other
    /// source in GetRealmURL. Unbind and DeleteSaveDataRequest reset it to empty.
    /// </summary>
    private string userChoosedRealm = string.Empty;
    private string dravazaAccountEmail = string.Empty;
    private float response202Timer = 0;
    private bool run202timer = false;
    private bool reponse202timeOut = false;
    /// <summary>
    /// Listeners keyed by caller id. CallBindCallbacks passes each of them the account id whenever
    /// a flow learns one. RegistryToDravazaAccountBind ignores a second registration under the same
    /// id.
    /// </summary>
    private Dictionary<string, Action<int>> onBindCallback = new Dictionary<string, Action<int>>();

    private DravazaLogin() { }

    /// <summary>
    /// Translates the realm key from the realm API into the subdomain label used in request hosts,
    /// e.g. "us" becomes "na" and "sg" becomes "asia". GetCliendID also uses the position of a
    /// value in this map as an index.
    /// </summary>
    static Dictionary<string, string> realmMap = new Dictionary<string, string>()
    {
        {"eu", "eu"},
        {"ru", "ru"},
        {"us", "na"},
        {"sg", "asia"},
        {"brilalio", "brilalio"}
    };

    /// <summary>
    /// Reverse direction for redeem codes. It turns a request subdomain back into the realm name
    /// the code service expects, e.g. "asia" becomes "sg".
    /// </summary>
    static Dictionary<string, string> realmToReedemCodeMap = new Dictionary<string, string>()
    {
        {"eu", "eu"},
        {"ru", "ru"},
        {"na", "na"},
        {"asia", "sg"},
        {"brilalio", "brilalio"}
    };

    private static DravazaLogin instance = null;

    /// <summary>
    /// Decrypted text loaded in Awake. GetCliendID splits it on commas and picks one entry by
    /// position.
    /// </summary>
    static string data = string.Empty;
    /// <summary>
    /// Finds the realm among realmMap.Values as enumerated, keeping the last matching index, and
    /// returns the comma-separated entry of data at that index. An unknown realm returns an empty
    /// string. If the values enumerate in declaration order, "na" gives index 2 and the third
    /// entry. data must already be loaded by Awake.
    /// </summary>
    static string GetCliendID(string realm)
    {
        string key = string.Empty;

        int index = -1;
        string[] valuesArray = realmMap.Values.ToArray();
        for (int i = 0; i < valuesArray.Length; i++)
        {
            if (valuesArray[i] == realm)
            {
                index = i;
            }
        }

        if (index != -1)
        {
            key = data.Split(',')[index];
        }
        
        return key;
    }

    /// <summary>
    /// Creates the singleton lazily on first access. It adds the component to a new GameObject,
    /// which runs Awake during AddComponent, so data is decrypted before any request.
    /// DontDestroyOnLoad keeps the object across scene loads.
    /// </summary>
    public static DravazaLogin Instance
    {
        get
        {
            if (instance == null)
            {
                GameObject bufferObject = new GameObject("Dravaza.net Login");
                instance = bufferObject.AddComponent<DravazaLogin>();
                // Sets a process-wide ServicePointManager callback, only once because it sits
                // inside the null check. It accepts a certificate only when no SSL policy errors
                // are reported.
                ServicePointManager.ServerCertificateValidationCallback = (object obj, X509Certificate X509certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors) => { return errors == System.Net.Security.SslPolicyErrors.None; };
                DontDestroyOnLoad(bufferObject);
            }
            return DravazaLogin.instance;
        }
    }

    /////////////////////////////////////////////////////////////////////////
    /// MAIN CLASS METHODS
    /// 
    /////////////////////////////////////////////////////////////////////////

    void Awake()
    {
        // Reads the encrypted asset into memory and decrypts it with CheckSum.value_ccheck into
        // the static data string. Any failure here leaves data empty, and GetCliendID then has no
        // entries to index.
        byte[] test = AssetManager.Get().LoadExternalFileToMemory("assets/file2.enc");
        Stream myStream = new MemoryStream(test);
        data = CryptFile.DecryptData(myStream, CheckSum.value_ccheck);
    }


    /// <summary>
    /// Creates a DES provider with a generated key and returns its key bytes decoded as ASCII text.
    /// </summary>
    private static string GenerateKey()
    {
        DESCryptoServiceProvider desCrypto = (DESCryptoServiceProvider)DESCryptoServiceProvider.Create();
        return ASCIIEncoding.ASCII.GetString(desCrypto.Key);
    }

    /// <summary>
    /// Reads the whole input file into memory and writes it DES-encrypted to the output file. The
    /// same ASCII bytes of sKey serve as both key and IV, so sKey must encode to the 8 bytes DES
    /// requires or the setter throws.
    /// </summary>
    private static void EncryptFile(string sInputFilename,
       string sOutputFilename,
       string sKey)
    {
        FileStream fsInput = new FileStream(sInputFilename,
           FileMode.Open,
           FileAccess.Read);

        FileStream fsEncrypted = new FileStream(sOutputFilename,
           FileMode.Create,
           FileAccess.Write);

        DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
        DES.Key = ASCIIEncoding.ASCII.GetBytes(sKey);
        DES.IV = ASCIIEncoding.ASCII.GetBytes(sKey);
        ICryptoTransform desencrypt = DES.CreateEncryptor();
        CryptoStream cryptostream = new CryptoStream(fsEncrypted,
           desencrypt,
           CryptoStreamMode.Write);

        byte[] bytearrayinput = new byte[fsInput.Length];
        fsInput.Read(bytearrayinput, 0, bytearrayinput.Length);
        cryptostream.Write(bytearrayinput, 0, bytearrayinput.Length);
        cryptostream.Close();
        fsInput.Close();
        fsEncrypted.Close();
    }



    /// <summary>
    /// The WWW constructor starts the transfer immediately. The coroutine only waits for it and
    /// then runs the callback. The returned WWW is the same object the callback later receives.
    /// </summary>
    UnityEngine.WWW GetRequest(string url, Action<UnityEngine.WWW> callback = null)
    {
        UnityEngine.WWW request = new UnityEngine.WWW(url);
        StartCoroutine(WaitForRequest(request, callback));
        return request;
    }

    UnityEngine.WWW GetRequest(string url, Dictionary<string, string> headers, Action<UnityEngine.WWW> callback = null)
    {
        UnityEngine.WWW request = new UnityEngine.WWW(url, null, headers);
        StartCoroutine(WaitForRequest(request, callback));
        return request;
    }

    /// <summary>
    /// Every dictionary entry is sent twice: once as a form field in the body and once as a request
    /// header. So credentials, ticket and game id reach the server both ways, as do User-Agent and
    /// Accept-Language.
    /// </summary>
    UnityEngine.WWW PostRequest(string url, Dictionary<string, string> headers, Action<UnityEngine.WWW> callback = null)
    {
        WWWForm form = new UnityEngine.WWWForm();
        foreach (var post_arg in headers)
        {
            form.AddField(post_arg.Key, post_arg.Value);
        }


        // Passing form.data with the headers dictionary makes this a POST with the custom headers.
        // The other overload lets WWWForm supply the headers.
        UnityEngine.WWW request = new UnityEngine.WWW(url, form.data, headers);
        StartCoroutine(WaitForRequest(request, callback));
        return request;
    }

    /// <summary>
    /// Posts a prebuilt WWWForm with whatever headers the form itself supplies.
    /// </summary>
    UnityEngine.WWW PostRequest(string url, UnityEngine.WWWForm cookie, Action<UnityEngine.WWW> callback = null)
    {

        UnityEngine.WWW request = new UnityEngine.WWW(url, cookie);
        StartCoroutine(WaitForRequest(request, callback));
        return request;
    }

    IEnumerator UnityWebRequestGET(string url, Action<UnityWebRequest> successCallback, Action<UnityWebRequest> failureCallback)
    {
        UnityWebRequest www = UnityWebRequest.Get(url);
        yield return www.Send();

        if (www.isError)
        {
            Debug.Log("[DravazaLogin] UnityWebRequestGET() HTTP WEB Request Error: " + www.error);
            if (failureCallback != null)
            {
                failureCallback(www);
            }
        }
        else
        {
            Debug.Log("[DravazaLogin] UnityWebRequestGET() GET() Response Code: " + www.responseCode);
            if (successCallback != null)
            {
                successCallback(www);
            }
        }

        yield break;
    }

    /// <summary>
    /// Applies each entry as a request header, then always invokes the callback after the send
    /// completes. The caller inspects isError to tell success from failure.
    /// </summary>
    IEnumerator UnityWebRequestDELETE(string url, Dictionary<string, string> headers, Action<UnityWebRequest> callback)
    {
        UnityWebRequest unetWeb = UnityWebRequest.Delete(url);
        foreach (var post_arg in headers)
        {
            unetWeb.SetRequestHeader(post_arg.Key, post_arg.Value);
        }

        yield return unetWeb.Send();


        if (callback != null)
        {
            callback(unetWeb);
        }

        yield break;
    }

    IEnumerator WaitForRequest(UnityEngine.WWW www, Action<UnityEngine.WWW> callback)
    {
        yield return www;

        if (callback != null)
        {
            callback(www);
        }
    }

    private string GetDefaultRealm()
    {
        return defaultRealm;
    }

    public void SetRequestedRealm(string realm)
    {
        userChoosedRealm = realm;
    }

    private string GetGameVersion()
    {
        // Builds "major.minor.revision" from GameVersion; e.g. 1, 2 and 3 give "1.2.3".
        return GameVersion.MAJOR.ToString() + "." + GameVersion.MINOR.ToString() + "." + GameVersion.REVISION.ToString();
    }

    /// <summary>
    /// Combines the name template and the version, then fills the realm placeholder. The user agent
    /// therefore changes whenever GetRealmURL does.
    /// </summary>
    private string GetUserAgent()
    {
        string userAgent = gameName + "/" + gameVersion;
        userAgent = StringEnrichment.Format(userAgent, GetRealmURL());
        return userAgent;
    }

    /// <summary>
    /// The ticket sent to the server always comes from the GOG encrypted app ticket saved by
    /// OnEncryptedAppTicketRetrieveSuccess.
    /// </summary>
    private string GetTicket()
    {
        string ticket = string.Empty;

        ticket = GetGOGEncryptedSessionTicket();

        return ticket;
    }

    private string GetSteamUserAuthSessionTicket()
    {
        return steamUserAuthSessionTicket;
    }



    private string GetGOGEncryptedSessionTicket()
    {

        return encryptedSessionTicket;
    }

    private string GetWgniSessionid()
    {
        return wgni_sessionid;
    }

    private string GetAccessToken()
    {
        return access_token;
    }

    #region GameIDs
    private string GetSteamGameID()
    {
        return "STEAM_APP_ID";
    }


    private string GetGOGGameID()
    {
        return "GOG_APP_ID";
    }

    private string GetDefaultGameID()
    {
        return "DEFAULT_APP_ID";
    }
    #endregion

    /// <summary>
    /// Always returns the GOG game id. The Steam and default ids are not referenced by the shown
    /// requests.
    /// </summary>
    private string GetGameID()
    {
        string gameID = string.Empty;
        gameID = GetGOGGameID();
        return gameID;
    }

    private void RequestSteamUserAuthSessionTicket(Action<GetAuthSessionTicketResponse_t, string> onAuthSessionTicketSuccessCallback, Action<GetAuthSessionTicketResponse_t> onAuthSessionTicketFailureCallback)
    {
    }

    void SteamUserAuthSessionTicketCallback(GetAuthSessionTicketResponse_t result)
    {
    }

    /// <summary>
    /// Reads captcha.url from the JSON body and the wgni_sessionid cookie. Both must be saved
    /// before the image download and the token request, which read them from fields. The dictionary
    /// indexer throws KeyNotFoundException if the cookie is absent.
    /// </summary>
    private void OnCaptchaRequestSuccess(UnityEngine.WWW www)
    {
        string captchaURL = (string)JObject.Parse(www.text)["captcha"]["url"];
        SaveLastCaptchaURLRequested(captchaURL);

        Dictionary<string, string> cookies = UnityCookies.ParseCookies(www);

        // UnityCookies.ParseCookies extracts the cookies from the response headers into a
        // name-to-value map.
        string bufferWgniSessionID = cookies["wgni_sessionid"];
        SaveLastWGNISessionID(bufferWgniSessionID);
    }

    private void CheckActivationStatus()
    {
        int account_id = 0;
        RequestAccountActivationStatus(account_id, OnDravazaAccountActiveStatus, OnDravazaAccountInactiveStatus);
    }

    private void OnDravazaAccountActiveStatus(UnityEngine.WWW www)
    {
    }

    private void OnDravazaAccountInactiveStatus(UnityEngine.WWW www)
    {
    }

    /// <summary>
    /// The token endpoint answers with a LOCATION to poll. CheckCredentials follows it until the
    /// token is ready. A reply without that header throws on the indexer.
    /// </summary>
    private void OnRequestAccessTokenAccepted(UnityEngine.WWW www, DravazaAccountData accountData, Action<UnityEngine.WWW, string> success, Action<UnityEngine.WWW, HTTPResponseError[]> failed)
    {
        string dataLocation = www.responseHeaders["LOCATION"];

        CheckCredentials(dataLocation, accountData, success, failed);
    }

    /// <summary>
    /// Maps the OAuth error field of a failed token request. The checks all compare the same field,
    /// so at most one of them adds an error. A body with an unrecognized code yields an empty
    /// array, and an empty body yields a single UNKNOWN.
    /// </summary>
    private void RequestAccessTokenWithCaptchaFailed(UnityEngine.WWW www, DravazaAccountData accountData, Action<UnityEngine.WWW, HTTPResponseError[]> failed)
    {
        List<HTTPResponseError> errors = new List<HTTPResponseError>();

        if (www.text != string.Empty)
        {
            JObject bufferJsonObject = JObject.Parse(www.text);

            if (bufferJsonObject != null)
            {
                if ((string)bufferJsonObject["error"] == "challenge_invalid")
                {
                    errors.Add(new HTTPResponseError(HTTPResponseErrorType.CHALLANGE_INVALID, www.error, www.text, bufferJsonObject));
                }

                if ((string)bufferJsonObject["error"] == "challenge_not_found")
                {
                    errors.Add(new HTTPResponseError(HTTPResponseErrorType.CHALLANGE_NOT_FOUND, www.error, www.text, bufferJsonObject));
                }

                // "invalid_request" is refined by the exact error_description text. A missing
                // username becomes EMAIL_INVALID, a missing password becomes PASSWORD_INVALID, and
                // anything else becomes BAD_REQUEST_400.
                if ((string)bufferJsonObject["error"] == "invalid_request")
                {
                    if ((string)bufferJsonObject["error_description"] == "Request is missing username parameter.")
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.EMAIL_INVALID, www.error, www.text, bufferJsonObject));
                    }
                    else if ((string)bufferJsonObject["error_description"] == "Request is missing password parameter.")
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.PASSWORD_INVALID, www.error, www.text, bufferJsonObject));
                    }
                    else
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.BAD_REQUEST_400, www.error, www.text, bufferJsonObject));
                    }
                }

                if ((string)bufferJsonObject["error"] == "invalid_client")
                {
                    errors.Add(new HTTPResponseError(HTTPResponseErrorType.INVALID_CLIENT, www.error, www.text, bufferJsonObject));
                }
            }
            else
            {
                errors.Add(new HTTPResponseError(HTTPResponseErrorType.INVALID_CLIENT, www.error, www.text, null));
            }
        }
        else
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.UNKNOWN, www.error, www.text, null));
        }

        if (failed != null)
        {
            failed(www, errors.ToArray());
        }
    }

    /// <summary>
    /// Runs once polling ends without a 202. It reads access_token from the final body, stores it
    /// in the field, and verifies it with a test request before reporting success.
    /// </summary>
    private void OnValidateCredentials(UnityEngine.WWW www, DravazaAccountData accountData, Action<UnityEngine.WWW, string> success, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        JObject j_data = JObject.Parse(www.text);

        string tempAccessToken = (string)j_data["access_token"];
        // The token must be stored here because RequestLocationTokenToBindAccount,
        // RequestUnbindExternalAccount and OnRequestBindAccountSuccess read the field, not the
        // callback argument.
        SaveLastAccessToken(tempAccessToken);

        TestAccessToken(tempAccessToken, accountData, success, failure);
    }

    private void TestAccessToken(string access_token, DravazaAccountData accountData, Action<UnityEngine.WWW, string> success, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        RequestTestAccessToken(access_token, accountData, success, failure);
    }

    private void OnTestAccessTokenSuccess(string access_token, UnityEngine.WWW www, DravazaAccountData accountData, Action<UnityEngine.WWW, string> success)
    {
        if (success != null)
        {
            success(www, access_token);
        }
    }

    /// <summary>
    /// Tries to parse the body as JSON. Any JSON body becomes BAD_REQUEST_400. Otherwise the
    /// transport error text is classified as DNS failure, SSL timeout or UNKNOWN.
    /// </summary>
    private void OnTestAccessTokenFailure(UnityEngine.WWW www, DravazaAccountData accountData, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        List<HTTPResponseError> errors = new List<HTTPResponseError>();

        JObject bufferJson = null;
        try
        {
            bufferJson = JObject.Parse(www.text);
        }
        catch (JsonReaderException)
        {
        }
        // bufferJson stays null when parsing threw JsonReaderException, which sends non-JSON
        // bodies such as HTML error pages to the text checks.
        if (bufferJson != null)
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.BAD_REQUEST_400, www.error, www.text, bufferJson));
        }
        else
        {
            if (www.error.Contains("Could not resolve host:"))
            {
                errors.Add(new HTTPResponseError(HTTPResponseErrorType.DNS_PROBE_FINISHED_BAD_CONFIG, www.error, www.text));
            }
            else if (www.error.Contains("SSL connection timeout"))
            {
                errors.Add(new HTTPResponseError(HTTPResponseErrorType.SSL_CONNECTION_TIMEOUT, www.error, www.text));
            }
            else
            {
                errors.Add(new HTTPResponseError(HTTPResponseErrorType.UNKNOWN, www.error, www.text));
            }
        }

        if (failure != null)
        {
            failure(www, errors.ToArray());
        }
    }

    private void BindAccount(DravazaAccountData acountData, Action<UnityEngine.WWW> success, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        RequestLocationTokenToBindAccount(acountData, success, failure);
    }

    private void SavePreferredUserRealm(string preferredRealm, string country)
    {
        this.preferredRealm = preferredRealm;
        this.country = country;
    }

    public string GetPreferredRealm()
    {
        return preferredRealm;
    }

    /// <summary>
    /// Always "gog". It fills the {1} path segment of the external-credential, registration and
    /// redeem URLs.
    /// </summary>
    public string GetCurrentExternal()
    {
        string current = "none";

        #region Game Depend
        current = "gog";
        #endregion

        return current;
    }

    /// <summary>
    /// Resolves the realm subdomain for every request. An explicit choice wins. Otherwise a saved
    /// account realm wins, then the preferred realm mapped through realmMap, then defaultRealm. For
    /// example, with no choice, nothing saved and preferred "sg", the result is "asia"; if "eu" is
    /// saved, it is "eu".
    /// </summary>
    public string GetRealmURL()
    {
        string currentRealm = string.Empty;



        if (userChoosedRealm == string.Empty)
        {
            if (preferredRealm != string.Empty)
            {
                currentRealm = realmMap[preferredRealm];
            }
            else
            {
                currentRealm = defaultRealm;
            }
        }
        else
        {
            currentRealm = userChoosedRealm;
        }

        // Reads PlayerPrefs, with a UserSettings fallback, on every call, so clearing saved data
        // changes the next resolved realm at once.
        string savedRealm = GetSavedDravazaAccountRealm();

        // The saved realm overrides the preferred and default realms but never an explicit user
        // choice. The realmMap lookup above has already run by then, so an unmapped preferred key
        // throws even when a saved realm exists.
        if (string.IsNullOrEmpty(userChoosedRealm) && !string.IsNullOrEmpty(savedRealm))
        {
            currentRealm = savedRealm;
        }


        // A saved "brilalio" is not used. The value is recomputed without the saved realm, so it
        // becomes the mapped preferred realm or the default. An explicit user choice of "brilalio"
        // still stays "brilalio".
        if (currentRealm == "brilalio")
        {
            if (userChoosedRealm == string.Empty)
            {
                if (preferredRealm != string.Empty)
                {
                    currentRealm = realmMap[preferredRealm];
                }
                else
                {
                    currentRealm = defaultRealm;
                }
            }
            else
            {
                currentRealm = userChoosedRealm;
            }
        }

        return currentRealm;
    }

    private string GetUserChoosedRealm()
    {
        return userChoosedRealm;
    }

    /////////////////////////////////////////////////////////////////////////
    /// ASYNC ACCESSORS METHODS
    /// 
    /////////////////////////////////////////////////////////////////////////

    private void SaveGOGEncryptedAppTicket(string gogEncryptedAppTicket)
    {
        encryptedSessionTicket = gogEncryptedAppTicket;
    }

    private void SaveSteamAuthSessionTicket(string steamAuthSessionTicket)
    {
        steamUserAuthSessionTicket = steamAuthSessionTicket;
    }

    private void SaveLastCaptchaURLRequested(string captchaURL)
    {
        this.captchaURL = captchaURL;
    }

    private void SaveLastWGNISessionID(string wgni_sessionid)
    {
        this.wgni_sessionid = wgni_sessionid;
    }

    private void SaveLastAccessToken(string access_token)
    {
        this.access_token = access_token;
    }

    /// <summary>
    /// Caches the email and persists it together with the realm resolved at this moment. The realm
    /// is stored so later sessions resolve to the same host through GetRealmURL.
    /// </summary>
    private void SaveToRegistryDravazaAccountData(DravazaAccountData data)
    {
        dravazaAccountEmail = data.GetUserEmail();

        SaveToRegistryDravazaAccountEmail(dravazaAccountEmail);
        SaveToRegistryDravazaAccountRealm(GetRealmURL());
    }

    /// <summary>
    /// -1 is the "no account" value. GetSavedDravazaAccountID returns it by default, and
    /// HasBindedAndActiveDravazaAccount tests for it.
    /// </summary>
    private void SaveToRegistryDravazaAccountID(int accountID)
    {
        PlayerPrefs.SetInt("bindedDravazaAccountID", accountID);
        PlayerPrefs.Save();
    }

    public int GetSavedDravazaAccountID()
    {
        // Returns -1 when the key was never written or was cleared.
        int accountID = PlayerPrefs.GetInt("bindedDravazaAccountID", -1);
        return accountID;
    }

    private void SaveToRegistryDravazaAccountEmail(string email)
    {
        PlayerPrefs.SetString("bindedDravazaAccountEmail", email);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// PlayerPrefs is checked first. An empty value falls back to the "UserAccountEmail" entry of
    /// UserSettings, so both stores must be cleared to forget the email.
    /// </summary>
    public string GetSavedDravazaAccountEmail()
    {
        string bindedDravazaAccountEmail = PlayerPrefs.GetString("bindedDravazaAccountEmail", string.Empty);

        if (bindedDravazaAccountEmail == string.Empty)
        {
            var settings = UserSettings.GetSettings(UserSettings.Type.DravazaLoginData);
            bindedDravazaAccountEmail = settings.GetString("UserAccountEmail", string.Empty);
        }

        return bindedDravazaAccountEmail;
    }

    private void SaveToRegistryDravazaAccountRealm(string realm)
    {
        PlayerPrefs.SetString("bindedDravazaAccountRealm", realm);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Same two-store lookup as the email, using the "UserAccountRealm" UserSettings key.
    /// </summary>
    private string GetSavedDravazaAccountRealm()
    {
        string bindedDravazaAccountRealm = PlayerPrefs.GetString("bindedDravazaAccountRealm", string.Empty);

        if (bindedDravazaAccountRealm == string.Empty)
        {
            var settings = UserSettings.GetSettings(UserSettings.Type.DravazaLoginData);
            bindedDravazaAccountRealm = settings.GetString("UserAccountRealm", string.Empty);
        }

        return bindedDravazaAccountRealm;
    }

    /// <summary>
    /// The flag is stored as the strings "true" or "false". Any other stored text reads back as
    /// false.
    /// </summary>
    private void SaveToRegistryDravazaAccountBinded(bool binded)
    {
        string binded_str = "false";
        if (binded)
        {
            binded_str = "true";
        }

        PlayerPrefs.SetString("dravazaAccountBinded", binded_str);
        PlayerPrefs.Save();
    }

    private bool GetSavedDravazaAccountBinded()
    {
        bool binded = false;

        string binded_str = PlayerPrefs.GetString("dravazaAccountBinded", "false");
        if (binded_str == "true")
        {
            binded = true;
        }

        return binded;
    }

    /// <summary>
    /// True only when realm and email are non-empty, the id is not -1, and the binded flag is true.
    /// Clearing any one of the four makes the account count as unbound.
    /// </summary>
    public bool HasBindedAndActiveDravazaAccount()
    {
        bool hasBindedAndActiveAccount = GetSavedDravazaAccountRealm() != string.Empty && GetSavedDravazaAccountEmail() != string.Empty && GetSavedDravazaAccountID() != -1 && GetSavedDravazaAccountBinded();

        return hasBindedAndActiveAccount;
    }

    /// <summary>
    /// Always asks the defaultRealm host, because the preferred realm is what this request
    /// discovers. Call it before other requests so GetRealmURL can use the result.
    /// </summary>
    private void RequestUserPreferredRealmAsync(Action<JObject> success, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        Dictionary<string, string> headers = new Dictionary<string, string>();
        headers.Add("User-Agent", GetUserAgent());
        headers.Add("Accept-Language", searchLenguage);

        Action<UnityEngine.WWW> callback = (UnityEngine.WWW www) =>
        {
            if (string.IsNullOrEmpty(www.error))
            {
                OnDeterminatePreferredRealmSuccess(www, success, failure);
            }
            else
            {
                OnDeterminatePreferredRealmFailure(www, failure);
            }
        };

        // StringEnrichment.Format fills {0} with the realm subdomain.
        string url = "https://{0}.dravaza.net/personal/api/v2/realm/";
        url = StringEnrichment.Format(url, GetDefaultRealm());
        GetRequest(url, headers, callback);
    }

    /// <summary>
    /// Stores both realm and country, then hands the whole JSON to the caller. The realm value must
    /// be a key of realmMap, or later GetRealmURL calls will throw.
    /// </summary>
    private void OnDeterminatePreferredRealmSuccess(UnityEngine.WWW www, Action<JObject> success, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        JObject realmResponse = JObject.Parse(www.text);

        string country = (string)realmResponse["country"];
        string realm = (string)realmResponse["realm"];

        SavePreferredUserRealm(realm, country);

        if (success != null)
        {
            success(realmResponse);
        }
    }

    /// <summary>
    /// Maps exact STATUS header lines. 405 and 503 both become WEBSITE_UNAVAILABLE. Without a
    /// matching status, the transport error text picks DNS, SSL or UNKNOWN.
    /// </summary>
    private void OnDeterminatePreferredRealmFailure(UnityEngine.WWW www, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        StopResponse202TimeOutTimer();

        List<HTTPResponseError> errors = new List<HTTPResponseError>();

        // The comparison is on the whole status line, so a different reason phrase or protocol
        // version falls through to the later checks.
        if (www.responseHeaders.ContainsKey("STATUS") && www.responseHeaders["STATUS"] == "HTTP/1.1 405 Not Allowed")
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.WEBSITE_UNAVAILABLE, www.error, www.text));
        }
        else if (www.responseHeaders.ContainsKey("STATUS") && www.responseHeaders["STATUS"] == "HTTP/1.1 503 Service Temporarily Unavailable")
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.WEBSITE_UNAVAILABLE, www.error, www.text));
        }
        else if (www.error.Contains("Could not resolve host:"))
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.DNS_PROBE_FINISHED_BAD_CONFIG, www.error, www.text));
        }
        else if (www.error.Contains("SSL connection timeout"))
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.SSL_CONNECTION_TIMEOUT, www.error, www.text));
        }
        else
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.UNKNOWN, www.error, www.text));
        }

        if (failure != null)
        {
            failure(www, errors.ToArray());
        }
    }

    /// <summary>
    /// Posts the GOG ticket and game id to verify the external credentials. The ticket must already
    /// be saved by RequestGOGEncriptedAppTicket, as CheckIfGOGIDBindedWithDravazaAccountAsync
    /// ensures. A successful reply gives a LOCATION that is then polled for the account id.
    /// </summary>
    private void RequestLocationWithCredentials(Action<int> success, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        Dictionary<string, string> headers = new Dictionary<string, string>();
        headers.Add("User-Agent", GetUserAgent());
        headers.Add("Accept-Language", searchLenguage);

        // Like every PostRequest entry, this goes out as both a form field and a header.
        headers.Add("game_id", GetGameID());

        headers.Add("encrypted_session_ticket", GetGOGEncryptedSessionTicket());

        Action<UnityEngine.WWW> callback = (UnityEngine.WWW www) =>
        {
            if (string.IsNullOrEmpty(www.error))
            {
                OnGetLocationWithExternalCredentialsSuccess(www, success, failure);
            }
            else
            {
                OnGetLocationWithExternalCredentialsFailure(www, failure);
            }
        };

        string url = "https://{0}.dravaza.net/id/api/v2/account/credentials/verify/external/{1}/";
        url = StringEnrichment.Format(url, GetRealmURL(), GetCurrentExternal());

        PostRequest(url, headers, callback);
    }

    /// <summary>
    /// Follows the LOCATION of the verify request to obtain the bound account id. A reply without
    /// the header throws on the indexer.
    /// </summary>
    private void OnGetLocationWithExternalCredentialsSuccess(UnityEngine.WWW www, Action<int> success, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        string responseLocation = www.responseHeaders["LOCATION"];

        RequestAccountIDtWithExternalCredentials(responseLocation, success, failure);
    }

    /// <summary>
    /// The body is parsed only when the content type is exactly "application/json". Status checks
    /// run before text checks, and the first match wins. A 504, found by status or by error text,
    /// is reported as SSL_CONNECTION_TIMEOUT.
    /// </summary>
    private void OnGetLocationWithExternalCredentialsFailure(UnityEngine.WWW www, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        StopResponse202TimeOutTimer();

        string httpStatus = www.error;
        string exeptionText = www.text;

        List<HTTPResponseError> errors = new List<HTTPResponseError>();


        JObject errorObject = null;

        // Exact match only, so a content type with a charset suffix leaves errorObject null.
        if (www.responseHeaders.ContainsKey("CONTENT-TYPE") && www.responseHeaders["CONTENT-TYPE"] == "application/json")
        {
            errorObject = JObject.Parse(www.text);
        }


        if (www.responseHeaders.ContainsKey("STATUS") && www.responseHeaders["STATUS"] == "HTTP/1.1 405 Not Allowed")
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.WEBSITE_UNAVAILABLE, httpStatus, exeptionText, errorObject));
        }
        else if (www.responseHeaders.ContainsKey("STATUS") && www.responseHeaders["STATUS"] == "HTTP/1.1 503 Service Temporarily Unavailable")
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.WEBSITE_UNAVAILABLE, httpStatus, exeptionText, errorObject));
        }
        else if (www.responseHeaders.ContainsKey("STATUS") && www.responseHeaders["STATUS"] == "HTTP/1.1 404 NOT FOUND")
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.ERROR_404_NOT_FOUND, httpStatus, exeptionText, errorObject));
        }
        else if (www.responseHeaders.ContainsKey("STATUS") && www.responseHeaders["STATUS"] == "HTTP/1.1 400 BAD REQUEST")
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.BAD_REQUEST_400, www.error, exeptionText, errorObject));
        }
        else if (www.error.Contains("Could not resolve host:"))
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.DNS_PROBE_FINISHED_BAD_CONFIG, www.error, www.text));
        }
        else if (www.error.Contains("SSL connection timeout"))
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.SSL_CONNECTION_TIMEOUT, www.error, www.text));
        }
        else if ((www.responseHeaders.ContainsKey("STATUS") && www.responseHeaders["STATUS"].Contains("504")) || (!string.IsNullOrEmpty(www.error) && www.error == "504 Gateway Time-out"))
        {
            // Gateway timeouts share the SSL timeout category, so callers handle both the same
            // way.
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.SSL_CONNECTION_TIMEOUT, www.error, www.text));
        }
        else
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.UNKNOWN, httpStatus, exeptionText, errorObject));
        }

        if (failure != null)
        {
            failure(www, errors.ToArray());
        }
    }

    /// <summary>
    /// Polls the verify result. Each 202 reply re-enters here with the new LOCATION through
    /// Response202Behave. A final reply with account_id ends the chain.
    /// </summary>
    private void RequestAccountIDtWithExternalCredentials(string url, Action<int> success, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        Dictionary<string, string> headers = new Dictionary<string, string>();
        headers.Add("User-Agent", GetUserAgent());
        headers.Add("Accept-Language", searchLenguage);

        Action<UnityEngine.WWW> callback = (UnityEngine.WWW www) =>
        {
            if (string.IsNullOrEmpty(www.error))
            {
                OnRequestAccountIDtWithExternalCredentialsSuccess(www, success, failure);
            }
            else
            {
                OnRequestAccountIDtWithExternalCredentialsFailure(www, failure);
            }
        };

        url = StringEnrichment.Format(url, GetRealmURL());
        GetRequest(url, headers, callback);
    }

    /// <summary>
    /// Either keeps polling or finishes. A final body with account_id persists the id and the
    /// binded flag, calls success, and then notifies every registered bind listener.
    /// </summary>
    private void OnRequestAccountIDtWithExternalCredentialsSuccess(UnityEngine.WWW www, Action<int> success, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        // All three conditions are needed: a 202 without LOCATION is treated as a final reply and
        // parsed for account_id.
        if (www.responseHeaders.ContainsKey("STATUS") && www.responseHeaders["STATUS"] == "HTTP/1.1 202 ACCEPTED" && www.responseHeaders.ContainsKey("LOCATION"))
        {
            string locationURL = www.responseHeaders["LOCATION"];

            Action actionRepeat = () =>
            {
                RequestAccountIDtWithExternalCredentials(locationURL, success, failure);
            };

            Response202Behave(www, actionRepeat, failure);
        }
        else
        {
            // The timer is reset on every final reply, so the next polling chain starts from zero.
            StopResponse202TimeOutTimer();

            JObject j_data = JObject.Parse(www.text);

            if (j_data["account_id"] != null)
            {
                int account_id = (int)(j_data["account_id"]);

                SaveToRegistryDravazaAccountID(account_id);
                SaveToRegistryDravazaAccountBinded(true);

                if (success != null)
                {
                    success(account_id);
                }

                // Listeners run after the caller's success callback and after PlayerPrefs already
                // holds the new id.
                CallBindCallbacks(account_id);
            }
            else
            {
                List<HTTPResponseError> errors = new List<HTTPResponseError>();

                if (www.error.Contains("Could not resolve host:"))
                {
                    errors.Add(new HTTPResponseError(HTTPResponseErrorType.DNS_PROBE_FINISHED_BAD_CONFIG, www.error, www.text));
                }
                else if (www.error.Contains("SSL connection timeout"))
                {
                    errors.Add(new HTTPResponseError(HTTPResponseErrorType.SSL_CONNECTION_TIMEOUT, www.error, www.text));
                }
                else
                {
                    errors.Add(new HTTPResponseError(HTTPResponseErrorType.UNKNOWN, string.Empty, string.Empty));
                }

                failure(www, errors.ToArray());
            }

        }
    }

    /// <summary>
    /// A 403 becomes ACCOUNT_NOT_ACTIVATED. A 401 becomes ACCOUNT_NOT_BINDED and may clear saved
    /// data. DNS and SSL errors are found from the error text, and other statuses produce an empty
    /// array.
    /// </summary>
    private void OnRequestAccountIDtWithExternalCredentialsFailure(UnityEngine.WWW www, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        StopResponse202TimeOutTimer();

        List<HTTPResponseError> errors = new List<HTTPResponseError>();

        if (www == null)
        {
            return;
        }

        // This check is a separate if, so the 401/DNS/SSL chain below also runs for a 403 and may
        // add a second error.
        if (www.responseHeaders.ContainsKey("STATUS") && www.responseHeaders["STATUS"] == "HTTP/1.1 403 FORBIDDEN")
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.ACCOUNT_NOT_ACTIVATED, www.error, www.text));
        }

        // A 401 means the server does not know this GOG identity. CheckToDeleteSavedData drops the
        // local binding only if it belongs to the realm that was queried.
        if (www.responseHeaders.ContainsKey("STATUS") && www.responseHeaders["STATUS"] == "HTTP/1.1 401 UNAUTHORIZED")
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.ACCOUNT_NOT_BINDED, www.error, www.text));
            CheckToDeleteSavedData(www);
        }
        else if (www.error.Contains("Could not resolve host:"))
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.DNS_PROBE_FINISHED_BAD_CONFIG, www.error, www.text));
        }
        else if (www.error.Contains("SSL connection timeout"))
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.SSL_CONNECTION_TIMEOUT, www.error, www.text));
        }

        if (failure != null)
        {
            failure(www, errors.ToArray());
        }
    }

    /// <summary>
    /// Requests a challenge of the given type on the current realm with no extra headers. success
    /// and failure are invoked without null checks, so both must be supplied.
    /// </summary>
    private void RequestChallange(string type, Action<UnityEngine.WWW> success, Action<UnityEngine.WWW> failure)
    {
        Dictionary<string, string> headers = new Dictionary<string, string>();

        Action<UnityEngine.WWW> callback = (UnityEngine.WWW www) =>
        {
            if (string.IsNullOrEmpty(www.error))
            {
                success(www);
            }
            else
            {
                failure(www);
            }
        };

        string url = "https://{0}.dravaza.net/id/api/v2/account/credentials/create/oauth/token/challenge/?type={1}";
        url = StringEnrichment.Format(url, GetRealmURL(), type);
        GetRequest(url, headers, callback);
    }

    /// <summary>
    /// Makes two requests in sequence. The first fetches the captcha challenge and stores its image
    /// path and session cookie. The second downloads the image from the realm host. Only a
    /// Texture2D type argument yields an image, and any other T receives null.
    /// </summary>
    private void RequestCaptchaChallange<T>(Action<T> requestSuccess, Action<UnityEngine.WWW> requestFailed)
        where T : class
    {
        Action<UnityEngine.WWW> callback = (UnityEngine.WWW www) =>
        {
            if (!string.IsNullOrEmpty(www.error))
            {
                requestFailed(www);
            }
            else
            {
                OnCaptchaRequestSuccess(www);

                Action<UnityEngine.WWW> callbackRequestAfterCaptcha = (UnityEngine.WWW _www) =>
                {
                    if (!string.IsNullOrEmpty(_www.error))
                    {
                        requestFailed(_www);
                    }
                    else
                    {
                        UnityEngine.Object captchaImage = null;

                        System.Type type = typeof(T);

                        // For T other than Texture2D, captchaImage stays null, and the as-cast
                        // below passes null to requestSuccess.
                        if (type == typeof(Texture2D))
                        {
                            captchaImage = _www.texture;
                        }

                        // requestSuccess and requestFailed are called without null checks, so
                        // callers must pass both.
                        requestSuccess(captchaImage as T);
                    }
                };

                // captchaURL is a host-relative path, so it is appended directly after the realm
                // host. For realm "eu", a path "/x" gives the eu subdomain followed by "/x".
                string url = "https://{0}.dravaza.net{1}";
                url = StringEnrichment.Format(url, GetRealmURL(), captchaURL);
                GetRequest(url, callbackRequestAfterCaptcha);
            }
        };

        Dictionary<string, string> headers = new Dictionary<string, string>();

        string url2 = "https://{0}.dravaza.net/id/api/v2/account/credentials/create/oauth/token/challenge/?type={1}";
        string challengeType = "captcha";
        url2 = StringEnrichment.Format(url2, GetRealmURL(), challengeType);


        GetRequest(url2, headers, callback);
    }

    /// <summary>
    /// Posts the OAuth basic grant with the typed email, password and captcha. It depends on the
    /// cookie from the captcha step. A successful reply is followed through
    /// OnRequestAccessTokenAccepted, and an error reply goes to
    /// RequestAccessTokenWithCaptchaFailed.
    /// </summary>
    private void RequestAccessTokenWithCaptcha(DravazaAccountData accountData, Action<UnityEngine.WWW, string> success, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        Dictionary<string, string> headers = new Dictionary<string, string>();
        // Ties this token request to the captcha challenge whose answer is being submitted.
        headers.Add("Cookie", "wgni_sessionid=" + GetWgniSessionid());
        headers.Add("User-Agent", GetUserAgent());
        headers.Add("grant_type", "urn:dravaza:params:oauth:grant-type:basic");

        // client_id starts as the realm text and is replaced by the entry from GetCliendID
        // whenever the realm is non-empty. An unknown realm yields an empty client_id.
        string clientID = GetRealmURL();
        if (GetRealmURL() != null && clientID != string.Empty)
        {
            clientID = GetCliendID(GetRealmURL());
        }

        headers.Add("client_id", clientID);
        headers.Add("username", accountData.GetUserEmail());
        headers.Add("password", accountData.GetPassword());
        headers.Add("captcha", accountData.GetCaptcha());

        Action<UnityEngine.WWW> callback = (UnityEngine.WWW www) =>
        {
            if (string.IsNullOrEmpty(www.error))
            {
                OnRequestAccessTokenAccepted(www, accountData, success, failure);
            }
            else
            {
                RequestAccessTokenWithCaptchaFailed(www, accountData, failure);
            }
        };



        string url = "https://{0}.dravaza.net/id/api/v2/account/credentials/create/oauth/token/?type=captcha";
        url = StringEnrichment.Format(url, GetRealmURL());

        PostRequest(url, headers, callback);
    }

    /// <summary>
    /// Polls a token LOCATION. Each reply goes to OnCheckCredentialsSuccess, which repeats on 202,
    /// or to OnCheckCredentialsFailure.
    /// </summary>
    private void CheckCredentials(string url, DravazaAccountData accountData, Action<UnityEngine.WWW, string> success, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        Dictionary<string, string> headers = new Dictionary<string, string>();
        headers.Add("User-Agent", GetUserAgent());
        headers.Add("Accept-Language", searchLenguage);

        Action<UnityEngine.WWW> callback = (UnityEngine.WWW www) =>
        {
            if (string.IsNullOrEmpty(www.error))
            {
                OnCheckCredentialsSuccess(www, accountData, success, failure);
            }
            else
            {
                OnCheckCredentialsFailure(www, accountData, failure);
            }
        };

        GetRequest(url, headers, callback);
    }

    /// <summary>
    /// A 202 with LOCATION repeats the poll under the shared timeout. Any other successful reply
    /// stops the timer and is parsed as the final token response.
    /// </summary>
    private void OnCheckCredentialsSuccess(UnityEngine.WWW www, DravazaAccountData accountData, Action<UnityEngine.WWW, string> success, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        if (www.responseHeaders.ContainsKey("STATUS") && www.responseHeaders["STATUS"] == "HTTP/1.1 202 ACCEPTED" && www.responseHeaders.ContainsKey("LOCATION"))
        {
            string locationURL = www.responseHeaders["LOCATION"];

            Action actionRepeat = () =>
            {
                CheckCredentials(locationURL, accountData, success, failure);
            };

            Response202Behave(www, actionRepeat, failure);
        }
        else
        {
            StopResponse202TimeOutTimer();
            OnValidateCredentials(www, accountData, success, failure);
        }
    }

    /// <summary>
    /// A JSON error body with the exact "application/x-javascript; charset=utf-8" type maps
    /// invalid_grant and temporarily_unavailable. Otherwise the transport text picks DNS or SSL,
    /// and anything else leaves the array empty.
    /// </summary>
    private void OnCheckCredentialsFailure(UnityEngine.WWW www, DravazaAccountData accountData, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        StopResponse202TimeOutTimer();

        List<HTTPResponseError> errors = new List<HTTPResponseError>();

        if (www == null)
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.BAD_REQUEST_400, string.Empty, string.Empty));
            return;
        }

        // JObject.Parse throws on a non-JSON body, so this branch relies on the content type being
        // accurate.
        if (www.responseHeaders.ContainsKey("CONTENT-TYPE") && www.responseHeaders["CONTENT-TYPE"] == "application/x-javascript; charset=utf-8")
        {
            JObject bufferJsonObject = JObject.Parse(www.text);

            if (bufferJsonObject != null && bufferJsonObject["error"] != null && ((string)bufferJsonObject["error"]) != null)
            {
                if ((string)bufferJsonObject["error"] == "invalid_grant")
                {
                    errors.Add(new HTTPResponseError(HTTPResponseErrorType.INVALID_GRANT, www.error, www.text, bufferJsonObject));
                }

                if ((string)bufferJsonObject["error"] == "temporarily_unavailable")
                {
                    errors.Add(new HTTPResponseError(HTTPResponseErrorType.TEMPORARLY_UNAVAILABLE, www.error, www.text, bufferJsonObject));
                }
            }
        }
        else if (www.error.Contains("Could not resolve host:"))
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.DNS_PROBE_FINISHED_BAD_CONFIG, www.error, www.text));
        }
        else if (www.error.Contains("SSL connection timeout"))
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.SSL_CONNECTION_TIMEOUT, www.error, www.text));
        }

        if (failure != null)
        {
            failure(www, errors.ToArray());
        }
    }

    /// <summary>
    /// GET of the activation endpoint for the given id. success and failure are called without null
    /// checks.
    /// </summary>
    private void RequestAccountActivationStatus(int account_id, Action<UnityEngine.WWW> success, Action<UnityEngine.WWW> failure)
    {
        Action<UnityEngine.WWW> callback = (UnityEngine.WWW www) =>
        {
            if (!string.IsNullOrEmpty(www.error))
            {
                failure(www);
            }
            else
            {
                success(www);
            }
        };

        Dictionary<string, string> headers = new Dictionary<string, string>();
        headers.Add("User-Agent", GetUserAgent());
        headers.Add("Accept-Language", searchLenguage);

        string url = "https://{0}.dravaza.net/registration/api/v2/account/{1}/activation/";
        url = StringEnrichment.Format(url, GetRealmURL(), account_id);

        GetRequest(url, headers, callback);
    }

    /// <summary>
    /// Sends the token as a Bearer header to the verify endpoint. On success the same token string
    /// is passed to the caller along with the response.
    /// </summary>
    private void RequestTestAccessToken(string accessToken, DravazaAccountData accountData, Action<UnityEngine.WWW, string> success, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        Action<UnityEngine.WWW> callback = (UnityEngine.WWW www) =>
        {
            if (string.IsNullOrEmpty(www.error))
            {
                OnTestAccessTokenSuccess(accessToken, www, accountData, success);
            }
            else
            {
                OnTestAccessTokenFailure(www, accountData, failure);
            }
        };

        Dictionary<string, string> headers = new Dictionary<string, string>();
        headers.Add("User-Agent", GetUserAgent());
        headers.Add("Accept-Language", searchLenguage);
        // The "Bearer " prefix plus the raw token is the standard OAuth bearer form.
        headers.Add("Authorization", "Bearer " + accessToken);


        string url = "https://{0}.dravaza.net/id/api/v2/account/credentials/verify/oauth/token/";
        url = StringEnrichment.Format(url, GetRealmURL());

        GetRequest(url, headers, callback);
    }

    /// <summary>
    /// Posts a bind request authorized by the stored access token and carrying the saved GOG ticket
    /// and game id. The token chain and a ticket request must both have completed earlier.
    /// </summary>
    private void RequestLocationTokenToBindAccount(DravazaAccountData acountData, Action<UnityEngine.WWW> success, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        Dictionary<string, string> headers = new Dictionary<string, string>();
        headers.Add("User-Agent", GetUserAgent());
        headers.Add("Accept-Language", searchLenguage);
        headers.Add("Authorization", "Bearer " + GetAccessToken());

        headers.Add("game_id", GetGameID());

        headers.Add("encrypted_session_ticket", GetGOGEncryptedSessionTicket());

        Action<UnityEngine.WWW> callback = (UnityEngine.WWW www) =>
        {
            if (string.IsNullOrEmpty(www.error))
            {
                OnRequestLocationTokenToBindAccountSuccess(acountData, www, success, failure);
            }
            else
            {
                OnRequestLocationTokenToBindAccountFailure(acountData, www, failure);
            }
        };

        string url = "https://{0}.dravaza.net/personal/api/v2/account/credentials/external/{1}/";
        url = StringEnrichment.Format(url, GetRealmURL(), GetCurrentExternal());

        PostRequest(url, headers, callback);
    }

    /// <summary>
    /// When a LOCATION is present, an account_id in this body is saved and broadcast before the
    /// bind job is polled. The binded flag itself is only set after the bind finishes. A reply
    /// without LOCATION fails with UNKNOWN.
    /// </summary>
    private void OnRequestLocationTokenToBindAccountSuccess(DravazaAccountData acountData, UnityEngine.WWW www, Action<UnityEngine.WWW> success, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        if (www.responseHeaders.ContainsKey("LOCATION"))
        {
            JObject j_data = JObject.Parse(www.text);

            if (j_data["account_id"] != null)
            {
                int account_id = (int)(j_data["account_id"]);
                // Listeners may be notified twice per bind: here and again when the bind
                // completes.
                SaveToRegistryDravazaAccountID(account_id);

                CallBindCallbacks(account_id);
            }

            string responseLocation = www.responseHeaders["LOCATION"];

            // Hands the bind job's location to RequestBindAccount, which polls until the job
            // finishes.
            RequestBindAccount(responseLocation, acountData, success, failure);
        }
        else
        {
            StopResponse202TimeOutTimer();

            List<HTTPResponseError> errors = new List<HTTPResponseError>();
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.UNKNOWN, www.error, www.text));

            failure(www, errors.ToArray());
        }

    }

    /// <summary>
    /// A JSON body becomes BAD_REQUEST_400 with the parsed object. An exact 405 status becomes
    /// ERROR_405_NOT_ALLOWED, and everything else becomes UNKNOWN.
    /// </summary>
    private void OnRequestLocationTokenToBindAccountFailure(DravazaAccountData acountData, UnityEngine.WWW www, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        StopResponse202TimeOutTimer();

        List<HTTPResponseError> errors = new List<HTTPResponseError>();

        if (www.responseHeaders.ContainsKey("CONTENT-TYPE") && www.responseHeaders["CONTENT-TYPE"] == "application/json")
        {
            JObject bufferJson = JObject.Parse(www.text);

            if (bufferJson != null)
            {
                errors.Add(new HTTPResponseError(HTTPResponseErrorType.BAD_REQUEST_400, www.error, www.text, bufferJson));
            }
        }
        else if (www.responseHeaders.ContainsKey("STATUS") && www.responseHeaders["STATUS"] == "HTTP/1.1 405 Not Allowed")
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.ERROR_405_NOT_ALLOWED, www.error, www.text));
        }
        else
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.UNKNOWN, www.error, www.text));
        }



        if (failure != null)
        {
            failure(www, errors.ToArray());
        }
    }

    /// <summary>
    /// Polls the bind job at locationURL. Each 202 re-enters through Response202Behave with the
    /// next LOCATION.
    /// </summary>
    private void RequestBindAccount(string locationURL, DravazaAccountData acountData, Action<UnityEngine.WWW> success, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        Dictionary<string, string> headers = new Dictionary<string, string>();
        headers.Add("User-Agent", GetUserAgent());
        headers.Add("Accept-Language", searchLenguage);
        Action<UnityEngine.WWW> callback = (UnityEngine.WWW www) =>
        {
            if (string.IsNullOrEmpty(www.error))
            {
                OnRequestBindAccountSuccess(acountData, www, success, failure);
            }
            else
            {
                OnRequestBindAccountFailure(acountData, www, failure);
            }
        };


        GetRequest(locationURL, headers, callback);
    }

    /// <summary>
    /// On the final reply it persists the email and current realm, then re-tests the stored access
    /// token. The test response body supplies the account id that marks the binding complete.
    /// </summary>
    private void OnRequestBindAccountSuccess(DravazaAccountData acountData, UnityEngine.WWW www, Action<UnityEngine.WWW> success, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        if (www.responseHeaders.ContainsKey("STATUS") && www.responseHeaders["STATUS"] == "HTTP/1.1 202 ACCEPTED" && www.responseHeaders.ContainsKey("LOCATION"))
        {
            string locationURL = www.responseHeaders["LOCATION"];

            Action actionRepeat = () =>
            {
                RequestBindAccount(locationURL, acountData, success, failure);
            };

            Response202Behave(www, actionRepeat, failure);
        }
        else
        {
            StopResponse202TimeOutTimer();

            // Saved before the token test, so the email and realm remain stored even if the test
            // then fails.
            SaveToRegistryDravazaAccountEmail(acountData.GetUserEmail());
            SaveToRegistryDravazaAccountRealm(GetRealmURL());
            // _www is the token-test response, so account_id is read from it. The caller's success
            // still receives the bind response www from the enclosing handler.
            Action<UnityEngine.WWW, string> accountBindSuccessCallback = (UnityEngine.WWW _www, string accessToken) =>
            {
                JObject j_data = JObject.Parse(_www.text);

                if (j_data["account_id"] != null)
                {
                    int account_id = (int)(j_data["account_id"]);

                    SaveToRegistryDravazaAccountID(account_id);
                    SaveToRegistryDravazaAccountBinded(true);



                    CallBindCallbacks(account_id);
                }

                if (success != null)
                {
                    success(www);
                }
            };

            // Uses the field set by OnValidateCredentials, not a parameter, so the token chain
            // must have run in this session.
            TestAccessToken(access_token, acountData, accountBindSuccessCallback, failure);
        }
    }

    /// <summary>
    /// For a JSON body it reads errors.__all__ codes. Each code is checked independently, so
    /// external_already_bound and bind_denied can both be reported. JSON without that list gives
    /// UNKNOWN, and non-JSON bodies are classified by error text.
    /// </summary>
    private void OnRequestBindAccountFailure(DravazaAccountData acountData, UnityEngine.WWW www, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        StopResponse202TimeOutTimer();
        List<HTTPResponseError> errors = new List<HTTPResponseError>();

        if (www == null)
        {
            return;
        }

        if (www.responseHeaders.ContainsKey("CONTENT-TYPE") && www.responseHeaders["CONTENT-TYPE"] == "application/json")
        {
            JObject jsonObjectBuffer = JObject.Parse(www.text);

            if (jsonObjectBuffer != null)
            {
                if (jsonObjectBuffer["errors"] != null && jsonObjectBuffer["errors"]["__all__"] != null)
                {
                    JArray errorsArray = (JArray)jsonObjectBuffer["errors"]["__all__"];



                    // Only string entries are compared. A count above zero means the code appears
                    // at least once.
                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "external_already_bound").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.EXTERNAL_ALREADY_BOUND, www.error, www.text, jsonObjectBuffer));
                    }

                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "bind_denied").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.BIND_DENIED, www.error, www.text, jsonObjectBuffer));
                    }

                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "gog_invalid_encrypted_session_ticket").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.GOG_INVALID_ENCRYPTED_SESSION_TICKET, www.error, www.text, jsonObjectBuffer));
                    }
                }
                else
                {
                    errors.Add(new HTTPResponseError(HTTPResponseErrorType.UNKNOWN, www.error, www.text));
                }

            }

        }
        else if (www.error.Contains("Could not resolve host:"))
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.DNS_PROBE_FINISHED_BAD_CONFIG, www.error, www.text));
        }
        else if (www.error.Contains("SSL connection timeout"))
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.SSL_CONNECTION_TIMEOUT, www.error, www.text));
        }
        else
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.UNKNOWN, www.error, www.text));
        }

        if (failure != null)
        {
            failure(www, errors.ToArray());
        }
    }

    /// <summary>
    /// Issues a DELETE on the external-credential URL with only the stored Bearer token. Success
    /// and failure are chosen by UnityWebRequest.isError.
    /// </summary>
    private void RequestUnbindExternalAccount(Action<UnityWebRequest> success, Action<UnityWebRequest, HTTPResponseError[]> failure)
    {
        string url = "https://{0}.dravaza.net/personal/api/v2/account/credentials/external/{1}/";
        url = StringEnrichment.Format(url, GetRealmURL(), GetCurrentExternal());

        Dictionary<string, string> headers = new Dictionary<string, string>();
        headers.Add("Authorization", "Bearer " + GetAccessToken());

        Action<UnityWebRequest> callback = (UnityWebRequest unityWebRequest) =>
        {

            if (!unityWebRequest.isError)
            {
                OnUnbindDravazaAccountSuccess(unityWebRequest, success, failure);
            }
            else
            {
                OnUnbindDravazaAccountFailure(unityWebRequest, failure);
            }
        };

        StartCoroutine(UnityWebRequestDELETE(url, headers, callback));
    }

    /// <summary>
    /// A 202 with LOCATION means the unbind runs as a background job, which is polled before local
    /// data is cleared. A 202 without LOCATION fails with UNKNOWN. Any other successful status
    /// counts as immediate completion and clears local data at once.
    /// </summary>
    private void OnUnbindDravazaAccountSuccess(UnityWebRequest unityWebRequest, Action<UnityWebRequest> success, Action<UnityWebRequest, HTTPResponseError[]> failure)
    {
        if (unityWebRequest.GetResponseHeaders().ContainsKey("STATUS") && unityWebRequest.GetResponseHeaders()["STATUS"] == "HTTP/1.1 202 ACCEPTED")
        {
            // The job wrappers report through the original UnityWebRequest, so callers see the
            // DELETE response rather than the polling responses.
            if (unityWebRequest.GetResponseHeaders().ContainsKey("LOCATION"))
            {
                Action<UnityEngine.WWW> successCallback = (UnityEngine.WWW www) =>
                {
                    SaveToRegistryDravazaAccountBinded(false);
                    DeleteSaveDataRequest();
                    success(unityWebRequest);
                };

                Action<UnityEngine.WWW, HTTPResponseError[]> failureCallback = (UnityEngine.WWW www, HTTPResponseError[] _errors) =>
                {
                    failure(unityWebRequest, _errors);
                };

                string locationURL = unityWebRequest.GetResponseHeaders()["LOCATION"];
                CheckUnbindaccountBackgroundTaskLocation(locationURL, successCallback, failureCallback);
            }
            else
            {
                // No job location means there is nothing to poll, so the timer is reset before
                // failing.
                StopResponse202TimeOutTimer();

                List<HTTPResponseError> errors = new List<HTTPResponseError>();
                errors.Add(new HTTPResponseError(HTTPResponseErrorType.UNKNOWN, unityWebRequest.error, unityWebRequest.error));
                failure(unityWebRequest, errors.ToArray());
            }
        }
        else
        {
            //Save unbinded account
            SaveToRegistryDravazaAccountID(-1);
            SaveToRegistryDravazaAccountBinded(false);
            SaveToRegistryDravazaAccountRealm(string.Empty);
            // The UserSettings entries are blanked too because the saved-email and saved-realm
            // getters fall back to them. Clearing only PlayerPrefs would let the old values
            // reappear.
            var settings = UserSettings.GetSettings(UserSettings.Type.DravazaLoginData);
            settings.Set("UserAccountRealm", string.Empty);
            SaveToRegistryDravazaAccountEmail(string.Empty);
            settings.Set("UserAccountEmail", string.Empty);
            dravazaAccountEmail = string.Empty;


            if (success != null)
            {
                success(unityWebRequest);
            }

            // Cleared after the success callback, so the callback still sees the realm the user
            // had chosen.
            SetRequestedRealm(string.Empty);
        }
    }

    /**
     * Проверка статуса воркера, который отвечает за обработку операции отвязки аккаунта
     * 
    */
    private void CheckUnbindaccountBackgroundTaskLocation(string locationURL, Action<UnityEngine.WWW> success, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        // Each successful reply is either another 202 with LOCATION, which keeps polling under the
        // shared timer, or a final result that calls success. Error replies are mapped, with 409
        // bodies decoded into bind, external and password error codes.
        Action<UnityEngine.WWW> callback = (UnityEngine.WWW www) =>
        {
            if (string.IsNullOrEmpty(www.error))
            {
                // The reply's new LOCATION replaces the old one, so every poll follows the most
                // recent job URL.
                if (www.responseHeaders.ContainsKey("STATUS") && www.responseHeaders["STATUS"] == "HTTP/1.1 202 ACCEPTED" && www.responseHeaders.ContainsKey("LOCATION"))
                {
                    string _locationURL = www.responseHeaders["LOCATION"];

                    Action actionRepeat = () =>
                    {
                        CheckUnbindaccountBackgroundTaskLocation(_locationURL, success, failure);
                    };

                    Response202Behave(www, actionRepeat, failure);
                }
                else
                {
                    StopResponse202TimeOutTimer();

                    if (success != null)
                    {
                        success(www);
                    }
                }
            }
            else
            {
                StopResponse202TimeOutTimer();

                List<HTTPResponseError> errors = new List<HTTPResponseError>();

                // Contains rather than equality, so any 409 status line, whatever its reason
                // phrase, reaches the JSON decoding.
                if (www.responseHeaders.ContainsKey("STATUS") && www.responseHeaders["STATUS"].Contains("HTTP/1.1 409"))
                {
                    if (www.responseHeaders.ContainsKey("CONTENT-TYPE") && www.responseHeaders["CONTENT-TYPE"] == "application/json")
                    {
                        JObject bufferJsonObject = JObject.Parse(www.text);

                        if (bufferJsonObject != null)
                        {
                            if (bufferJsonObject["errors"] != null && bufferJsonObject["errors"]["__all__"] != null)
                            {

                                JArray errorsArray = (JArray)bufferJsonObject["errors"]["__all__"];

                                if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "external_already_bound").Count() > 0)
                                {
                                    errors.Add(new HTTPResponseError(HTTPResponseErrorType.EXTERNAL_ALREADY_BOUND, www.error, www.text, bufferJsonObject));
                                }

                                if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "bind_denied").Count() > 0)
                                {
                                    errors.Add(new HTTPResponseError(HTTPResponseErrorType.BIND_DENIED, www.error, www.text, bufferJsonObject));
                                }

                                if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "gog_invalid_encrypted_session_ticket").Count() > 0)
                                {
                                    errors.Add(new HTTPResponseError(HTTPResponseErrorType.GOG_INVALID_ENCRYPTED_SESSION_TICKET, www.error, www.text, bufferJsonObject));
                                }
                            }

                            // The "external" list is checked independently of __all__, so
                            // external_already_bound can be added twice when both lists contain
                            // it.
                            if (bufferJsonObject["errors"] != null && bufferJsonObject["errors"]["external"] != null)
                            {
                                JArray errorsArray = (JArray)bufferJsonObject["errors"]["external"];
                                if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "external_already_bound").Count() > 0)
                                {
                                    errors.Add(new HTTPResponseError(HTTPResponseErrorType.EXTERNAL_ALREADY_BOUND, www.error, www.text, bufferJsonObject));
                                }
                            }

                            // A password list maps "required" to PASSWORD_BLANK and
                            // "weak_password" to PASSWORD_WEAK. Both can be added from one
                            // response.
                            if (bufferJsonObject["errors"] != null && bufferJsonObject["errors"]["password"] != null)
                            {
                                JArray errorsArray = (JArray)bufferJsonObject["errors"]["password"];

                                if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "required").Count() > 0)
                                {
                                    errors.Add(new HTTPResponseError(HTTPResponseErrorType.PASSWORD_BLANK, www.error, www.text, bufferJsonObject));
                                }
                                if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "weak_password").Count() > 0)
                                {
                                    errors.Add(new HTTPResponseError(HTTPResponseErrorType.PASSWORD_WEAK, www.error, www.text, bufferJsonObject));
                                }
                            }
                        }
                        else
                        {
                            errors.Add(new HTTPResponseError(HTTPResponseErrorType.ERROR_409_CONFLICT, www.error, www.text, bufferJsonObject));
                        }
                    }
                    else
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.ERROR_409_CONFLICT, www.error, www.text));
                    }
                }
                else
                {
                    errors.Add(new HTTPResponseError(HTTPResponseErrorType.UNKNOWN, www.error, www.text));
                }

                failure(www, errors.ToArray());
            }
        };

        GetRequest(locationURL, callback);
    }

    /// <summary>
    /// Maps transport errors of the DELETE. DNS and SSL are recognized by text, and everything else
    /// becomes BAD_REQUEST_400 with an empty text field.
    /// </summary>
    private void OnUnbindDravazaAccountFailure(UnityWebRequest unityWebRequest, Action<UnityWebRequest, HTTPResponseError[]> failure)
    {
        StopResponse202TimeOutTimer();

        List<HTTPResponseError> errors = new List<HTTPResponseError>();
        if (unityWebRequest.error.Contains("Could not resolve host:"))
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.DNS_PROBE_FINISHED_BAD_CONFIG, unityWebRequest.error, unityWebRequest.error));
        }
        else if (unityWebRequest.error.Contains("SSL connection timeout"))
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.SSL_CONNECTION_TIMEOUT, unityWebRequest.error, unityWebRequest.error));
        }
        else
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.BAD_REQUEST_400, unityWebRequest.error, string.Empty));
        }

        if (failure != null)
        {
            failure(unityWebRequest, errors.ToArray());
        }
    }

    /// <summary>
    /// Posts login, password, nickname, game id and GOG ticket to the registration endpoint. A
    /// reply with LOCATION is then polled for the new account id, and a successful reply without it
    /// fails with UNKNOWN.
    /// </summary>
    private void RequestNewDravazaAccount(DravazaAccountData newDravazaAccountRequest, Action<UnityEngine.WWW, DravazaAccountData> success, Action<UnityEngine.WWW, DravazaAccountData, HTTPResponseError[]> failure)
    {
        Dictionary<string, string> headers = new Dictionary<string, string>();
        headers.Add("User-Agent", GetUserAgent());
        headers.Add("Accept-Language", searchLenguage);

        headers.Add("login", newDravazaAccountRequest.GetUserEmail());
        headers.Add("password", newDravazaAccountRequest.GetPassword());
        headers.Add("name", newDravazaAccountRequest.GetUserNickName());

        headers.Add("game_id", GetGameID());

        headers.Add("encrypted_session_ticket", GetGOGEncryptedSessionTicket());

        Action<UnityEngine.WWW> callback = (UnityEngine.WWW www) =>
        {
            if (string.IsNullOrEmpty(www.error))
            {
                // The LOCATION is required because account creation completes asynchronously on
                // the server.
                if (www.responseHeaders.ContainsKey("LOCATION"))
                {
                    string dataLocation = www.responseHeaders["LOCATION"];
                    OnNewDravazaAccountRequestLocationSuccess(dataLocation, newDravazaAccountRequest, success, failure);
                }
                else
                {
                    StopResponse202TimeOutTimer();

                    List<HTTPResponseError> errors = new List<HTTPResponseError>();
                    errors.Add(new HTTPResponseError(HTTPResponseErrorType.UNKNOWN, www.error, www.text));

                    failure(www, newDravazaAccountRequest, errors.ToArray());
                }
            }
            else
            {
                OnNewDravazaAccountRequestLocationFailure(www, newDravazaAccountRequest, failure);
            }
        };

        string url = "https://{0}.dravaza.net/registration/api/v2/account/external/{1}/";
        url = StringEnrichment.Format(url, GetRealmURL(), GetCurrentExternal());

        PostRequest(url, headers, callback);
    }

    /// <summary>
    /// The JSON body must contain an "errors" object. Its login, password and name lists are each
    /// checked, so one reply can give several errors. For example, login [min_length] plus password
    /// [weak_password] gives EMAIL_MIN_LENGHT and PASSWORD_WEAK.
    /// </summary>
    private void OnNewDravazaAccountRequestLocationFailure(UnityEngine.WWW www, DravazaAccountData newDravazaAccountRequest, Action<UnityEngine.WWW, DravazaAccountData, HTTPResponseError[]> failure)
    {
        StopResponse202TimeOutTimer();

        List<HTTPResponseError> errors = new List<HTTPResponseError>();

        if (www == null)
        {
            if (failure != null)
            {
                failure(null, newDravazaAccountRequest, errors.ToArray());
            }
            return;
        }

        // Only an exact "application/json" type is decoded. Other replies are classified by the
        // transport error text, and may leave the array empty.
        if (www.responseHeaders.ContainsKey("CONTENT-TYPE") && www.responseHeaders["CONTENT-TYPE"] == "application/json")
        {
            JObject bufferJsonObject = JObject.Parse(www.text);

            if (bufferJsonObject != null)
            {
                if (bufferJsonObject["errors"]["login"] != null)
                {
                    JArray errorsArray = (JArray)bufferJsonObject["errors"]["login"];

                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "min_length").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.EMAIL_MIN_LENGHT, www.error, www.text, bufferJsonObject));
                    }

                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "max_length").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.EMAIL_MAX_LENGHT, www.error, www.text, bufferJsonObject));
                    }

                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "may_not_be_blank").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.EMAIL_BLANK, www.error, www.text, bufferJsonObject));
                    }

                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "invalid").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.EMAIL_INVALID, www.error, www.text, bufferJsonObject));
                    }
                }

                if (bufferJsonObject["errors"]["password"] != null)
                {
                    JArray errorsArray = (JArray)bufferJsonObject["errors"]["password"];

                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "min_length").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.PASSWORD_MIN_LENGHT, www.error, www.text, bufferJsonObject));
                    }

                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "max_length").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.PASSWORD_MAX_LENGHT, www.error, www.text, bufferJsonObject));
                    }

                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "may_not_be_blank").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.PASSWORD_BLANK, www.error, www.text, bufferJsonObject));
                    }

                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "invalid").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.PASSWORD_INVALID, www.error, www.text, bufferJsonObject));
                    }

                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "weak_password").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.PASSWORD_WEAK, www.error, www.text, bufferJsonObject));
                    }
                }



                if (bufferJsonObject["errors"]["name"] != null)
                {
                    JArray errorsArray = (JArray)bufferJsonObject["errors"]["name"];

                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "min_length").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.NICKNAME_MIN_LENGHT, www.error, www.text, bufferJsonObject));
                    }

                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "max_length").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.NICKNAME_MAX_LENGHT, www.error, www.text, bufferJsonObject));
                    }
                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "may_not_be_blank").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.NICKNAME_BLANK, www.error, www.text, bufferJsonObject));
                    }

                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "invalid").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.NICKNAME_INVALID, www.error, www.text, bufferJsonObject));
                    }
                }
            }

        }
        else if (www.error.Contains("Could not resolve host:"))
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.DNS_PROBE_FINISHED_BAD_CONFIG, www.error, www.text));
        }
        else if (www.error.Contains("SSL connection timeout"))
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.SSL_CONNECTION_TIMEOUT, www.error, www.text));
        }

        if (failure != null)
        {
            failure(www, newDravazaAccountRequest, errors.ToArray());
        }
        
    }


    /// <summary>
    /// GETs the registration job location. It is re-entered on every 202 reply, so it is the loop
    /// body of the creation poll.
    /// </summary>
    private void OnNewDravazaAccountRequestLocationSuccess(string locationURL, DravazaAccountData newDravazaAccountRequestData, Action<UnityEngine.WWW, DravazaAccountData> success, Action<UnityEngine.WWW, DravazaAccountData, HTTPResponseError[]> failure)
    {
        Action<UnityEngine.WWW> callback = (UnityEngine.WWW _www) =>
        {
            if (string.IsNullOrEmpty(_www.error))
            {
                RequestNewDravazaAccountIDSuccess(_www, newDravazaAccountRequestData, success, failure);
            }
            else
            {
                RequestNewDravazaAccountIDFailure(_www, newDravazaAccountRequestData, failure);
            }
        };

        GetRequest(locationURL, callback);
    }

    /// <summary>
    /// Each reply first persists the email and realm. A 202 with LOCATION polls again, while a
    /// final reply saves account_id and notifies listeners before success. The binded flag is not
    /// set by this flow.
    /// </summary>
    private void RequestNewDravazaAccountIDSuccess(UnityEngine.WWW www, DravazaAccountData newDravazaAccountRequest, Action<UnityEngine.WWW, DravazaAccountData> success, Action<UnityEngine.WWW, DravazaAccountData, HTTPResponseError[]> failure)
    {
        // Runs on every poll, so the stored realm is whatever GetRealmURL returns at each reply.
        SaveToRegistryDravazaAccountData(newDravazaAccountRequest);

        if (www.responseHeaders.ContainsKey("STATUS") && www.responseHeaders["STATUS"] == "HTTP/1.1 202 ACCEPTED" && www.responseHeaders.ContainsKey("LOCATION"))
        {
            string locationURL = www.responseHeaders["LOCATION"];

            Action actionRepeat = () =>
            {
                OnNewDravazaAccountRequestLocationSuccess(locationURL, newDravazaAccountRequest, success, failure);
            };

            // Adapts the three-argument failure to Response202Behave's two-argument form, always
            // reporting the reply that started this step.
            Action<UnityEngine.WWW, HTTPResponseError[]> failureCallback = (UnityEngine.WWW _www, HTTPResponseError[] _errors) =>
            {
                failure(www, newDravazaAccountRequest, _errors);
            };

            Response202Behave(www, actionRepeat, failureCallback);
        }
        else
        {
            StopResponse202TimeOutTimer();

            // A final body without account_id still reaches success, with no id saved.
            JObject j_data = JObject.Parse(www.text);

            if (j_data["account_id"] != null)
            {
                int account_id = (int)(j_data["account_id"]);
                SaveToRegistryDravazaAccountID(account_id);

                CallBindCallbacks(account_id);
            }



            if (success != null)
            {
                success(www, newDravazaAccountRequest);
            }
        }
    }

    /// <summary>
    /// Maps a failed creation poll. JSON error lists are turned into conflict and already-taken
    /// categories. Other content, or JSON without a recognized list, falls back to BAD_REQUEST_400.
    /// </summary>
    private void RequestNewDravazaAccountIDFailure(UnityEngine.WWW www, DravazaAccountData newDravazaAccountRequest, Action<UnityEngine.WWW, DravazaAccountData, HTTPResponseError[]> failure)
    {
        StopResponse202TimeOutTimer();

        List<HTTPResponseError> errors = new List<HTTPResponseError>();

        if (www == null)
        {
            if (www.responseHeaders.ContainsKey("STATUS"))
            {
                if (www.responseHeaders["STATUS"] == "HTTP/1.1 409 CONFLICT")
                {
                    errors.Add(new HTTPResponseError(HTTPResponseErrorType.ERROR_409_CONFLICT, www.error, www.text));
                }
                else if (www.responseHeaders["STATUS"] == "HTTP/1.1 400 BAD REQUEST")
                {
                    errors.Add(new HTTPResponseError(HTTPResponseErrorType.BAD_REQUEST_400, www.error, www.text));
                }
            }

            if (failure != null)
            {
                failure(www, newDravazaAccountRequest, errors.ToArray());
            }
            return;
        }

        // Only an exact "application/json" body is decoded. The __all__ list takes precedence;
        // name and login lists are looked at only when __all__ is absent, and then only the first
        // present one.
        if (www.responseHeaders.ContainsKey("CONTENT-TYPE") && www.responseHeaders["CONTENT-TYPE"] == "application/json")
        {
            JObject bufferJsonObject = JObject.Parse(www.text);

            if (bufferJsonObject != null)
            {
                // Each __all__ code is tested separately, so a reply listing several conflicts
                // yields several errors. steam_id, gog_id and external_id "already taken" all map
                // to EXTERNAL_ID_ALREADY_TAKEN.
                if (bufferJsonObject["errors"]["__all__"] != null)
                {
                    JArray errorsArray = (JArray)bufferJsonObject["errors"]["__all__"];

                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "spa_conflicted_uid").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.UID_CONFLICT, www.error, www.text, bufferJsonObject));
                    }

                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "spa_conflicted_nickname").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.NICKNAME_CONFLICT, www.error, www.text, bufferJsonObject));
                    }

                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "spa_conflicted_login").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.LOGIN_CONFLICT, www.error, www.text, bufferJsonObject));
                    }

                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "invalid_external_parameters").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.INVALID_EXTERNAL_PARAMETERS, www.error, www.text, bufferJsonObject));
                    }


                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "already_taken").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.NICKNAME_ALREADY_TAKEN, www.error, www.text, bufferJsonObject));
                    }

                    //generic

                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "generic").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.GENERIC, www.error, www.text, bufferJsonObject));
                    }

                    //steam_id_already_taken
                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "steam_id_already_taken").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.EXTERNAL_ID_ALREADY_TAKEN, www.error, www.text, bufferJsonObject));
                    }

                    //gog_id_already_taken
                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "gog_id_already_taken").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.EXTERNAL_ID_ALREADY_TAKEN, www.error, www.text, bufferJsonObject));
                    }

                    //external_id_already_taken
                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "external_id_already_taken").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.EXTERNAL_ID_ALREADY_TAKEN, www.error, www.text, bufferJsonObject));
                    }

                }
                else if (bufferJsonObject["errors"]["name"] != null)
                {
                    // In the name list, "already_taken" becomes NICKNAME_ALREADY_TAKEN. Other name
                    // codes add nothing.
                    JArray errorsArray = (JArray)bufferJsonObject["errors"]["name"];

                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "already_taken").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.NICKNAME_ALREADY_TAKEN, www.error, www.text, bufferJsonObject));
                    }
                }
                else if (bufferJsonObject["errors"]["login"] != null)
                {
                    JArray errorsArray = (JArray)bufferJsonObject["errors"]["login"];

                    if (errorsArray.ToArray().Where(m => m.Type == JTokenType.String && (string)m == "already_taken").Count() > 0)
                    {
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.LOGIN_ALREADY_TAKEN, www.error, www.text, bufferJsonObject));
                    }
                }
                else
                {
                    errors.Add(new HTTPResponseError(HTTPResponseErrorType.BAD_REQUEST_400, www.error, www.text, bufferJsonObject));
                }
            }
            else
            {
                errors.Add(new HTTPResponseError(HTTPResponseErrorType.BAD_REQUEST_400, www.error, www.text));
            }

        }
        else
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.BAD_REQUEST_400, www.error, www.text));
        }

        if (failure != null)
        {
            failure(www, newDravazaAccountRequest, errors.ToArray());
        }
    }

    /// <summary>
    /// Queries activation for the saved account id, which is -1 when none is saved. A reply is
    /// accepted only when it has no error and carries a LOCATION; the handler then polls that
    /// location for the final status.
    /// </summary>
    private void RequestCurrentBindedAccountActivationStatus(Action<UnityEngine.WWW> success, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        Dictionary<string, string> headers = new Dictionary<string, string>();
        headers.Add("User-Agent", GetUserAgent());
        headers.Add("Accept-Language", searchLenguage);
        // The id travels both in the URL path and as a header.
        headers.Add("account_id", GetSavedDravazaAccountID().ToString());

        Action<UnityEngine.WWW> callback = (UnityEngine.WWW www) =>
        {
            // A successful reply without LOCATION is also routed to the failure handler.
            if (string.IsNullOrEmpty(www.error) && www.responseHeaders.ContainsKey("LOCATION"))
            {
                string locationURL = www.responseHeaders["LOCATION"];
                OnRequestAccountActivationStatusSucess(locationURL, success, failure);
            }
            else
            {
                OnRequestAccountActivationStatusFailure(www, failure);
            }
        };

        string url = "https://{0}.dravaza.net/registration/api/v2/account/{1}/activation/";
        url = StringEnrichment.Format(url, GetRealmURL(), GetSavedDravazaAccountID().ToString());

        GetRequest(url, headers, callback);
    }

    /// <summary>
    /// A JSON body becomes BAD_REQUEST_400 with the parsed object, and anything else becomes
    /// UNKNOWN.
    /// </summary>
    private void OnRequestAccountActivationStatusFailure(UnityEngine.WWW www, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        StopResponse202TimeOutTimer();

        List<HTTPResponseError> errors = new List<HTTPResponseError>();

        if (www.responseHeaders.ContainsKey("CONTENT-TYPE") && www.responseHeaders["CONTENT-TYPE"] == "application/json")
        {
            JObject bufferJsonObject = JObject.Parse(www.text);

            if (bufferJsonObject != null)
            {
                errors.Add(new HTTPResponseError(HTTPResponseErrorType.BAD_REQUEST_400, www.error, www.text, bufferJsonObject));
            }
        }
        else
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.UNKNOWN, www.error, www.text));
        }

        if (failure != null)
        {
            failure(www, errors.ToArray());
        }
    }

    /// <summary>
    /// GETs the activation job location. It is re-entered with each new LOCATION while the server
    /// answers 202.
    /// </summary>
    private void OnRequestAccountActivationStatusSucess(string locationURL, Action<UnityEngine.WWW> success, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        Dictionary<string, string> headers = new Dictionary<string, string>();
        headers.Add("User-Agent", GetUserAgent());


        Action<UnityEngine.WWW> callback = (UnityEngine.WWW _www) =>
        {
            if (string.IsNullOrEmpty(_www.error))
            {
                OnRequestAccountActivationLocationSuccess(_www, success, failure);
            }
            else
            {
                OnRequestAccountActivationLocationFailure(_www, failure);
            }
        };

        GetRequest(locationURL, headers, callback);
    }

    /// <summary>
    /// Repeats while the reply is 202 with LOCATION. The first other successful reply stops the
    /// timer and is passed to success for the caller to read.
    /// </summary>
    private void OnRequestAccountActivationLocationSuccess(UnityEngine.WWW www, Action<UnityEngine.WWW> success, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        if (www.responseHeaders.ContainsKey("STATUS") && www.responseHeaders["STATUS"] == "HTTP/1.1 202 ACCEPTED" && www.responseHeaders.ContainsKey("LOCATION"))
        {
            string locationURL = www.responseHeaders["LOCATION"];

            Action actionRepeat = () =>
            {
                OnRequestAccountActivationStatusSucess(locationURL, success, failure);
            };

            Response202Behave(www, actionRepeat, failure);
        }
        else
        {
            StopResponse202TimeOutTimer();
            if (success != null)
            {
                success(www);
            }
        }
    }

    /// <summary>
    /// Same mapping as the activation request failure: JSON becomes BAD_REQUEST_400, and anything
    /// else becomes UNKNOWN.
    /// </summary>
    private void OnRequestAccountActivationLocationFailure(UnityEngine.WWW www, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        StopResponse202TimeOutTimer();

        List<HTTPResponseError> errors = new List<HTTPResponseError>();
        if (www.responseHeaders.ContainsKey("CONTENT-TYPE") && www.responseHeaders["CONTENT-TYPE"] == "application/json")
        {
            JObject bufferJsonObject = JObject.Parse(www.text);

            if (bufferJsonObject != null)
            {
                errors.Add(new HTTPResponseError(HTTPResponseErrorType.BAD_REQUEST_400, www.error, www.text, bufferJsonObject));
            }
        }
        else
        {
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.UNKNOWN, www.error, www.text));
        }

        if (failure != null)
        {
            failure(www, errors.ToArray());
        }
    }
    #region async

    /////////////////////////////////////////////////////////////////////////
    /// INTERNAL REQUESTS METHODS
    /// 
    /////////////////////////////////////////////////////////////////////////
    private void RequestAccesToken(DravazaAccountData accountData, Action<UnityEngine.WWW, string> onAccessTokenSuccess, Action<UnityEngine.WWW, HTTPResponseError[]> onAccessTokenFailure)
    {
        // The only way the shown code obtains a token is the captcha grant, so
        // RequestCaptchaChallangeAsync must run first to supply the cookie and the captcha to
        // type.
        RequestAccessTokenWithCaptcha(accountData, onAccessTokenSuccess, onAccessTokenFailure);
    }
    #endregion
    /////////////////////////////////////////////////////////////////////////
    /// ASYNC REQUESTS METHODS
    /// 
    /////////////////////////////////////////////////////////////////////////

    public void RequestRealmDetectAPI(Action<JObject> success, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        // Run early: until it succeeds, GetRealmURL cannot use a preferred realm and falls back to
        // a saved realm or defaultRealm.
        RequestUserPreferredRealmAsync(success, failure);
    }

    /// <summary>
    /// Asks GOG Galaxy for an encrypted app ticket, which needs a logged-on network layer. Results
    /// arrive asynchronously through the listener callbacks registered here. Without a logged-on
    /// network, failure is called at once with GOG_NETWORK_NOT_AVAILABLE; it is invoked without a
    /// null check.
    /// </summary>
    private void RequestGOGEncriptedAppTicket(Action success, Action<HTTPResponseError[]> failure)
    {
        if (NetworkLayer.Get() != null && NetworkLayer.Get().IsLoggedOn())
        {
            NetworkGalaxy galaxyNetwork = NetworkLayer.Get().GetNetwork() as NetworkGalaxy;

            var ticketListener = galaxyNetwork.GetEncryptedAppTicketListener();

            onGOGRequestEncrypedTicketFailure = failure;
            onGOGRequestEncrypedTicketSuccess = success;

            ticketListener.SetOnEncryptedAppTicketRetrieveFailureCallback(new Action<IEncryptedAppTicketListener.FailureReason>(OnEncryptedAppTicketRetrieveFailure));
            ticketListener.SetOnEncryptedAppTicketRetrieveSuccessCallback(new Action(OnEncryptedAppTicketRetrieveSuccess));
            // The buffer holds 1024 bytes, and dataSize (100 by default) selects how many of them
            // are sent.
            uint size = 1024;
            aditionalData = new byte[size];



            // The call returns before the ticket exists. OnEncryptedAppTicketRetrieveSuccess or
            // OnEncryptedAppTicketRetrieveFailure reports the outcome later.
            GalaxyInstance.User().RequestEncryptedAppTicket(aditionalData, dataSize);
        }
        else
        {
            Debug.LogError("[DravazaLogin] External Network GOG Galaxy is not available. Skip all DravazaLogin Steps & Close DravazaLogin.");
            List<HTTPResponseError> errors = new List<HTTPResponseError>();
            errors.Add(new HTTPResponseError(HTTPResponseErrorType.GOG_NETWORK_NOT_AVAILABLE, string.Empty, string.Empty));
            failure(errors.ToArray());
        }
    }

    public void SetRequestedEncryptedAppSessionTicketDataSize(uint dataSize)
    {
        this.dataSize = dataSize;
    }

    /// <summary>
    /// The Galaxy failure reason is not inspected. Every failure is reported as
    /// GOG_NETWORK_NOT_AVAILABLE to the most recently stored failure delegate.
    /// </summary>
    private void OnEncryptedAppTicketRetrieveFailure(IEncryptedAppTicketListener.FailureReason failureReason)
    {
        List<HTTPResponseError> errors = new List<HTTPResponseError>();
        errors.Add(new HTTPResponseError(HTTPResponseErrorType.GOG_NETWORK_NOT_AVAILABLE, string.Empty, string.Empty));

        if (onGOGRequestEncrypedTicketFailure != null)
        {
            onGOGRequestEncrypedTicketFailure(errors.ToArray());
        }
    }

    /// <summary>
    /// Reads the ticket back into the shared buffer and keeps only the first ticketSize bytes,
    /// decoded as UTF-8. It stores the result for later requests, then calls the stored success
    /// delegate.
    /// </summary>
    private void OnEncryptedAppTicketRetrieveSuccess()
    {
        uint size = 1024;



        if (GalaxyInstance.User() != null)
        {
            // size is the buffer capacity. ticketSize receives the actual length, e.g. 300 written
            // bytes leave ticketSize at 300.
            GalaxyInstance.User().GetEncryptedAppTicket(aditionalData, size, ref ticketSize);
        }

        // The trimmed copy drops the unused tail of the 1024-byte buffer before decoding.
        byte[] ticketData = new byte[ticketSize];
        Array.Copy(aditionalData, ticketData, ticketSize);
        var newTicket = System.Text.Encoding.UTF8.GetString(ticketData);

        SaveGOGEncryptedAppTicket(newTicket);

        if (onGOGRequestEncrypedTicketSuccess != null)
        {
            onGOGRequestEncrypedTicketSuccess();
        }
    }

    /// <summary>
    /// Registers a listener that receives account ids from CallBindCallbacks. Listeners stay
    /// registered, since nothing in the shown code removes them.
    /// </summary>
    public void RegistryToDravazaAccountBind(string id, Action<int> callback)
    {
        if (!onBindCallback.ContainsKey(id))
        {
            onBindCallback.Add(id, callback);
        }
        else
        {

        }
    }

    /// <summary>
    /// Resets any running poll timer, then checks the binding. Any failure, whatever its errors, is
    /// reduced to callback(-1), so the caller sees either an account id or -1.
    /// </summary>
    public void RequestBindedDravazaAccountIDAsync(Action<int> callback)
    {
        StopResponse202TimeOutTimer();

        Action<UnityEngine.WWW, HTTPResponseError[]> failure = (UnityEngine.WWW www, HTTPResponseError[] errors) =>
        {
            callback(-1);
        };

        CheckIfGOGIDBindedWithDravazaAccountAsync(callback, failure);
    }

    /// <summary>
    /// Same check as RequestBindedDravazaAccountIDAsync, but errors are forwarded unchanged to the
    /// caller.
    /// </summary>
    public void RequestExternalCredentialsAsync(Action<int> OnAccountBindCheckSuccess, Action<UnityEngine.WWW, HTTPResponseError[]> OnAccountBindCheckFailed)
    {
        StopResponse202TimeOutTimer();

        CheckIfGOGIDBindedWithDravazaAccountAsync(OnAccountBindCheckSuccess, OnAccountBindCheckFailed);
    }

    /// <summary>
    /// Fetches a fresh GOG ticket first, then verifies it against the server. A ticket failure
    /// calls OnAccountBindCheckFailed with a null www, so that callback must accept null.
    /// </summary>
    public void CheckIfGOGIDBindedWithDravazaAccountAsync(Action<int> OnAccountBindCheckSuccess, Action<UnityEngine.WWW, HTTPResponseError[]> OnAccountBindCheckFailed)
    {
        Action callback = () =>
        {
            RequestLocationWithCredentials(OnAccountBindCheckSuccess, OnAccountBindCheckFailed);
        };

        Action<HTTPResponseError[]> failureCallback = (HTTPResponseError[] errors) =>
        {
            OnAccountBindCheckFailed(null, errors);
        };

        // The verify request reads the ticket from the field, which is why it runs inside the
        // ticket success callback.
        RequestGOGEncriptedAppTicket(callback, failureCallback);
    }

    public void CheckIfSteamIDBindedWithDravazaAccountAsync(Action<int> OnAccountBindCheckSuccess, Action<UnityEngine.WWW, HTTPResponseError[]> OnAccountBindCheckFailed)
    {
    }

    /// <summary>
    /// Reports a failure with an empty error array. The ticket response argument is not used.
    /// </summary>
    private void OnRequestFailure(Action<HTTPResponseError[]> OnAccountBindCheckFailed, GetAuthSessionTicketResponse_t response)
    {
        OnRequestFailure(OnAccountBindCheckFailed);
    }

    /// <summary>
    /// The error list is never filled, so callers receive an empty array.
    /// </summary>
    private void OnRequestFailure(Action<HTTPResponseError[]> OnAccountBindCheckFailed)
    {
        List<HTTPResponseError> errors = new List<HTTPResponseError>();
        if (OnAccountBindCheckFailed != null)
            OnAccountBindCheckFailed(errors.ToArray());
    }

    private void SendGameAction(Backend.Core.GameAction actionToSend)
    {

    }

    /////////////////////////////////////////////////////////////////////////
    /// ASYNC EXTERNAL SERVICES REQUESTS METHODS
    /// 
    /////////////////////////////////////////////////////////////////////////

    private void RequestSteamAuthSessionTicketAsync(Action<GetAuthSessionTicketResponse_t, string> success, Action<GetAuthSessionTicketResponse_t> failure)
    {
    }

    /////////////////////////////////////////////////////////////////////////
    /// ASYNC NEW ASYNC API's v2
    /// 
    /////////////////////////////////////////////////////////////////////////
    public void RequestCaptchaChallangeAsync(Action<Texture2D> onSuccesRequest, Action<UnityEngine.WWW> onFailedRequest)
    {
        // Step one of bind and unbind. It stores the session cookie and yields the captcha image
        // whose answer goes into DravazaAccountData.
        RequestCaptchaChallange(onSuccesRequest, onFailedRequest);
    }

    /// <summary>
    /// Obtains and verifies an access token, then starts the bind. The bind reads the stored token
    /// field, so the token string passed to _bind is not needed.
    /// </summary>
    public void RequestBindAccountAsync(DravazaAccountData acountData, Action<UnityEngine.WWW> success, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        // Runs only after the token chain reached OnTestAccessTokenSuccess, so the field already
        // holds a verified token.
        Action<UnityEngine.WWW, string> _bind = (UnityEngine.WWW www, string accesToken) =>
        {
            BindAccount(acountData, success, failure);
        };

        Action<UnityEngine.WWW, HTTPResponseError[]> _failure = (UnityEngine.WWW www, HTTPResponseError[] errors) =>
        {
            failure(www, errors);
        };

        RequestAccesToken(acountData, _bind, _failure);
    }



    /// <summary>
    /// Builds credentials from the typed values, obtains a token through the captcha grant, then
    /// sends the DELETE. Only the errors are forwarded on failure, and success gets no arguments.
    /// </summary>
    public void RequestUnbindAccount(string emailTyped, string passwordTyped, string captchaTyped, Action success, Action<HTTPResponseError[]> failure)
    {
        Action<UnityWebRequest> requestUnbindExternalAccountSuccess = (unityWebRequest) =>
        {
            success();
        };

        Action<UnityWebRequest, HTTPResponseError[]> requestUnbindExternalAccountFailure = (unityWebRequest, errors) =>
        {
            failure(errors);
        };

        Action<UnityEngine.WWW, string> _unbind = (UnityEngine.WWW www, string accesToken) =>
        {
            RequestUnbindExternalAccount(requestUnbindExternalAccountSuccess, requestUnbindExternalAccountFailure);
        };

        Action<UnityEngine.WWW, HTTPResponseError[]> _failure = (UnityEngine.WWW www, HTTPResponseError[] errors) =>
        {
            failure(errors);
        };



        // No nickname is passed, because the token grant does not use one.
        DravazaAccountData accountData = new DravazaAccountData(emailTyped, passwordTyped, captchaTyped);

        RequestAccesToken(accountData, _unbind, _failure);
    }



    /// <summary>
    /// Checks activation for the account id saved in PlayerPrefs.
    /// </summary>
    public void RequestAccountActivationStatus(Action<UnityEngine.WWW> success, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        RequestCurrentBindedAccountActivationStatus(success, failure);
    }

    /// <summary>
    /// Fetches a fresh GOG ticket, then posts the registration, which sends that ticket.
    /// </summary>
    public void PerformCreateNewDravazaAccount(DravazaAccountData newDravazaAccountData, Action<UnityEngine.WWW, DravazaAccountData> success, Action<UnityEngine.WWW, DravazaAccountData, HTTPResponseError[]> failure)
    {
        Action callback = () =>
        {
            RequestNewDravazaAccount(newDravazaAccountData, success, failure);
        };

        // A ticket failure has no HTTP response, so null is passed for the www argument.
        Action<HTTPResponseError[]> failureCallback = (HTTPResponseError[] errors) =>
        {
            failure(null, newDravazaAccountData, errors.ToArray());
        };

        RequestGOGEncriptedAppTicket(callback, failureCallback);
    }

    /// <summary>
    /// Clears the saved id, realm and email in both stores. The binded flag is left unchanged, but
    /// HasBindedAndActiveDravazaAccount still returns false because the id is now -1.
    /// </summary>
    public void DeleteSaveDataRequest()
    {
        SaveToRegistryDravazaAccountID(-1);
        SaveToRegistryDravazaAccountRealm(string.Empty);
        var settings = UserSettings.GetSettings(UserSettings.Type.DravazaLoginData);
        settings.Set("UserAccountRealm", string.Empty);
        SaveToRegistryDravazaAccountEmail(string.Empty);
        settings.Set("UserAccountEmail", string.Empty);
        dravazaAccountEmail = string.Empty;
        SetRequestedRealm(string.Empty);
    }

    /// <summary>
    /// True once Update has counted past response202Time. It stays true until
    /// ResetResponse202TimeOut runs.
    /// </summary>
    public bool Response202ReachTimeOut()
    {
        return reponse202timeOut;
    }

    /// <summary>
    /// Only starts counting. The accumulated time is kept, not zeroed, so a restart after expiry
    /// still reads as timed out.
    /// </summary>
    private void RunResponse202TimeOutTimer()
    {
        if (!run202timer)
        {
            Debug.Log("[DravazaLogin] RunResponse202TimeOutTimer() Run timeout timer!");
            run202timer = true;
        }
    }

    /// <summary>
    /// Resets only when the timer is running. After Update has flagged a timeout, it has already
    /// stopped, so this call leaves the flag set.
    /// </summary>
    public void StopResponse202TimeOutTimer()
    {
        if (run202timer)
        {
            ResetResponse202TimeOut();
        }
    }

    /// <summary>
    /// Zeroes the count and clears both flags, returning the shared timer to its idle state.
    /// </summary>
    private void ResetResponse202TimeOut()
    {
        response202Timer = 0;
        run202timer = false;
        reponse202timeOut = false;
        Debug.Log("[DravazaLogin] ResetResponse202TimeOut() Reset timeout timer!");
    }

    /// <summary>
    /// Advances the shared timer once per frame while a 202 chain is running.
    /// </summary>
    private void Update()
    {
        if (run202timer)
        {
            response202Timer += Time.deltaTime;

            // With the 15-second limit and 60 frames per second, this fires after about 900
            // frames.
            if (response202Timer >= response202Time)
            {
                run202timer = false;
                reponse202timeOut = true;
            }
        }
    }

    /// <summary>
    /// Shared step for every 202 reply. It starts the timer on the first 202, then either fails
    /// with TIME_OUT_RESPONSE_202 or immediately issues the next poll. For example, if the server
    /// answers 202 for 20 seconds, the first reply arriving after the 15-second mark ends the
    /// chain.
    /// </summary>
    private void Response202Behave(UnityEngine.WWW www, Action actionRepeat, Action<UnityEngine.WWW, HTTPResponseError[]> failure)
    {
        Debug.Log("[DravazaLogin] Response202Behave() HTTP Request GET 202 ACCEPTED! Run Repeat behave!");

        // RunResponse202TimeOutTimer also checks this flag, so the two checks together only guard
        // against starting twice.
        if (!run202timer)
        {
            RunResponse202TimeOutTimer();
        }

        string response202time = string.Format("{0:0.00}", response202Timer);
        Debug.Log("[DravazaLogin] Response202Behave() Current timeout timer: " + response202time);

        // The timeout is checked only when a reply arrives, so a server that stops answering is
        // not cut off by this timer.
        if (Response202ReachTimeOut())
        {
            StopResponse202TimeOutTimer();

            Debug.Log("[DravazaLogin] Response202Behave() Response 202 timeout reached! call failure with TIME_OUT_RESPONSE_202 error!");

            List<HTTPResponseError> errors = new List<HTTPResponseError>();

            errors.Add(new HTTPResponseError(HTTPResponseErrorType.TIME_OUT_RESPONSE_202, www.error, www.text));
            failure(www, errors.ToArray());
        }
        else
        {
            // The repeat starts right away with no delay, so polling runs as fast as requests
            // complete.
            actionRepeat();
        }
    }

    /// <summary>
    /// Clears the saved binding only when one exists, its realm matches the realm now resolved, and
    /// the failed request's URL host contains that realm as a label. A 401 from another realm
    /// therefore keeps the local binding.
    /// </summary>
    private void CheckToDeleteSavedData(UnityEngine.WWW www)
    {
        if (HasBindedAndActiveDravazaAccount())
        {
            string requestedUrl = www.url;
            string requestedRealm = GetRealmURL();
            string savedRealm = GetSavedDravazaAccountRealm();

            // An empty resolved realm skips deletion, because the comparison below would be
            // meaningless.
            if (requestedRealm != string.Empty)
            {
                if (requestedRealm == savedRealm)
                {
                    string realm = "//" + savedRealm + ".";
                    string realm2 = "." + savedRealm + ".";

                    if (requestedUrl.Contains(realm) || requestedUrl.Contains(realm2))
                    {
                        DeleteSaveDataRequest();
                    }
                }
            }

        }
    }

    /// <summary>
    /// Passes the account id to every registered listener.
    /// </summary>
    private void CallBindCallbacks(int account_id)
    {
        // The dictionary is being enumerated, so a listener that registers a new id during this
        // loop makes the enumeration throw InvalidOperationException.
        foreach (Action<int> callbacks in onBindCallback.Values)
        {
            callbacks(account_id);
        }
    }

    /// <summary>
    /// Fixed endpoint strings. Callers choose which one to pass as the domain of RequestReedemCode.
    /// </summary>
    public string GetReedemCodeTestURL()
    {
        string reedemCodeTestURL = "https://codes-test.example";
        return reedemCodeTestURL;
    }

    public string GetReedemCodeProductionURL()
    {
        string reedemCodeTestURL = "https://codes.example";
        return reedemCodeTestURL;
    }

    /// <summary>
    /// Converts the current request realm into the code service's realm name, e.g. "asia" becomes
    /// "sg". A realm missing from the map falls back to defaultRealm.
    /// </summary>
    public string GetReedemCodeRealm()
    {
        string reedemCodeRealm = defaultRealm;
        string requestedRealm = GetRealmURL();

        // GetRealmURL's subdomain form is the key here, which is why this map is the reverse of
        // realmMap.
        if (realmToReedemCodeMap.ContainsKey(requestedRealm))
        {
            reedemCodeRealm = realmToReedemCodeMap[requestedRealm];
        }


        return reedemCodeRealm;
    }

    /// <summary>
    /// Posts the GOG ticket and realm to the code generator under the GOG path segment, then polls
    /// the returned LOCATION for the code. Failures are mapped by HTTPRequestFailure.
    /// </summary>
    public void RequestReedemCode(string domain, string realm, Action<string> actionSuccess, Action<UnityEngine.WWW, HTTPResponseError[]> actionFailure)
    {
        string urlTemplate = "/api/codes/ta/{0}/generate";
        // The template is appended to the given domain before {0} is filled with "gog".
        string url = domain + urlTemplate;
        url = StringEnrichment.Format(url, GetCurrentExternal());

        Dictionary<string, string> headers = new Dictionary<string, string>();
        headers.Add("encrypted_session_ticket", GetGOGEncryptedSessionTicket());
        headers.Add("realm", realm);

        Action<UnityEngine.WWW> callback = (UnityEngine.WWW www) =>
        {
            if (string.IsNullOrEmpty(www.error))
            {
                PerformGETRequestToLocationReedemCode(www, actionSuccess, actionFailure);
            }
            else
            {
                HTTPRequestFailure(www, actionFailure);
            }
        };

        PostRequest(url, headers, callback);
    }

    private void PerformGETRequestToLocationReedemCode(UnityEngine.WWW www, Action<string> actionSuccess, Action<UnityEngine.WWW, HTTPResponseError[]> actionFailure)
    {
        string responseLocation = www.responseHeaders["LOCATION"];

        Action<UnityEngine.WWW> callback = (UnityEngine.WWW _www) =>
        {
            if (string.IsNullOrEmpty(_www.error))
            {
                // Any status line containing "202" counts, and the reply must carry a LOCATION or
                // the next call throws on the indexer.
                if (_www.responseHeaders.ContainsKey("STATUS") && _www.responseHeaders["STATUS"].Contains("202"))
                {
                    if (!run202timer)
                    {
                        RunResponse202TimeOutTimer();
                    }

                    if (Response202ReachTimeOut())
                    {
                        StopResponse202TimeOutTimer();

                        Debug.Log("[DravazaLogin] PerformGETRequestToLocationReedemCode() Response 202 timeout reached! call failure with TIME_OUT_RESPONSE_202 error!");

                        List<HTTPResponseError> errors = new List<HTTPResponseError>();
                        errors.Add(new HTTPResponseError(HTTPResponseErrorType.TIME_OUT_RESPONSE_202, _www.error, _www.text));
                        actionFailure(_www, errors.ToArray());
                    }
                    else
                    {
                        // Recursion passes the new reply, so each step reads a fresh LOCATION
                        // header.
                        PerformGETRequestToLocationReedemCode(_www, actionSuccess, actionFailure);
                    }
                }
                else
                {
                    OnTokenSuccess(_www, actionSuccess);
                }
            }
            else
            {
                HTTPRequestFailure(_www, actionFailure);
            }
        };

        GetRequest(responseLocation, callback);
    }

    /// <summary>
    /// Maps redeem failures by status substring: 403 becomes ACCOUNT_NOT_BINDED and 404 becomes
    /// NOT_FREE_PROMO_CODES. Other statuses give an empty array. actionFailure is invoked without a
    /// null check.
    /// </summary>
    private void HTTPRequestFailure(UnityEngine.WWW www, Action<UnityEngine.WWW, HTTPResponseError[]> actionFailure)
    {
        StopResponse202TimeOutTimer();

        List<HTTPResponseError> errors = new List<HTTPResponseError>();

        // Both checks are independent ifs; a status line containing both numbers would add both
        // errors.
        if (www.responseHeaders.ContainsKey("STATUS"))
        {
            if (www.responseHeaders["STATUS"].Contains("403"))
            {
                errors.Add(new HTTPResponseError(HTTPResponseErrorType.ACCOUNT_NOT_BINDED, string.Empty, string.Empty));
            }

            if (www.responseHeaders["STATUS"].Contains("404"))
            {
                errors.Add(new HTTPResponseError(HTTPResponseErrorType.NOT_FREE_PROMO_CODES, string.Empty, string.Empty));
            }
        }

        actionFailure(www, errors.ToArray());
    }

    /// <summary>
    /// Extracts the "code" field and always calls actionSuccess. An empty body or a missing or
    /// empty code passes an empty string, which callers must treat as no code.
    /// </summary>
    private void OnTokenSuccess(UnityEngine.WWW www, Action<string> actionSuccess)
    {
        StopResponse202TimeOutTimer();
        string code = string.Empty;

        // The empty-body check avoids JObject.Parse throwing on an empty string.
        if (www.text != string.Empty)
        {
            JObject bufferJsonObject = JObject.Parse(www.text);

            if (bufferJsonObject != null)
            {
                string bufferCode = (string)bufferJsonObject["code"];

                if (!string.IsNullOrEmpty(bufferCode))
                {
                    code = bufferCode;
                }
            }
        }

        if (actionSuccess != null)
        {
            actionSuccess(code);
        }
    }

    /// <summary>
    /// Always returns true; callers cannot switch the redeem flow off through this method.
    /// </summary>
    public bool IsReedemCodeFlowEnabled()
    {
        bool res = true;
        return res;
    }
}
