/*
 * Plain data types for the GM panel: server and login status, audit log entries, command results,
 * and item and location presets. They hold values only, with defaults where fields are not
 * supplied, and the two preset types override ToString to give display text.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

namespace DalvaRio.Launcher.Core.Services;

/// <summary>
/// Reports separately whether the panel, the game server and the login server respond.
/// </summary>
public sealed class GmServerStatus
{
    public bool IsPanelOnline { get; set; }
    public bool ServerOnline { get; set; }
    public bool LoginOnline { get; set; }
    public string Message { get; set; } = "";
    /// <summary>
    /// Defaults apply when no port value is supplied.
    /// </summary>
    public int GamePort { get; set; } = 1281;
    public int LoginPort { get; set; } = 1237;
    public string EraName { get; set; } = "";
    public List<string> Characters { get; set; } = new();
}

/// <summary>
/// One audit record. Actor and target have placeholder defaults, so an entry without them still
/// shows text.
/// </summary>
public sealed class GmAuditEntry
{
    public bool Success { get; set; }
    public string Id { get; set; } = "";
    public string TimestampUtc { get; set; } = "";
    public string GmActor { get; set; } = "GM";
    /// <summary>
    /// Defaults to a dash when no character is named.
    /// </summary>
    public string TargetCharacter { get; set; } = "—";
    public string Category { get; set; } = "";
    public string Action { get; set; } = "";
    public string ItemsSummary { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>
/// Outcome of one GM command: a success flag and a message.
/// </summary>
public sealed class GmCommandResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>
/// An item preset; DefaultCount starts at 1.
/// </summary>
public sealed class ItemPresetModel
{
    public string Name { get; set; } = "";
    public long Id { get; set; }
    public int DefaultCount { get; set; } = 1;
    public string Category { get; set; } = "";
    /// <summary>
    /// For example, Name "Sword" with Id 42 gives "Sword [ID: 42]".
    /// </summary>
    public override string ToString() => $"{Name} [ID: {Id}]";
}

/// <summary>
/// A named point with X, Y and Z coordinates; ToString shows only the name.
/// </summary>
public sealed class LocationPresetModel
{
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public override string ToString() => Name;
}
