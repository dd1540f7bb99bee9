/*
 * Holds app-wide constants: the service address and client credentials for token requests, the
 * analytics token handed to the proxy process, polling intervals and an updater path.
 */
using System;

namespace FreedomPlatform
{
    /// Strings we use across the app
    public static class Common
    {
        public const string FreedomURI = "https://service.example/";
        /// <summary>
        /// AuthController sends the client ID and secret as HTTP basic credentials on every token
        /// request.
        /// </summary>
        public const string FreedomClientID = "YOUR_CLIENT_ID";
        public const string FreedomClientSecret = "YOUR_CLIENT_SECRET";
        public const bool UsingDevServer = false;
        /// <summary>
        /// Passed to the proxy executable as its -mixpanel-token argument.
        /// </summary>
        public const string MixpanelToken = "YOUR_MIXPANEL_TOKEN";
        public const string FreedomColor = "#FF6EC05D";

        public static readonly TimeSpan NormalStatusPollingInterval = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan NormalUserInfoPollingInterval = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Enhanced intervals poll faster: status every 30 seconds instead of 5 minutes.
        /// </summary>
        public static readonly TimeSpan EnhancedStatusPollingInterval = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan EnhancedUserInfoPollingInterval = TimeSpan.FromMinutes(4);

        public const string updaterPath = "updater.exe";
    }
}
