/*
 * One-way binding converter from a GameInfo card to a BitmapImage; any other value yields null,
 * and ConvertBack throws, so it suits only one-way bindings.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using DrariLor.Core;
using DrariLor.Models;

namespace DrariLor.Views;

/// <summary>
/// 游戏卡片封面：本地 Games/&lt;LocalCover&gt; 存在时用本地图，否则用服务端 Cover 地址，都没有则不显示。
/// </summary>
public sealed class GameCoverConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not GameInfo game) return null;
        if (!string.IsNullOrEmpty(game.LocalCover))
        {
            var local = Path.Combine(AppDirHelper.AppDir, "Games", game.LocalCover);
            // The local file is checked on every conversion, so a cover dropped into Games shows
            // up on the next rebind.
            if (File.Exists(local)) return new BitmapImage(new Uri(local, UriKind.Absolute));
        }
        return Uri.TryCreate(game.Cover, UriKind.Absolute, out var remote) ? new BitmapImage(remote) : null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
