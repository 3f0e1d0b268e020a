/*
 * Numeric codes shared with peers: the "type" values of JSON messages, the action codes of
 * SdlAction and the two application modes.
 */
namespace Communication.Common
{
    /// <summary>
    /// The "type" of a JSON message.
    /// </summary>
    public enum NDataType
    {
        CONNECT_REQUEST = 0,
        CONNECT_RESPONSE = 1,
        DISCONNECT_REQUEST = 2,
        CLIENT_REQUEST = 3,
        CLIENT_RESPONSE = 4,
        /// <summary>
        /// StartPackageTrans sends SERVER_CLIENT_REQUEST to offer a package, and the answer goes
        /// out as SERVER_RESPONSE.
        /// </summary>
        SERVER_CLIENT_REQUEST = 5,
        SERVER_RESPONSE = 6,
        SETTING_REQUEST = 7,
        /// <summary>
        /// Sent by TransMngQuickPost's hello.
        /// </summary>
        B_WLB_GETINFO_REQUEST = 10,
        B_WLB_GETINFO_2RESPON = 11,
        B_FILE_N_PACK_REQ = 12,
        B_FILE_N_PACK_RES = 13,
        PROTOCOL_HEART_PACKAGE = 999,
    }

    public enum SdlAction
    {
        SDL_ACCEPT = 1,
        SDL_DISCONNECT = 2,
        SDL_OVER = 3,
    }

    public enum EMApplicationMode
    {
        QuickPost,
        ScreenCopy,
    }
}
