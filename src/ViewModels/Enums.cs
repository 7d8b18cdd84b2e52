namespace DorroRen.ViewModels;

public enum CycleTileState { NotAvailable, Available, DownloadedToComputer, Preparing, Downloading, CheckingStatus, ServerUnreachable }

/// <summary>What the inspection of a stick found. Tiles start at NotInspected.</summary>
public enum StickInspection { NotInspected, Inspecting, UpToDate, NeedsLoad }

public enum CardTagSeverity { Info, Warning, Error }

public enum CycleSelection { Served, Next, Current, Previous }

public enum Screen { Dashboard, Settings, Help, Log, Aircraft }

public enum VersionState { Current, OptionalUpdate, Unsupported }
