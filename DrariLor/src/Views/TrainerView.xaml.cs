/*
 * Shows one game's cheat items: the constructor fills in the name and starts an unawaited load
 * that picks a package, asks RemoteConfigService for its items, and either fills CheatList or
 * leaves a message in StatusText.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DrariLor.Core;
using DrariLor.Models;

namespace DrariLor.Views;

/// <summary>游戏修改器页：游戏名 + 该游戏修改项最多的包的修改项清单。</summary>
public partial class TrainerView : UserControl
{
    public TrainerView(GameInfo game)
    {
        InitializeComponent();
        GameName.Text = game.Name;
        _ = LoadCheatItemsAsync(game);
    }

    private async Task LoadCheatItemsAsync(GameInfo game)
    {
        // 与首页卡片的修改数一致：取 CheatItemCount 最大的包
        var zpk = game.Summary?.ZpkPackages.MaxBy(p => p.CheatItemCount);
        // Null when Summary is null or the game has no packages, because MaxBy returns null on an
        // empty sequence.
        if (zpk == null)
        {
            StatusText.Text = "该游戏暂无修改包";
            return;
        }
        StatusText.Text = "加载中…";
        var items = await RemoteConfigService.Default.FetchCheatItemsAsync(game.Summary!.Id, zpk.Id, zpk.UpdatedAt);
        if (items == null)
        {
            StatusText.Text = "修改项加载失败";
            return;
        }
        StatusText.Text = "";
        CheatList.ItemsSource = items;
    }

    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
        (Application.Current.MainWindow as MainWindow)?.NavigateHome();
    }
}
