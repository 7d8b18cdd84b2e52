namespace DorroRen.Models;

/// <summary>Kinds of file a cycle ships. Names are used as-is on the wire.</summary>
public enum ChartType { Sectional, TerminalArea, Helicopter, IfrLow, IfrHigh, ApproachPlates, VectorData, KeyFile }

public enum VectorVendor { Dynon, Afs }

/// <summary>
/// Normal keeps the whole cycle; Window keeps only what fits in the plan's window once each
/// file is on every stick; Skip means the cache already holds the cycle, so nothing downloads.
/// </summary>
public enum DiskMode { Normal, Window, Skip }

public enum DownloadPhase { Idle, Preparing, Downloading, Writing, Verifying, Complete, Failed, Cancelled }

public enum StickLoadFailure { Cancelled, Disconnected, AccessDenied, WriteError, ValidationFailed }

public enum AutomationMode { Automatic, Manual }

/// <summary>Pending: sticks assigned, not all holding the target cycle yet.</summary>
public enum AircraftReadiness { Pending, Ready, Empty }

public enum AircraftVerification { NotVerified, Verifying, Verified, Mismatch, Failed }

public enum ProductGroup { VfrCharts, IfrEnroute, ApproachPlates }

/// <summary>Where a cycle stands on the chart server.</summary>
public enum CycleAvailability { Unpublished, Publishing, Available, Withdrawn }
