/*
 * Signs a user in, or registers them, by posting credentials and a machine identifier to an OAuth
 * token endpoint, then keeps the returned token and exposes a readable status message through
 * change notifications. The machine identifier comes from WMI: the first processor's ID and drive
 * C's volume serial are joined, hashed with MD5 and formatted as a GUID. If WMI can't be queried
 * or either value is too short, a GUID stored in application settings is used instead, and a
 * random one is created and saved when none is stored. LoginStatus is the only property that
 * raises PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using RestSharp;
using RestSharp.Deserializers;
using System.IO;
using System.Net;

namespace FreedomPlatform
{
    public class AuthController : INotifyPropertyChanged
    {
        private RestClient oauthClient;
        /// <summary>
        /// Starts as an empty instance so OAuthAccessToken can be read or set before any login, and
        /// is replaced as a whole after a successful login.
        /// </summary>
        private OAuthToken oauthToken;
        private string loginStatus;

        public event PropertyChangedEventHandler PropertyChanged;
        
        public string OAuthAccessToken {
            get {
                return oauthToken.access_token;
            }
            set {
                oauthToken.access_token = value;
            }
        }

        public string LoginStatus
        {
            get
            {
                return loginStatus;
            }
            set
            {
                // Because of the equality check, assigning the same message again raises no second
                // event, so repeated failures with the same text cause no extra updates.
                if (value != loginStatus) {
                    loginStatus = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public AuthController() {
            oauthToken = new OAuthToken();
            oauthClient = new RestClient("https://auth.example/");
        }

        /// <summary>
        /// Returns true only for HTTP 200, and every other outcome returns false. The request is
        /// synchronous and blocks until a response or failure comes back.
        /// </summary>
        public bool OAuthLogin(string email, string password, bool register)
        {
            RestRequest req = new RestRequest("auth/oauth/token", Method.POST);
            req.AddParameter("username", email);
            req.AddParameter("password", password);
            req.AddParameter("scope", "email");
            // Computing this runs WMI queries and may write application settings, so each login
            // call can touch local configuration.
            req.AddParameter("hash", UniqueIdentifier());
            req.AddParameter("os", "windows");
            req.AddParameter("grant_type", "password");
            if (register) {
                req.AddParameter("register", true);
            }
            IRestResponse response = oauthClient.Execute(req);

            JsonDeserializer deserial = new JsonDeserializer();

            switch(response.StatusCode) {
                case HttpStatusCode.OK:
                    // Replaces the whole token object, so a value set earlier through
                    // OAuthAccessToken is discarded.
                    oauthToken = deserial.Deserialize<OAuthToken>(response);
                    LoginStatus = register ? "Registration successful" : "Sign in successful";
                    return true;
                case HttpStatusCode.BadRequest:
                    LoginStatus = "Username or password is incorrect";
                    return false;
                case HttpStatusCode.Unauthorized:
                    LoginStatus = "Username or password is incorrect";
                    return false;
                // RestSharp reports status 0 when no HTTP response was received, such as on a
                // network error.
                case 0:
                    LoginStatus = register ? "Registration failed" : "Sign in failed";
                    return false;
                default:
                    LoginStatus = "";
                    return false;
            }
        }

        public string UniqueIdentifier()
        {
            string cpuID = String.Empty;
            ManagementClass mc = new ManagementClass("win32_processor");
            ManagementObjectCollection moc;
            string logicalDrive = "C";
            try {
                moc = mc.GetInstances();
            } catch (System.Management.ManagementException) {
                RollbarDotNet.Rollbar.Report(
                    "Couldn't read management info",
                    RollbarDotNet.ErrorLevel.Error
                );
                return GetSavedUniqueIndentifier();
            }
            // Only the first processor returned is read. A null processorID becomes an empty
            // string, which the length check below sends to the fallback.
            foreach (ManagementObject mo in moc)
            {
                cpuID = mo.Properties["processorID"].Value?.ToString() ?? String.Empty;
                break;
            }
            // IDs of four characters or fewer, including empty ones, count as unusable.
            if (cpuID.Length <= 4) {
                RollbarDotNet.Rollbar.Report(
                    $"UID generator: CPU ID too short: {cpuID}",
                    RollbarDotNet.ErrorLevel.Error
                );
                return GetSavedUniqueIndentifier();
            }
            // Builds the WMI path win32_logicaldisk.deviceid="C:", so only drive C is ever
            // queried.
            ManagementObject dsk = new ManagementObject(@"win32_logicaldisk.deviceid=""" + logicalDrive +":\"");
            dsk.Get();
            string hardDriveSerial = dsk["VolumeSerialNumber"].ToString();
            if (hardDriveSerial.Length <= 4) {
                RollbarDotNet.Rollbar.Report(
                    $"UID generator: Hard drive serial too short: {hardDriveSerial}",
                    RollbarDotNet.ErrorLevel.Error
                );
                return GetSavedUniqueIndentifier();
            }
            //mix them together
            string systemUUIDstr = cpuID + hardDriveSerial;
            MD5 md5 = MD5.Create();
            // MD5 yields 16 bytes, exactly what the Guid byte-array constructor takes, so the same
            // CPU ID and volume serial give the same GUID string on the same machine.
            byte[] arrMixID = md5.ComputeHash(Encoding.Default.GetBytes(systemUUIDstr));
            Guid systemUUID = new Guid(arrMixID);
            return systemUUID.ToString();
        }

        /// <summary>
        /// Falls back to generating when reading the setting throws or returns empty, and the
        /// generated value is saved, so later fallbacks return the same identifier.
        /// </summary>
        private string GetSavedUniqueIndentifier() {
            string savedUniqueIdentifier ;
            try {
                savedUniqueIdentifier = Properties.Settings.Default.SystemUUID;
            } catch (Exception) {
                savedUniqueIdentifier = GenerateUniqueIndentifier();
            }
            if (savedUniqueIdentifier == "") {
                savedUniqueIdentifier = GenerateUniqueIndentifier();
            }
            return savedUniqueIdentifier ;
        }

        private string GenerateUniqueIndentifier()
        {
            string systemUUIDstr = Guid.NewGuid().ToString();
            Properties.Settings.Default.SystemUUID = systemUUIDstr;
            Properties.Settings.Default.Save();
            return systemUUIDstr;
        }

        /// <summary>
        /// CallerMemberName supplies the caller's name, so the LoginStatus setter raises the event
        /// for "LoginStatus" without passing a string.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            OnPropertyChanged(propertyName);
        }
        
        private void OnPropertyChanged(string propertyName)
        {
            // Skips raising the event when no handler is subscribed.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

    }

    /// Object representing our OAuth token. Values defined by the Javascript API helpers.
    public class OAuthToken
    {
        /// <summary>
        /// These property names match the JSON keys in the token response, which is how the
        /// deserializer fills them.
        /// </summary>
        public string access_token { get; set; }
        public string token_type { get; set; }
        public string refresh_token { get; set; }
        public string scope { get; set; }
    }
}
