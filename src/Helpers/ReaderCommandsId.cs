/*
 * Command identifier strings for reader actions: granting access, replying granted or denied,
 * access sequence monitoring, manual mode and blocking.
 */
namespace Ixdalin.MapViewer.Access.Helpers
{
    public static class ReaderCommandsId
    {
        public const string GrantAccessNormal = "ReaderGrantAccessNormal";
        public const string GrantAccessExtended = "ReaderGrantAccessExtended";
        public const string ReplyAccessGranted = "ReaderReplyAccessGranted";
        public const string ReplyAccessDenied = "ReaderReplyAccessDenied";
        /// <summary>
        /// The monitoring and manual mode values carry no "Reader" prefix, unlike the rest of this
        /// class.
        /// </summary>
        public const string EnableAccessSequenceMonitoring = "EnableAccessSequenceMonitoring";
        public const string DisableAccessSequenceMonitoring = "DisableAccessSequenceMonitoring";
        public const string EnableManualMode = "EnableManualMode";
        public const string DisableManualMode = "DisableManualMode";
        public const string Block = "ReaderBlock";
        public const string Unblock = "ReaderUnblock";
    }
}
