/*
 * Mutable DTOs mirroring the backend's games list, each game's packages and one package's cheat
 * items; collections and required strings start non-null, so keys absent from the JSON leave empty
 * lists and strings.
 */
using System.Collections.Generic;

namespace DrariLor.Core;

// launcher-backend 接口返回的数据结构（camelCase JSON）。

/// <summary>/api/client/games 的 data：列表版本号 + 游戏。</summary>
public sealed class ClientGamesSummary
{
    /// <summary>
    /// The tests show this value sent back, quoted, in If-None-Match.
    /// </summary>
    public string Revision { get; set; } = "";
    public List<ClientGameSummary> Games { get; set; } = new();
}

public sealed class ClientGameSummary
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? NameEn { get; set; }
    public string? CoverUrl { get; set; }
    public bool Enabled { get; set; }
    public int SortOrder { get; set; }
    public string? CreatedAt { get; set; }
    public List<ClientZpkSummary> ZpkPackages { get; set; } = new();
}

public sealed class ClientZpkSummary
{
    public int Id { get; set; }
    public string? FileName { get; set; }
    public string? UpdatedAt { get; set; }
    /// <summary>
    /// TrainerView opens the package with the highest CheatItemCount.
    /// </summary>
    public int CheatItemCount { get; set; }
}

public sealed class RemoteCheatItem
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}
