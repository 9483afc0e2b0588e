/*
 * Mutable card model; Summary stays null for games without backend data, which makes TrainerView
 * report that no package exists, and LocalCover names a file under Games.
 */
using DrariLor.Core;

namespace DrariLor.Models;

/// <summary>首页卡片上的一款游戏：服务端信息 + 本地 games.json 的封面。</summary>
public class GameInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string NameEn { get; set; } = "";
    public string Process { get; set; } = "";
    public string Cover { get; set; } = "";
    public string GameDir { get; set; } = "";
    public string LocalCover { get; set; } = "";
    public int ModCount { get; set; }
    public ClientGameSummary? Summary { get; set; }
}
