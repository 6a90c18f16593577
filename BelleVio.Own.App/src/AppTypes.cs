namespace BelleVio.Own.App;

/// <summary>Where the shown fight comes from; Idle is the empty start.</summary>
public enum DataMode { Idle, Capture, Demo, Pcap, Replay, History }

/// <summary>What the meter ranks by; Dps is the default of the settings.</summary>
public enum MeterMetric { Dps, Hps }

/// <summary>Global hotkey actions; the value plus one is the Win32 hotkey id, the name is the settings key.</summary>
public enum HotkeyAction { Lock, Reset, Hide, Metric, Layout, Arrange, CubeNorth, CubeCalibrate }

/// <summary>Overlay modes in the order of the panel's combo box.</summary>
public enum OverlayLayout { Auto, Combat, Full, Mini }

/// <summary>Optional meter columns; the average rate is always shown.</summary>
[Flags]
public enum OverlayColumns { None = 0, CurrentRate = 1, Total = 2, Share = 4, Critical = 8, Taken = 16, Deaths = 32, Power = 64 }

/// <summary>State of the loot catalogue lookup for the current target.</summary>
public enum LootLoadState { Idle, Loading, Ready, Partial, Absent, Error, Unavailable }

/// <summary>A point on the cube compass drawing.</summary>
public readonly record struct CompassPoint(double X, double Y);
