/*
 * Holds a fixed table of Windows event log signatures (channel, providers, event id), each paired
 * with a plain-language meaning and next step, and picks the one action to show first.
 * PriorityAction matches urgent table entries to a Snapshot's checks by Name. If none of those
 * checks has events, it falls back to the most serious WHEA hardware event from MostSerious. Find
 * looks up a single entry by Name.
 */
using System;
using System.Linq;

namespace CrashCart {
    internal sealed class IncidentGuide { internal const string ApplicationSymptom = "An app froze or closed";
    /// <summary>
    /// Providers is split from one pipe-separated string, so one entry can match several provider
    /// names, such as "Ntfs" and "Microsoft-Windows-Ntfs" for FileSystem.
    /// </summary>
    internal readonly string Name, Type, Channel, Label, Meaning, Next; internal readonly string[] Providers;
    internal readonly int Id;
    internal readonly bool Urgent;
        private IncidentGuide(string name, string type, string channel, string providers, int id, string label, string meaning, string next, bool urgent = false) {
        Name = name;
        Type = type;
        Channel = channel;
        Providers = providers.Split('|');
        Id = id;
        Label = label;
        Meaning = meaning;
        Next = next;
        Urgent = urgent; }
        /// <summary>
        /// Returns the first entry whose Name matches exactly and case-sensitively, or null when
        /// none does.
        /// </summary>
        internal static IncidentGuide Find(string name) { return Array.Find(All, x => x.Name == name); }
        /// <summary>
        /// Gathers events from every check whose source is "WHEA" and ranks them by
        /// HardwareGuide.Priority, highest first. Ties go to the larger timeUtc string under
        /// ordinal comparison. Returns null when there are no such events.
        /// </summary>
        internal static Observation MostSerious(Snapshot snapshot) {
            return snapshot.checks.Where(c => c.source == "WHEA").SelectMany(c => c.events)
                .OrderByDescending(e => HardwareGuide.Priority(e.type)).ThenByDescending(e => e.timeUtc, StringComparer.Ordinal)
                .FirstOrDefault();
        }
        internal static string PriorityAction(Snapshot data) {
            // An entry counts only when it is flagged Urgent and some check with a source equal to
            // its Name has at least one event. The list keeps the order of All.
            var urgent = All.Where(g => g.Urgent && data.checks.Any(c => c.source == g.Name && c.events.Count > 0)).ToList();
            // With both urgent entries present, the text reads "Bad block (Disk 7) and File system
            // error (NTFS 55). Check your backup…", which replaces each entry's own Next.
            if (urgent.Count > 1) return string.Join(" and ", urgent.Select(g => g.Label)) + ". Check your backup before further testing. If files are missing or inaccessible or the drive drops offline, stop using it and seek data recovery advice.";
            if (urgent.Count == 1) return urgent[0].Label + ". " + urgent[0].Next;
            // Gives null when there is no WHEA event or the top one's priority is not 3, so
            // lower-ranked hardware reports produce no priority action.
            var p = MostSerious(data); return p == null || HardwareGuide.Priority(p.type) != 3 ? null : HardwareGuide.Label(p.type) + ". " + HardwareGuide.Next(p.type); }
        /// <summary>
        /// Only DiskBlock and FileSystem set urgent to true, so they alone can reach the first two
        /// branches of PriorityAction.
        /// </summary>
        internal static readonly IncidentGuide[] All = new[] {
        new IncidentGuide("DiskBlock", "badBlock", "System", "disk", 7, "Bad block (Disk 7)", "High priority. Windows reported a bad block. This raises a risk to files but does not identify the failing part.", "Check your backup before further testing. If the drive is dropping offline or files cannot be read, stop using it and seek data recovery advice.", true),
        new IncidentGuide("FileSystem", "ntfs", "System", "Ntfs|Microsoft-Windows-Ntfs", 55, "File system error (NTFS 55)", "High priority. Windows reported file system corruption. This does not establish that the drive has failed.", "Verify a separate backup before attempting repairs. If files are missing or inaccessible, stop writing to the drive and seek help.", true),
        new IncidentGuide("DiskIO", "diskIO", "System", "disk", 51, "Disk I/O warning (Disk 51)", "Windows reported a problem during a storage operation. This can also involve removable devices.", "Check your backup and compare the warning time with file transfers or a drive disconnect. Look for repeats before blaming a drive.", false),
        new IncidentGuide("StorageReset", "reset", "System", "storahci|stornvme|storport|Microsoft-Windows-StorPort|iaStorA|iaStorAC|iaStorAVC|iaStorVD|storvsc", 129, "Storage reset (129)", "Windows reported a storage timeout and reset request. A delay can feel like a freeze. The cause is uncertain.", "Check whether the pauses coincide with repeated resets or disk retries. Confirm your backup before testing hardware.", false),
        new IncidentGuide("DiskRetry", "retry", "System", "disk", 153, "Disk retry (Disk 153)", "Windows retried a storage operation. A retry can delay an app and does not by itself prove a drive failure.", "Compare repeat warnings with pauses during file access. Check for nearby reset or file system errors.", false),
        new IncidentGuide("AppCrash", "crash", "Application", "Application Error", 1000, "App crash (1000)", "Windows recorded an application crash. This alone cannot explain a whole-PC freeze or identify a faulty module.", "Search Start for View reliability history. Open the failure near this time and check whether the same app failed on other days.", false),
        new IncidentGuide("AppHang", "hang", "Application", "Application Hang", 1002, "App hang (1002)", "An application stopped responding. Windows can log this after the hang began. Other apps may have kept working.", "Open View reliability history from Start. Compare the app and time with what froze. Note whether other apps still responded.", false)}; }
}
