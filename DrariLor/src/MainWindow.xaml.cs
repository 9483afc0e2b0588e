/*
 * Swaps the window's Content: one HomeView lives for the whole session and is refreshed on each
 * return, while every trainer visit builds a new TrainerView for that game.
 */
using System.Windows;
using DrariLor.Core;
using DrariLor.Models;
using DrariLor.Views;

namespace DrariLor;

/// <summary>无边框主窗口（顶栏由 HomeView 自绘），在首页与修改器页之间切换。</summary>
public partial class MainWindow : Window
{
    private readonly HomeView _home = new();

    public MainWindow()
    {
        InitializeComponent();
        Content = _home;
        // 启动时检测一次新版本；全程静默不抛
        _ = VersionCheckService.CheckAsync();
    }

    public void NavigateTrainer(GameInfo game) => Content = new TrainerView(game);

    public void NavigateHome()
    {
        Content = _home;
        _home.Refresh();
    }
}
