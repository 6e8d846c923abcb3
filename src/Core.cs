/*
 * Loads evidence snapshots from an embedded demo resource or from a file, decodes their JSON into
 * Snapshot, Check and Observation objects under size and count limits, and writes text back to
 * disk by swapping in a finished temporary file. Demo and ReadSnapshot both go through Decode,
 * which rejects a Home case document and passes the parsed dictionary to DecodeSnapshotFields, the
 * single validator. The origin label is set after decoding: the embedded resource is always
 * "demo", and a file keeps "demo" only if it says so or, having no origin, matches the embedded
 * demo exactly. Every other file becomes "imported".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace CrashCart
{
    internal static class Core
    {
        /// <summary>
        /// Used both as the file-length limit and as the serializer's JSON length limit: 8 * 1024 *
        /// 1024 = 8,388,608.
        /// </summary>
        private const int MaxBytes = 8 * 1024 * 1024;
        private const int MaxChecks = 64;
        /// <summary>
        /// A single budget shared by all checks in one snapshot, not a per-check limit.
        /// </summary>
        private const int MaxObservations = 20000;
        /// <summary>
        /// The invariant culture, for stamps and numbers that must not follow this PC's settings.
        /// </summary>
        internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static Assessment Assess(Snapshot snapshot)
        {
            return Rules.Assess(snapshot);
        }

        internal static Snapshot Demo()
        {
            // The name must match the embedded resource exactly. An unknown name gives a null
            // stream, which the next line turns into a clear error.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CrashCart.demo.json"))
            {
                if (stream == null) throw new InvalidOperationException("The built-in example is missing.");
                using (StreamReader reader = new StreamReader(stream))
                {
                    // The demo passes through the same validator as imported files, so a malformed
                    // resource fails with the same InvalidDataException.
                    Snapshot demo = Decode(reader.ReadToEnd());
                    demo.origin = "demo";
                    return demo;
                }
            }
        }

        internal static Snapshot ReadSnapshot(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Length is checked in bytes before anything is read, so an oversized file is
                // rejected without being loaded.
                if (stream.Length > MaxBytes) throw new InvalidDataException("Snapshots must be 8 MiB or smaller.");
                // The throwing UTF-8 decoder rejects malformed byte sequences instead of
                // substituting replacement characters. A byte-order mark may still select another
                // Unicode encoding.
                using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true), true))
                {
                    Snapshot snapshot = Decode(reader.ReadToEnd());
                    // IsLegacyDemo returns false for any non-empty origin, so only files without
                    // an origin can be relabeled "demo". Any other value, including an
                    // unrecognized one, is overwritten with "imported".
                    if (snapshot.origin != "demo") snapshot.origin = IsLegacyDemo(snapshot) ? "demo" : "imported";
                    return snapshot;
                }
            }
        }

        private static bool IsLegacyDemo(Snapshot snapshot)
        {
            // v0.2 Home cases did not yet carry origin. Keep its distinct label.
            if (!string.IsNullOrEmpty(snapshot.origin)) return false;
            // The embedded demo is decoded again on every call. All three timestamps must match as
            // strings before the more costly comparison runs.
            Snapshot demo = Demo();
            if (snapshot.startUtc != demo.startUtc || snapshot.endUtc != demo.endUtc
                || snapshot.collectedUtc != demo.collectedUtc) return false;
            // Without the raised length limit, serializing a large check list could throw instead
            // of comparing. Equality requires the same checks and events in the same order.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = MaxBytes };
            return serializer.Serialize(snapshot.checks) == serializer.Serialize(demo.checks);
        }

        private static Snapshot Decode(string json)
        {
            // RecursionLimit bounds nesting depth and MaxJsonLength bounds input length. Input
            // beyond either limit makes the serializer throw.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = MaxBytes, RecursionLimit = 32 };
            // A top-level array or scalar gives a null root. DecodeSnapshotFields then rejects it
            // through the version check.
            IDictionary<string, object> root = serializer.DeserializeObject(json) as IDictionary<string, object>;
            if (root != null && CaseHandoff.Format.Equals(Field(root, "format")))
                throw new InvalidDataException("Open the original Home case ZIP so Desktop can show both the evidence and the owner's summary.");
            return DecodeSnapshotFields(root);
        }

        // Shared by a bare snapshot and by the evidence in a .ccase ZIP.
        // Using one decoder keeps validation identical for both file formats.
        internal static Snapshot DecodeSnapshotFields(IDictionary<string, object> root)
        {
            // Number accepts integer and digit-string values, so both 2 and "2" pass. A fractional
            // or boolean version becomes -1 and is rejected.
            long? version = root == null ? null : Number(root, "schemaVersion");
            long[] acceptedVersions = new[] { 1L, 2L };
            if (version == null || Array.IndexOf(acceptedVersions, version.Value) < 0)
            {
                throw new InvalidDataException("Open a version 1 or 2 evidence snapshot.");
            }
            // Arrays deserialize as object[]. A missing or non-array field is refused, but an
            // empty array is accepted.
            object[] rows = Field(root, "checks") as object[];
            if (rows == null || rows.Length > MaxChecks)
            {
                throw new InvalidDataException("The snapshot requires a checks array with at most 64 entries.");
            }
            // Fields of the wrong JSON type become null through the as-casts instead of raising an
            // error.
            Snapshot snapshot = new Snapshot
            {
                schemaVersion = (int)version.Value,
                origin = Field(root, "origin") as string,
                startUtc = Field(root, "startUtc") as string,
                endUtc = Field(root, "endUtc") as string,
                collectedUtc = Field(root, "collectedUtc") as string
            };
            int observations = 0;
            foreach (object item in rows)
            {
                IDictionary<string, object> row = item as IDictionary<string, object>;
                // Entries that are not objects are skipped, so the decoded list can be shorter
                // than the input array.
                if (row == null) continue;
                Check check = new Check
                {
                    source = Field(row, "source") as string,
                    status = Field(row, "status") as string,
                    detail = Field(row, "detail") as string
                };
                object[] events = Field(row, "events") as object[];
                if (events != null)
                {
                    // The count is added before the events are walked. For example, checks with
                    // 15,000 and 6,000 events reach 21,000 on the second check and throw.
                    observations += events.Length;
                    if (observations > MaxObservations)
                        throw new InvalidDataException("This snapshot exceeds the 20,000-record import limit.");
                    foreach (object eventItem in events)
                    {
                        IDictionary<string, object> detail = eventItem as IDictionary<string, object>;
                        // A non-object entry is kept as a null placeholder. It still counts toward
                        // the limit and keeps the other entries in position.
                        check.events.Add(detail == null ? null : new Observation
                        {
                            type = Field(detail, "type") as string,
                            timeUtc = Field(detail, "timeUtc") as string,
                            @ref = Number(detail, "ref"),
                            code = Number(detail, "code")
                        });
                    }
                }
                else check.events = null;
                snapshot.checks.Add(check);
            }
            return snapshot;
        }

        private static object Field(IDictionary<string, object> row, string key)
        {
            object value;
            // Returns null both for an absent key and for an explicit JSON null.
            return row.TryGetValue(key, out value) ? value : null;
        }

        private static long? Number(IDictionary<string, object> row, string key)
        {
            object value = Field(row, key);
            if (value == null) return null;
            // NumberStyles.None rejects signs, spaces and decimals. For example, -5, " 5" and
            // "5.0" all yield -1, as does any value beyond the range of long.
            if (!(value is string) && !(value is int) && !(value is long)) return -1;
            long parsed;
            return long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.None, CultureInfo.InvariantCulture, out parsed) ? parsed : -1;
        }

        internal static void SaveSnapshot(string path, Snapshot snapshot)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = MaxBytes };
            WriteText(path, serializer.Serialize(Rules.Normalize(snapshot)));
        }

        internal static bool IsFileInUse(Exception error)
        {
            if (!(error is IOException)) return false;
            // The low 16 bits hold the Win32 error code. Codes 32 and 33 are the sharing and lock
            // violations.
            int code = error.HResult & 0xffff;
            return code == 32 || code == 33;
        }

        internal static void WriteText(string path, string content)
        {
            WriteFile(path, delegate(FileStream stream)
            {
                // leaveOpen is true, so disposing the writer flushes the text but leaves the
                // stream open for WriteFile to flush to disk and close.
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true))
                    writer.Write(content);
            });
        }

        internal static void WriteFile(string path, Action<FileStream> write)
        {
            string fullPath = Path.GetFullPath(path);
            // The temporary file sits in the target's directory, so the final replace or move
            // stays on one volume. The random name avoids collisions.
            string temp = Path.Combine(Path.GetDirectoryName(fullPath), ".crashcart-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // CreateNew fails instead of overwriting if a file with that name already exists.
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    write(stream);
                    // Flushing through to disk before the swap means the target is only replaced
                    // by fully written content.
                    stream.Flush(true);
                }
                // File.Replace needs an existing target, so a new file is moved into place
                // instead. The finally block removes the temporary file only when the write or
                // swap failed.
                if (File.Exists(fullPath)) File.Replace(temp, fullPath, null);
                else File.Move(temp, fullPath);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
