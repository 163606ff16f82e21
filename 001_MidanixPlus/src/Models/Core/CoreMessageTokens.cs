/*
 * Defines three string constants that serve as tokens naming peer-request, file-list and
 * browse-result messages.
 */
namespace Midanix.Plus.Models.Core {
    public class CoreMessageTokens {
        public const string PeerRequestedToken = "PeerRequested";
        public const string FileListReceivedToken = "FileListReceived";
        public const string BrowseResultToken = "BrowseResultToken";
    }
}
