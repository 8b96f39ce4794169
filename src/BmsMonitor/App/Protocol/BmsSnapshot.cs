/*
 * Immutable record holding one view of battery-pack readings. Each measurement is nullable, so
 * values not yet received stay null, and State starts with placeholder text.
 */
using BmsMonitor.App.Can;

namespace BmsMonitor.App.Protocol;

/// <summary>
/// Cell and temperature lists hold nullable entries, so single channels can be missing while the
/// others are filled.
/// </summary>
public sealed record BmsSnapshot(
    double? PackVoltage = null,
    double? PackCurrent = null,
    int? Soc = null,
    double? MaximumCellVoltage = null,
    double? MinimumCellVoltage = null,
    int? MaximumTemperature = null,
    int? MinimumTemperature = null,
    double? LowVoltageBattery = null,
    IReadOnlyList<double?>? CellVoltages = null,
    IReadOnlyList<double?>? Temperatures = null,
    string State = "等待报文",
    IReadOnlyList<string>? Faults = null,
    DateTime? LastUpdated = null);
