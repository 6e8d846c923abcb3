/*
 * Holds the interpreted result for a range: an assessment carries a summary and next step,
 * findings that each list their supporting evidence, and per-source coverage with counts.
 * Constructors set schema version 1 and start every list empty rather than null.
 */
using System.Collections.Generic;
using System.Globalization;

namespace CrashCart {
public sealed class Assessment {
 internal RestartReview Restarts;
 public int schemaVersion {get;set;}
 public string ruleVersion {get;set;}
 public string startUtc {get;set;}
 public string endUtc {get;set;}
 public string collectedUtc {get;set;}
 public string summary {get;set;}
 public string nextStep {get;set;}
 public List<Finding> findings {get;set;}
 public List<Coverage> coverage {get;set;}
 public Assessment(){schemaVersion=1;findings=new List<Finding>();coverage=new List<Coverage>();}
}

public sealed class Finding {
 public string title {get;set;}
 public string interpretation {get;set;}
 public string nextStep {get;set;}
 public List<Evidence> evidence {get;set;}
 public Finding(){evidence=new List<Evidence>();}
}
public sealed class Evidence {
 internal string HardwareType;
 public string source {get;set;}
 public string timeUtc {get;set;}
 public long? @ref {get;set;}
 public long? code {get;set;}
 /// <summary>
 /// Formats code as 0x plus eight uppercase hex digits, so 80 gives 0x00000050; a null or negative
 /// code, or one above uint.MaxValue, gives null.
 /// </summary>
 internal string DisplayStopCode {get { return code.HasValue && code.Value >= 0 && code.Value <= uint.MaxValue ? "0x" + code.Value.ToString("X8", CultureInfo.InvariantCulture) : null; }}
}
public sealed class Coverage {
 public string source {get;set;}
 public string status {get;set;}
 public int count {get;set;}
 public string detail {get;set;}
}
}
