using System;
using System.ComponentModel;
using RestSharp.Deserializers;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace FreedomPlatform
{
    /// AuthController is responsible for managing the interactions between Freedom's
    /// API in order to get the neccesary information and tokens in order to use the proxy.
    public class AuthController : INotifyPropertyChanged
    {
        private RestSharp.RestClient oauthClient;
        private OAuthToken oauthToken;
        private string loginStatus;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Reads from whatever token object OAuthLogin last stored; a successful login replaces the
        /// whole object.
        /// </summary>
        public string OAuthAccessToken
        {
            get { return oauthToken.access_token; }
            set { oauthToken.access_token = value; }
        }

        public string LoginStatus
        {
            get
            {
                return loginStatus;
            }
            set
            {
                // Raises PropertyChanged only when the text actually changes, so repeating the
                // same status notifies no one.
                if (value != loginStatus)
                {
                    loginStatus = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public AuthController()
        {
            oauthToken = new OAuthToken();
            oauthClient = new RestSharp.RestClient(Common.FreedomURI);
            oauthClient.Authenticator = new RestSharp.HttpBasicAuthenticator(Common.FreedomClientID, Common.FreedomClientSecret);
        }

        /// If register is true, try to register: if it's false: login.  It will return
        /// true if the call succeeded.  OAuthAccessToken will be updated if true.
        /// LoginStatus will be also be set to a human-readable string.
        public bool OAuthLogin(string email, string password, bool register)
        {
            var request = new RestSharp.RestRequest("auth/oauth/token", RestSharp.Method.POST);
            request.AddParameter("username", email);
            request.AddParameter("password", password);
            request.AddParameter("scope", "email");
            // Derived from hardware, so the same machine sends the same value on every login and
            // registration.
            request.AddParameter("hash", UniqueIdentifier());
            request.AddParameter("os", "windows");
            request.AddParameter("grant_type", "password");
            if (register)
            {
                request.AddParameter("register", true);
            }
            // Network failures do not throw here; they come back as status code 0, handled below.
            var response = oauthClient.Execute(request);

            var deserializer = new JsonDeserializer();

            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    // Replaces the token object, so a value set earlier through OAuthAccessToken
                    // is dropped.
                    oauthToken = deserializer.Deserialize<OAuthToken>(response);
                    this.LoginStatus = register ? "Registration successful" : "Sign in successful";
                    return true;
                case HttpStatusCode.BadRequest:
                case HttpStatusCode.Unauthorized:
                    // The error body must be a JSON object with a "message" key; without it the
                    // indexer throws KeyNotFoundException.
                    var parsed_response = deserializer.Deserialize<Dictionary<string, dynamic>>(response);
                    this.LoginStatus = parsed_response["message"];
                    return false;
                case 0:
                    this.LoginStatus = register ? "Registration failed" : "Sign in failed";
                    return false;
                default:
                    // Any other status clears the text rather than leaving the previous message.
                    this.LoginStatus = "";
                    return false;
            }
        }

        /// Returns a unique ID too be used as a hash for authentication.
        public string UniqueIdentifier()
        {
            var cpuID = string.Empty;
            var mc = new ManagementClass("win32_processor");
            var moc = mc.GetInstances();
            // Only the first processor is read; with none, or a null ID, cpuID stays empty.
            foreach (ManagementObject mo in moc)
            {
                cpuID = mo.Properties["processorID"].Value?.ToString() ?? string.Empty;
                break;
            }

            var diskLetter = "C";

            // Always the C: volume, whatever drive the program runs from.
            var WID = new ManagementObject("win32_logicaldisk.deviceid=\"" + diskLetter + ":\"");
            WID.Get();
            string volumeSerial = WID["VolumeSerialNumber"].ToString();
            string seed = cpuID + volumeSerial;
            var md5 = MD5.Create();
            byte[] myStringBytes = Encoding.Default.GetBytes(seed);
            // MD5 gives exactly 16 bytes, the length the Guid byte-array constructor requires.
            byte[] myHash = md5.ComputeHash(myStringBytes);
            var guid = new Guid(myHash);
            // Guid stores its first three groups little-endian, so this 36-character text (32 hex
            // digits and 4 hyphens) is not the hash in byte order.
            return guid.ToString();
        }

        //Property beginning functions notifier.
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // CallerMemberName supplies the caller's name, e.g. "LoginStatus" from that setter.
            OnPropertyChanged(propertyName);
        }

        //Property changed function, stating that "No one has subscribed to the PropertyChanged event
        //then PropertyChanged is null, and we should avoid the NullReferenceException by simply not
        //invoking the event."
        private void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
