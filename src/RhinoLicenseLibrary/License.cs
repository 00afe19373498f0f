/*
 * Maintains one licensed session per process for a Rhino plugin, cached in static fields and
 * backed by a small binary token file in the per-user application data folder. HasSession lazily
 * loads and checks that file. AcquireSession is the main entry point: it first applies server
 * replies left by earlier background checks, then falls back to the stored token, and finally to a
 * product-key dialog that validates synchronously over HTTP. Once a session exists, AcquireSession
 * may start a background thread to re-validate the key. That thread only enqueues its result, so
 * the token is updated on the thread that next calls AcquireSession.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Concurrent;
using System.Threading;
using System.Reflection;

namespace RhinoLicenseLibrary
{
  /// <summary>
  /// All state is static, so there is a single session per process; productName only selects which
  /// token file is read, written or deleted.
  /// </summary>
  public class License
  {
    /// <summary>
    /// Captured once, when the class is initialized. A stored token only has to expire after
    /// process start, not after the current time, to pass the load checks.
    /// </summary>
    private static long _timestampStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// The all-default token is the "no session" sentinel, compared with == throughout.
    /// </summary>
    private static LicenseToken _licenseToken = new LicenseToken();
    /// <summary>
    /// Cleared when the user cancels the dialog, so later AcquireSession calls stop prompting until
    /// DisplayProductKeyDialogOnNextAcquireSessionIfNecessary sets it again.
    /// </summary>
    private static Boolean _attemptLogin = true;
    /// <summary>
    /// Filled by the renewal thread and drained by AcquireSession on the calling thread.
    /// </summary>
    private static ConcurrentQueue<Response> _serverResponses = new ConcurrentQueue<Response>();
    /// <summary>
    /// Unix seconds of the newest server reply; renewal waits until this is older than
    /// LICENSE_TOKEN_RENEW_PERIOD.
    /// </summary>
    private static long _timestampLastResponse = 0;
    /// <summary>
    /// Unix seconds of the last validation request, used to space requests at least
    /// LICENSE_TOKEN_RENEW_THROTTLE seconds apart.
    /// </summary>
    private static long _timestampLastRequest = 0;

    /// <summary>
    /// Five groups of four ASCII letters or digits joined by hyphens, 24 characters in all.
    /// </summary>
    private const string PRODUCT_KEY_PATTERN = @"^[a-zA-Z0-9]{4}-[a-zA-Z0-9]{4}-[a-zA-Z0-9]{4}-[a-zA-Z0-9]{4}-[a-zA-Z0-9]{4}$";
    private const string TOKEN_DIR_COMPANY = "welretro";
    private const string TOKEN_FILENAME = "qtoken";

    // token validity
    private const uint LICENSE_TOKEN_VERSION = 1;
    /// <summary>
    /// 31,536,000 seconds. A loaded token is rejected unless its end lies strictly within this span
    /// after its start.
    /// </summary>
    private const long LICENSE_TOKEN_MAX_TTL = 365 * 24 * 3600;
    /// <summary>
    /// A renewal is due once the last server reply is more than an hour old.
    /// </summary>
    private const long LICENSE_TOKEN_RENEW_PERIOD = 3600;
    private const long LICENSE_TOKEN_RENEW_THROTTLE = 10;

    private enum ProcessorArchitecture : UInt32
    {
      Unknown = 0,
      X86_64 = 1,
      Aarch64 = 2
    }

    private enum OperatingSystem : UInt32
    {
      Unknown = 0,
      Windows = 1,
      macOS = 2
    }

    /// <summary>
    /// Persisted session state. ValidityStart is set locally when the token is created; ValidityEnd
    /// comes from the server.
    /// </summary>
    private struct LicenseToken : IEquatable<LicenseToken>
    {
      public SystemInfo SystemInfo;
      public long ValidityStart;
      public long ValidityEnd;
      public string Email;
      public string ProductKey;

      public override bool Equals(object obj)
      {
        LicenseToken rhs;
        if (obj is LicenseToken token)
        {
          rhs = token;
        }
        else
        {
          return false;
        }

        return Equals(rhs);
      }

      /// <summary>
      /// Combines the fields, skipping null strings, so the default token hashes without throwing.
      /// </summary>
      public override int GetHashCode()
      {
        var hashCode = -315907939;
        hashCode *= -1521134295 + SystemInfo.GetHashCode();
        hashCode *= -1521134295 + ValidityStart.GetHashCode();
        hashCode *= -1521134295 + ValidityEnd.GetHashCode();
        if (Email != null) { hashCode *= -1521134295 + Email.GetHashCode(); }
        if (ProductKey != null) { hashCode *= -1521134295 + ProductKey.GetHashCode(); }
        return hashCode;
      }

      /// <summary>
      /// String == compares by value, so tokens decoded from disk compare equal to freshly built
      /// ones with the same text.
      /// </summary>
      public bool Equals(LicenseToken other)
      {
        return SystemInfo == other.SystemInfo &&
              ValidityStart == other.ValidityStart &&
              ValidityEnd == other.ValidityEnd &&
              Email == other.Email &&
              ProductKey == other.ProductKey;
      }

      public static bool operator ==(LicenseToken lhs, LicenseToken rhs)
      {
        return lhs.Equals(rhs);
      }

      public static bool operator !=(LicenseToken lhs, LicenseToken rhs)
      {
        return !lhs.Equals(rhs);
      }
    }

    /// <summary>
    /// Machine fingerprint stored in the token and sent to the server. A loaded token is only
    /// accepted if every field matches the current machine, including the core count.
    /// </summary>
    private struct SystemInfo : IEquatable<SystemInfo>
    {
      public ProcessorArchitecture ProcessorArchitecture;
      public UInt32 ProcessorCoreCount;
      public OperatingSystem OperatingSystem;
      public string UserName;
      public string ComputerName;

      public override bool Equals(object obj)
      {
        SystemInfo rhs;
        if (obj is SystemInfo info)
        {
          rhs = info;
        }
        else
        {
          return false;
        }

        return Equals(rhs);
      }

      public override int GetHashCode()
      {
        var hashCode = -315907939;
        hashCode *= -1521134295 + ProcessorArchitecture.GetHashCode();
        hashCode *= -1521134295 + ProcessorCoreCount.GetHashCode();
        hashCode *= -1521134295 + OperatingSystem.GetHashCode();
        if (UserName != null) { hashCode *= -1521134295 + UserName.GetHashCode(); }
        if (ComputerName != null) { hashCode *= -1521134295 + ComputerName.GetHashCode(); }
        return hashCode;
      }

      public bool Equals(SystemInfo other)
      {
        return ProcessorArchitecture == other.ProcessorArchitecture &&
               ProcessorCoreCount == other.ProcessorCoreCount &&
               OperatingSystem == other.OperatingSystem &&
               UserName == other.UserName &&
               ComputerName == other.ComputerName;
      }

      public static bool operator ==(SystemInfo lhs, SystemInfo rhs)
      {
        return lhs.Equals(rhs);
      }

      public static bool operator !=(SystemInfo lhs, SystemInfo rhs)
      {
        return !(lhs.Equals(rhs));
      }
    }

    /// <summary>
    /// Result of one background validation. ValidityEnd 0 means the server rejected the key.
    /// </summary>
    private struct Response : IEquatable<Response>
    {
      public long Timestamp;
      public long ValidityEnd;
      public string Email;
      public string ProductKey;

      public override bool Equals(object obj)
      {
        Response rhs;
        if (obj is Response response)
        {
          rhs = response;
        }
        else
        {
          return false;
        }

        return Equals(rhs);
      }

      public override int GetHashCode()
      {
        var hashCode = -315907939;
        hashCode *= -1521134295 + Timestamp.GetHashCode();
        hashCode *= -1521134295 + ValidityEnd.GetHashCode();
        if (Email != null) { hashCode *= -1521134295 + Email.GetHashCode(); }
        if (ProductKey != null) { hashCode *= -1521134295 + ProductKey.GetHashCode(); }
        return hashCode;
      }

      public bool Equals(Response other)
      {
        return Timestamp == other.Timestamp &&
              ValidityEnd == other.ValidityEnd &&
              Email == other.Email &&
              ProductKey == other.ProductKey;
      }

      public static bool operator ==(Response lhs, Response rhs)
      {
        return lhs.Equals(rhs);
      }

      public static bool operator !=(Response lhs, Response rhs)
      {
        return !(lhs.Equals(rhs));
      }
    }

    /// <summary>
    /// Returns true if a session is cached. Otherwise it tries once to adopt the token file, with
    /// the same checks that AcquireSession uses.
    /// </summary>
    public static bool HasSession(string productName)
    {
      if (_licenseToken == default(LicenseToken))
      {
        var readLicenseToken = ReadLicenseToken(productName);
        var systemInfo = GetSystemInfo();
        // Example: start 1000 and end 5000 pass the ordering and TTL checks, but only if 5000 is
        // also later than _timestampStart.
        if (readLicenseToken != default(LicenseToken) &&
            readLicenseToken.ValidityEnd > readLicenseToken.ValidityStart &&
            readLicenseToken.ValidityEnd < readLicenseToken.ValidityStart + LICENSE_TOKEN_MAX_TTL &&
            readLicenseToken.ValidityEnd > _timestampStart &&
            readLicenseToken.SystemInfo == systemInfo &&
            LooksLikeAProductKey(readLicenseToken.ProductKey))
        {
          Dbg("Found valid token. Login successful");
          _licenseToken = readLicenseToken;
        }
      }

      return _licenseToken != default(LicenseToken);
    }

    public static void DisplayProductKeyDialogOnNextAcquireSessionIfNecessary()
    {
      _attemptLogin = true;
    }

    /// <summary>
    /// Returns whether a session exists after these steps: apply queued replies, load or prompt,
    /// then possibly schedule a renewal.
    /// </summary>
    public static Boolean AcquireSession(string company, string title, string productName, string licenseServerPluginID)
    {
      var previousTokenValid = HasSession(productName);

      // Every queued reply is dequeued. When no session existed at entry, the replies are dropped
      // without effect.
      while (_serverResponses.TryDequeue(out Response response))
      {
        if (previousTokenValid)
        {
          Dbg("Dequeueing server response");

          // Update latest response timestamp even if the token is no longer valid
          if (response.Timestamp > _timestampLastResponse) { _timestampLastResponse = response.Timestamp; }

          // Sign out on error response
          if (response.ValidityEnd == 0)
          {
            DeleteLicenseToken(productName);
            _licenseToken = new LicenseToken();
            // Continue, not break: a later successful reply in the same drain rebuilds the token,
            // because previousTokenValid was captured before the loop.
            continue;
          }

          // ValidityStart is reset to now on each renewal, so the TTL check on the next load is
          // measured from this renewal.
          var newLicenseToken = new LicenseToken
          {
            SystemInfo = GetSystemInfo(),
            ValidityStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ValidityEnd = response.ValidityEnd,
            Email = response.Email,
            ProductKey = response.ProductKey
          };
          _licenseToken = newLicenseToken;
          // Persists the renewal so the next process can log in without the network.
          WriteLicenseToken(newLicenseToken, productName);
        }
      }

      // Reached with no session, either because none existed at entry or because a queued error
      // reply just signed out.
      if (_licenseToken == default(LicenseToken))
      {
        Dbg("No session. Attempt login");

        var readLicenseToken = ReadLicenseToken(productName);
        var systemInfo = GetSystemInfo();
        // Same validity checks as HasSession. systemInfo is also reused for the request and the
        // new token below.
        if (readLicenseToken != default(LicenseToken) &&
            readLicenseToken.ValidityEnd > readLicenseToken.ValidityStart &&
            readLicenseToken.ValidityEnd < readLicenseToken.ValidityStart + LICENSE_TOKEN_MAX_TTL &&
            readLicenseToken.ValidityEnd > _timestampStart &&
            readLicenseToken.SystemInfo == systemInfo &&
            LooksLikeAProductKey(readLicenseToken.ProductKey))
        {
          Dbg("Found valid token. Login successful");
          _licenseToken = readLicenseToken;
        }
        else
        {
          // Prompt for Product Key if it's a valid string and validate it via the web
          Dbg("Found no valid token. Attempting synchronous login flow");
          // Remove invalid token
          DeleteLicenseToken(productName);
          // Clears the in-memory token too, so a failed prompt leaves the default "no session"
          // sentinel.
          _licenseToken = new LicenseToken();

          string messagePrefix = "";
          string email = "";
          string productKey = "";
          long validityEnd = 0;
          // Repeats until the server grants a non-zero validity or the user cancels. Each failure
          // sets messagePrefix, which is shown above the next prompt.
          while (_attemptLogin && validityEnd == 0)
          {
            // Rhino's edit-box dialog. ok is false when the user cancels.
            Boolean ok = Rhino.UI.Dialogs.ShowEditBox(
              company + " " + title,
              messagePrefix + "Please enter your " + company + " " + title + " Product Key." + '\n' + "Click Cancel for limited free mode.",
              "XXXX-XXXX-XXXX-XXXX-XXXX",
              false,
              out string keyStringRaw);
            if (ok)
            {
              productKey = "";
              // Drops every whitespace character, e.g. " ab12-CD34 -ef56-GH78-ij90 " becomes
              // "ab12-CD34-ef56-GH78-ij90".
              foreach (var character in keyStringRaw)
              {
                if (!char.IsWhiteSpace(character))
                {
                  productKey += character;
                }
              }
              // A key with the wrong format is rejected locally, without a request.
              if (!LooksLikeAProductKey(productKey))
              {
                messagePrefix = "Error: Invalid Product Key format." + '\n';
                continue;
              }

              Dbg("Requesting new token.");

              // Recorded before the call, so the throttle counts from when the request was sent.
              _timestampLastRequest = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
              // email is still the empty string here, so the token built from this login stores an
              // empty, non-null email.
              var validity = RequestLicenseTokenValidity(email, productKey, systemInfo, licenseServerPluginID);
              // -1 covers every exception in the request, including timeouts and unparsable
              // replies.
              if (validity == -1)
              {
                messagePrefix = "Error: Couldn't reach license server." + '\n';
                continue;
              }
              // 0 means the server's end time was already in the past.
              if (validity == 0)
              {
                messagePrefix = "Error: Product Key not valid." + '\n';
                continue;
              }
              validityEnd = validity;
            }
            else
            {
              Dbg("Form cancelled. Won't try again.");
              // Cancelling ends this prompt loop and disables prompting for later calls as well.
              _attemptLogin = false;
              continue;
            }
          }

          // Only a successful validation creates and stores a token.
          if (validityEnd != 0)
          {
            Dbg("Received token. Logging in");

            var newLicenseToken = new LicenseToken
            {
              SystemInfo = systemInfo,
              ValidityStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
              ValidityEnd = validityEnd,
              Email = email,
              ProductKey = productKey
            };
            _licenseToken = newLicenseToken;
            WriteLicenseToken(newLicenseToken, productName);

            // Assume last response time is "now" right after using this token
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Treats the login as a fresh reply, so no background renewal starts for the next
            // LICENSE_TOKEN_RENEW_PERIOD seconds.
            if (now > _timestampLastResponse) { _timestampLastResponse = now; }
          }
        }
      }

      // Still the sentinel when the key was cancelled or never validated.
      if (_licenseToken == default(LicenseToken))
      {
        Dbg("Not logged in");
        return false;
      }

      var timestampNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
      // Both gaps must be exceeded. Example: last reply 1000, now 4601: 1000+3600 < 4601 is due,
      // and a request is sent only if the last one was before 4591.
      if (
          _timestampLastRequest + LICENSE_TOKEN_RENEW_THROTTLE < timestampNow &&
          _timestampLastResponse + LICENSE_TOKEN_RENEW_PERIOD < timestampNow)
      {
        // Request new token asynchronously in a separate thread if required
        string email = _licenseToken.Email;
        string productKey = _licenseToken.ProductKey;
        // The default token has null strings. Tokens decoded from disk or built above have
        // non-null ones, so they qualify.
        if (email != null && productKey != null)
        {
          // Set before the thread starts, so calls within the next ten seconds do not start
          // another request.
          _timestampLastRequest = timestampNow;

          // The thread only computes a Response and enqueues it. The token change happens in a
          // later AcquireSession call.
          Thread thread = new Thread(() =>
          {
            var validity = RequestLicenseTokenValidity(email, productKey, GetSystemInfo(), licenseServerPluginID);
            // An unreachable server enqueues nothing, so network trouble never signs the user out.
            // Only an explicit 0 reply does.
            if (validity == -1) { return; } // Failed to reach license server, ignore timeouts.

            Response response = new Response
            {
              Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
              ValidityEnd = validity,
              Email = email,
              ProductKey = productKey
            };

            Dbg("Enqueuing server response");
            // The reply's Timestamp advances _timestampLastResponse when it is dequeued, which
            // postpones the next renewal.
            _serverResponses.Enqueue(response);
          });
          thread.Start();
        }
      }

      Dbg("Logged in");
      return true;
    }

    /// <summary>
    /// Removes the token file and clears the cached session. _attemptLogin is left as it is, so
    /// whether the next AcquireSession prompts depends on earlier cancels.
    /// </summary>
    public static void DropSession(string productName)
    {
      DeleteLicenseToken(productName);
      _licenseToken = new LicenseToken();
    }

    /// <summary>
    /// Builds the fingerprint from the runtime. Architectures other than x64 and Arm64, and systems
    /// other than Windows and macOS, map to Unknown.
    /// </summary>
    private static SystemInfo GetSystemInfo()
    {
      SystemInfo info = new SystemInfo
      {
        ProcessorArchitecture = ProcessorArchitecture.Unknown
      };
      switch (RuntimeInformation.ProcessArchitecture)
      {
        case Architecture.X64:
          info.ProcessorArchitecture = ProcessorArchitecture.X86_64;
          break;
        case Architecture.Arm64:
          info.ProcessorArchitecture = ProcessorArchitecture.Aarch64;
          break;
        default: break;
      }
      // The logical processor count, so any change in it invalidates a stored token.
      info.ProcessorCoreCount = (UInt32)Environment.ProcessorCount;
      info.OperatingSystem = OperatingSystem.Unknown;
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) { info.OperatingSystem = OperatingSystem.Windows; }
      else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) { info.OperatingSystem = OperatingSystem.macOS; }
      info.UserName = Environment.UserName;
      info.ComputerName = Environment.MachineName;
      return info;
    }

    /// <summary>
    /// Used on stored and typed keys. Regex.IsMatch throws on null, and callers only pass non-null
    /// strings once the default token is ruled out.
    /// </summary>
    private static Boolean LooksLikeAProductKey(string productKey)
    {
      return Regex.IsMatch(productKey, PRODUCT_KEY_PATTERN);
    }

    /// <summary>
    /// Four bytes that must open every token file.
    /// </summary>
    private static readonly byte[] _magicNumberBytes = { 113, 117, 98, 117 };

    /// <summary>
    /// Gets directories usually corresponding to app installation directory per user, e.g.:
    /// - Windows = %AppData%\Local
    /// - macOS = /Users/user/Library/Application Support
    /// </summary>
    private static string GetApplicationCacheDirectory()
    {
      // On platforms other than Windows and macOS it returns null, which turns reading into "no
      // token" and makes writing and deleting do nothing.
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
      {
        // Trailing separators are removed because callers join path parts with "/".
        return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).TrimEnd('/').TrimEnd('\\');
      }
      else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
      {
        // on macOS SpecialFolder.LocalApplicationData means Application Support
        // https://developer.apple.com/documentation/foundation/filemanager/searchpathdirectory
        return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).TrimEnd('/');
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// Returns the server's validity end in Unix seconds, 0 if that end is already past, or -1 if
    /// any step throws.
    /// </summary>
    private static long RequestLicenseTokenValidity(
      string email,
      string productKey,
      SystemInfo systemInfo,
      string licenseServerPluginID)
    {
      var timestampNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
      var timestampEnd = (long)0;
      try
      {
        var requestData = BuildRequestDataJson(email, productKey, systemInfo, licenseServerPluginID);

        // Posts the JSON body from BuildRequestDataJson and expects a plain integer in the reply.
        var request = WebRequest.CreateHttp("https://license.welretro.example/api/v1/license/validate");
        request.Method = "POST";
        request.Accept = "*/*";
        request.ContentType = "application/json";

        var bytes = Encoding.UTF8.GetBytes(requestData);
        request.ContentLength = bytes.Length;
        using (var stream = request.GetRequestStream())
        {
          stream.Write(bytes, 0, bytes.Length);
        }

        // GetResponse throws on non-success HTTP status codes, which ends in the catch and the -1
        // result.
        var response = (HttpWebResponse)request.GetResponse();
        var stream2 = response.GetResponseStream();
        var reader = new StreamReader(stream2, Encoding.UTF8);

        // The body is milliseconds. Integer division truncates, e.g. 5000999 becomes 5000.
        timestampEnd = Int64.Parse(reader.ReadToEnd()) / 1000; // convert back from ms to s

        Dbg($"Token valid for {timestampEnd - timestampNow} seconds ({(timestampEnd - timestampNow) / 60 / 60 / 24} days)");

        // An already-expired grant is reported as 0, which callers treat as a rejected key.
        if (timestampEnd < timestampNow)
        {
          timestampEnd = 0;
        }

        reader.Close();
        stream2.Close();
        response.Close();

        return timestampEnd;
      }
      catch { }

      // Reached only through the empty catch. Exceptions from building, sending, reading or
      // parsing all become -1.
      return -1;
    }

    /// <summary>
    /// Builds the body by concatenation. Enums appear by name, e.g. "X86_64", and the core count is
    /// sent as a quoted string.
    /// </summary>
    private static string BuildRequestDataJson(
      string email,
      string productKey,
      SystemInfo systemInfo,
      string licenseServerPluginID)
    {
      var json = new StringBuilder("{");
      json.Append("\"pluginId\":\"" + licenseServerPluginID + "\",");
      json.Append("\"email\":\"" + email + "\",");
      json.Append("\"key\":\"" + productKey + "\",");
      json.Append("\"fingerprint\":{");
      json.Append($"\"processorArchitecture\":\"{systemInfo.ProcessorArchitecture}\",");
      json.Append($"\"processorCoreCount\":\"{systemInfo.ProcessorCoreCount}\",");
      json.Append($"\"operatingSystem\":\"{systemInfo.OperatingSystem}\",");
      json.Append("\"userName\":\"" + systemInfo.UserName + "\",");
      json.Append("\"computerName\":\"" + systemInfo.ComputerName + "\"");
      json.Append("}");
      json.Append("}");
      return json.ToString();
    }

    /// <summary>
    /// Removes only the token file; the directories stay. Failures and missing paths are ignored.
    /// </summary>
    private static void DeleteLicenseToken(string productName)
    {
      // Get application directory
      var cacheDirRoot = GetApplicationCacheDirectory();
      if (cacheDirRoot == null) { return; }

      // Construct doubly- and triply-nested directory path, check if it exists
      var companyDir = cacheDirRoot + "/" + TOKEN_DIR_COMPANY;
      var productDir = companyDir + "/" + productName;
      var tokenPath = productDir + "/" + TOKEN_FILENAME;
      // The company directory is not checked separately. A missing productDir already implies the
      // token file cannot exist.
      if (!Directory.Exists(cacheDirRoot)) { return; }
      if (!Directory.Exists(productDir)) { return; }
      if (!File.Exists(tokenPath)) { return; }

      try
      {
        // Delete file
        File.Delete(tokenPath);
      }
      catch { }
    }

    /// <summary>
    /// Best-effort persistence: every failure returns silently, leaving the in-memory session in
    /// place.
    /// </summary>
    private static void WriteLicenseToken(LicenseToken token, string productName)
    {
      // Get application directory
      var cacheDirRoot = GetApplicationCacheDirectory();
      if (cacheDirRoot == null) { return; }

      // Construct doubly- and triply-nested directory path, check if it exists
      var companyDir = cacheDirRoot + "/" + TOKEN_DIR_COMPANY;
      var productDir = companyDir + "/" + productName;
      var tokenPath = productDir + "/" + TOKEN_FILENAME;
      if (!Directory.Exists(cacheDirRoot)) { return; }
      // CreateDirectory also creates the missing company directory in between.
      if (!Directory.Exists(productDir))
      {
        // Create directory
        try
        {
          Directory.CreateDirectory(productDir);
        }
        catch { return; }
      }

      try
      {
        // Write contents
        var data = EncodeLicenseToken(token);
        File.WriteAllBytes(tokenPath, data);
      }
      catch { }
    }

    /// <summary>
    /// Any missing path, unreadable file or bad content yields the default token, which callers
    /// read as "no token".
    /// </summary>
    private static LicenseToken ReadLicenseToken(string productName)
    {
      // Get application directory
      var cacheDirRoot = GetApplicationCacheDirectory();
      if (cacheDirRoot == null) { return new LicenseToken(); }

      // Construct doubly- and triply-nested directory path, check if it exists
      var companyDir = cacheDirRoot + "/" + TOKEN_DIR_COMPANY;
      var productDir = companyDir + "/" + productName;
      var tokenPath = productDir + "/" + TOKEN_FILENAME;
      if (!File.Exists(tokenPath)) { return new LicenseToken(); }

      try
      {
        // Read contents
        return DecodeLicenseToken(File.ReadAllBytes(tokenPath));
      }
      catch
      {
        return new LicenseToken();
      }
    }

    /// <summary>
    /// Layout: magic, version (uint32), start and end (int64), architecture, core count and OS
    /// (uint32), four uint32 byte lengths, then the four UTF-8 strings, giving a 52-byte fixed
    /// header. BinaryWriter writes little-endian.
    /// </summary>
    private static byte[] EncodeLicenseToken(LicenseToken token)
    {
      // Encoding.GetBytes throws on a null string, so a token with a null field is never written;
      // WriteLicenseToken's catch absorbs this.
      var userNameBytes = Encoding.UTF8.GetBytes(token.SystemInfo.UserName);
      var computerNameBytes = Encoding.UTF8.GetBytes(token.SystemInfo.ComputerName);
      var emailBytes = Encoding.UTF8.GetBytes(token.Email);
      var productKeyBytes = Encoding.UTF8.GetBytes(token.ProductKey);
      using (var stream = new MemoryStream())
      using (var writer = new BinaryWriter(stream))
      {
        // Must stay first and in the same order as DecodeLicenseToken reads it.
        writer.Write(_magicNumber());
        writer.Write(LICENSE_TOKEN_VERSION);
        writer.Write(token.ValidityStart);
        writer.Write(token.ValidityEnd);
        writer.Write((UInt32)token.SystemInfo.ProcessorArchitecture);
        writer.Write(token.SystemInfo.ProcessorCoreCount);
        writer.Write((UInt32)token.SystemInfo.OperatingSystem);
        var userNameBytesLength = (UInt32)userNameBytes.Length;
        var computerNameBytesLength = (UInt32)computerNameBytes.Length;
        var emailBytesLength = (UInt32)emailBytes.Length;
        var productKeyBytesLength = (UInt32)productKeyBytes.Length;
        writer.Write(userNameBytesLength);
        writer.Write(computerNameBytesLength);
        writer.Write(emailBytesLength);
        writer.Write(productKeyBytesLength);
        writer.Write(userNameBytes);
        writer.Write(computerNameBytes);
        writer.Write(emailBytes);
        writer.Write(productKeyBytes);
        writer.Flush();
        return stream.ToArray();
      }
    }

    /// <summary>
    /// Reads back the layout written by EncodeLicenseToken. A wrong magic or version, or a
    /// truncated header, returns the default token.
    /// </summary>
    private static LicenseToken DecodeLicenseToken(byte[] bytes)
    {
      using (var stream = new MemoryStream(bytes))
      using (var reader = new BinaryReader(stream))
      {
        try
        {
          // ReadUInt32 throws EndOfStreamException on short input, which the catch below turns
          // into the default token.
          if (reader.ReadUInt32() != _magicNumber()) { return new LicenseToken(); }
          if (reader.ReadUInt32() != LICENSE_TOKEN_VERSION) { return new LicenseToken(); }

          var validityStart = reader.ReadInt64();
          var validityEnd = reader.ReadInt64();
          var processorArchitectureUInt32 = reader.ReadUInt32();
          var processorArchitecture = ProcessorArchitecture.Unknown;
          // Values outside the enum become Unknown, which then fails the fingerprint comparison
          // unless the current machine is also Unknown.
          if (Enum.IsDefined(typeof(ProcessorArchitecture), processorArchitectureUInt32))
          {
            processorArchitecture = (ProcessorArchitecture)processorArchitectureUInt32;
          }
          var processorCoreCount = reader.ReadUInt32();
          var operatingSystemUInt32 = reader.ReadUInt32();
          var operatingSystem = OperatingSystem.Unknown;
          if (Enum.IsDefined(typeof(OperatingSystem), operatingSystemUInt32))
          {
            operatingSystem = (OperatingSystem)operatingSystemUInt32;
          }
          var userNameBytesLength = reader.ReadUInt32();
          var computerNameBytesLength = reader.ReadUInt32();
          var emailBytesLength = reader.ReadUInt32();
          var productKeyBytesLength = reader.ReadUInt32();
          // A length above int.MaxValue turns negative in the cast, and ReadBytes then throws. A
          // short file gives fewer bytes instead of an exception.
          var userNameBytes = reader.ReadBytes((int)userNameBytesLength);
          var computerNameBytes = reader.ReadBytes((int)computerNameBytesLength);
          var emailBytes = reader.ReadBytes((int)emailBytesLength);
          var productKeyBytes = reader.ReadBytes((int)productKeyBytesLength);

          var userName = Encoding.UTF8.GetString(userNameBytes);
          var computerName = Encoding.UTF8.GetString(computerNameBytes);
          var email = Encoding.UTF8.GetString(emailBytes);
          var productKey = Encoding.UTF8.GetString(productKeyBytes);
          // The nested initializer assigns fields of the SystemInfo member in place.
          return new LicenseToken
          {
            SystemInfo = {
              ProcessorArchitecture = processorArchitecture,
              ProcessorCoreCount = processorCoreCount,
              OperatingSystem = operatingSystem,
              UserName = userName,
              ComputerName = computerName
            },
            ValidityStart = validityStart,
            ValidityEnd = validityEnd,
            Email = email,
            ProductKey = productKey,
          };
        }
        catch
        {
          return new LicenseToken();
        }
      }
    }

    /// <summary>
    /// Reads the four magic bytes with BitConverter, in the machine's byte order, to match
    /// BinaryWriter's output on little-endian systems.
    /// </summary>
    private static UInt32 _magicNumber()
    {
      return BitConverter.ToUInt32(_magicNumberBytes, 0);
    }

    /// <summary>
    /// Receives all diagnostic messages. The empty body discards them.
    /// </summary>
    private static void Dbg(string message)
    {
    }
  }
}
