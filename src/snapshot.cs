/*
 * Holds one collected range as plain data: a snapshot carries the range and collection times as
 * strings and owns a list of checks, and each check owns the events it observed. Constructors set
 * schema version 1 and start the lists empty.
 */
using System.Collections.Generic;

namespace CrashCart {
// Strictly collected events. Schema only; no interpretation is added here.
public sealed class Snapshot {
 internal RestartReview Restarts;
 public int schemaVersion {get;set;}
 public string origin {get;set;}
 public string startUtc {get;set;}
 public string endUtc {get;set;}
 public string collectedUtc {get;set;}
 public List<Check> checks {get;set;}
 public Snapshot(){schemaVersion=1;checks=new List<Check>();}
}

public sealed class Check {
 public string source {get;set;}
 public string status {get;set;}
 public string detail {get;set;}
 public List<Observation> events {get;set;}
 public Check(){events=new List<Observation>();}
}

public sealed class Observation {
 internal string UpdateKey;
 internal bool PackageBusy;
 public string type {get;set;}
 public string timeUtc {get;set;}
 /// <summary>
 /// The @ prefix only escapes the C# keyword; the property is named ref.
 /// </summary>
 public long? @ref {get;set;}
 public long? code {get;set;}
}
}
