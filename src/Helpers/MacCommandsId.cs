/*
 * Command identifier strings for start, synchronize, switch, state query and access sequence
 * monitoring, plus threat level activation and deactivation. Most values begin with "Mac", while
 * GetMacState puts it in the middle instead.
 */
namespace Ixdalin.MapViewer.Access.Helpers
{
    public static class MacCommandsId
    {
        public const string ColdStart = "MacColdStart";
        public const string WarmStart = "MacWarmStart";
        public const string Synchronize = "MacSynchronize";
        public const string Switch = "MacSwitch";
        public const string GetMacState = "GetMacState";
        /// <summary>
        /// These differ from the reader's monitoring identifiers only by the "Mac" prefix, which
        /// keeps the two sets distinct.
        /// </summary>
        public const string EnableAccessSequenceMonitoring = "MacEnableAccessSequenceMonitoring";
        public const string DisableAccessSequenceMonitoring = "MacDisableAccessSequenceMonitoring";

        /// <summary>
        /// A generic activation identifier with no level suffix, alongside fifteen numbered ones.
        /// </summary>
        public const string ActivateThreatLevel = "MacActivateThreatLevel";
        /// <summary>
        /// Numbered levels add a hyphen and a zero-padded two-digit suffix from 01 to 15, so level
        /// 7 is "MacActivateThreatLevel-07".
        /// </summary>
        public const string ActivateThreatLevel01 = "MacActivateThreatLevel-01";
        public const string ActivateThreatLevel02 = "MacActivateThreatLevel-02";
        public const string ActivateThreatLevel03 = "MacActivateThreatLevel-03";
        public const string ActivateThreatLevel04 = "MacActivateThreatLevel-04";
        public const string ActivateThreatLevel05 = "MacActivateThreatLevel-05";
        public const string ActivateThreatLevel06 = "MacActivateThreatLevel-06";
        public const string ActivateThreatLevel07 = "MacActivateThreatLevel-07";
        public const string ActivateThreatLevel08 = "MacActivateThreatLevel-08";
        public const string ActivateThreatLevel09 = "MacActivateThreatLevel-09";
        public const string ActivateThreatLevel10 = "MacActivateThreatLevel-10";
        public const string ActivateThreatLevel11 = "MacActivateThreatLevel-11";
        public const string ActivateThreatLevel12 = "MacActivateThreatLevel-12";
        public const string ActivateThreatLevel13 = "MacActivateThreatLevel-13";
        public const string ActivateThreatLevel14 = "MacActivateThreatLevel-14";
        public const string ActivateThreatLevel15 = "MacActivateThreatLevel-15";

        /// <summary>
        /// Deactivation has a single identifier with no level suffix.
        /// </summary>
        public const string DeactivateThreatLevel = "MacDeactivateThreatLevel";
    }
}
