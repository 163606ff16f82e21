/*
 * Holds string constants grouped by area (tray, connection, network check, free space, sign-in,
 * background window, message, sharing) that serve as tokens. Every value differs from every other,
 * so each name stands for its own string.
 */
namespace Midanix.Plus.Views {
    /// <summary>
    /// Because these are const, each value is copied into referencing assemblies at compile time,
    /// so changing a string requires rebuilding those callers.
    /// </summary>
    public static class Tokens {
        #region Tray Tokens

        public const string MetricsDisable = "MetricsDisableToken";

        #endregion Tray Tokens

        #region Connection token
        public const string Connecting = "ConnectingToken";
        public const string ConnectingRequest = "ConnectingRequestToken";
        public const string Rejected = "RejectedToken";
        public const string CancelConnect = "CancelConnectToken";
        public const string CancelConnectRequest = "CancelConnectRequestToken";
        public const string Disconnected = "DisconnectedToken";
        public const string DifferentVersionAccepted = "DifferentVersionAcceptedToken";
        #endregion

        #region
        /// <summary>
        /// Unlike most entries, these values omit the Token suffix and equal their field names
        /// exactly.
        /// </summary>
        public const string NetCheckSuccessed = "NetCheckSuccessed";
        public const string NetCheckFailed = "NetCheckFailed";
        public const string NetCheckNoAdapter = "NetCheckNoAdapter";

        #endregion

        #region
        public const string NoEnoughFreeSpace = "NoEnoughFreeSpace";

        #endregion
        #region
        public const string SignInToolTipsToken = "SignInToolTipsToken";

        #endregion

        #region Windows background token
        public const string GoHome = "GoHomeToken";
        public const string OpenEvritraID = "OpenEvritraIDToken";
        public const string CloseEvritraID = "CloseEvritraIDToken";
        #endregion

        #region SmartMessage token
        public const string DeleteSMSMessage="DeleteSMSMessageToken";
        #endregion

        #region sharing token
        /// <summary>
        /// These values also omit the Token suffix; any new entry should stay distinct from every
        /// existing value.
        /// </summary>
        public const string PermissionDenied = "PermissionDenied";
        public const string SendSMSFinished = "SendSMSFinished";
        #endregion
    }
}
