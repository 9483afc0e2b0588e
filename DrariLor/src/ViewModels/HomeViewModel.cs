/*
 * Builds the home screen's game list for a WPF view. Construction starts an asynchronous fetch
 * from the remote config service. The dispatcher then rebuilds AllGames from the enabled server
 * games in display order, adding a local cover matched by normalized name and the largest cheat
 * item count among each game's packages. Games is the searchable view of AllGames and is rebuilt
 * whenever SearchText changes or the list is rebuilt. Selecting a game passes it to the main
 * window's trainer navigation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using DrariLor.Core;
using DrariLor.Models;

namespace DrariLor.ViewModels
{
    public class HomeViewModel : INotifyPropertyChanged
    {
        private readonly RemoteConfigService _remote = RemoteConfigService.Default;
        private string _searchText = "";
        /// <summary>
        /// Makes only the first completed load clear IsInitialLoading; later refreshes leave it
        /// alone.
        /// </summary>
        private bool _initialLoadCompleted;

        public ObservableCollection<GameInfo> AllGames { get; } = new();
        public ObservableCollection<GameInfo> Games { get; } = new();

        public string SearchText {
            get => _searchText;
            // IsSearchEmpty derives from _searchText, so it is raised here too, and the visible
            // list is refiltered at once.
            set { _searchText = value; OnPropertyChanged(nameof(SearchText)); OnPropertyChanged(nameof(IsSearchEmpty)); Filter(); }
        }
        public bool IsSearchEmpty => string.IsNullOrEmpty(_searchText);

        private bool _isInitialLoading = true;
        public bool IsInitialLoading
        {
            get => _isInitialLoading;
            private set { if (_isInitialLoading != value) { _isInitialLoading = value; OnPropertyChanged(nameof(IsInitialLoading)); } }
        }

        public System.Windows.Input.ICommand SelectGameCommand { get; }

        public HomeViewModel()
        {
            SelectGameCommand = new RelayCommand<GameInfo>(OnSelectGame);
            // Not awaited, so the constructor returns with empty lists and IsInitialLoading still
            // true until the fetch finishes.
            _ = LoadHomeGamesAsync();
        }

        private async Task LoadHomeGamesAsync()
        {
            var summary = await _remote.RefreshGamesAsync();
            // BuildGames changes collections bound to the UI, so it runs on the dispatcher thread
            // even if the await resumed elsewhere.
            Application.Current.Dispatcher.Invoke(() => BuildGames(summary));
            if (!_initialLoadCompleted)
            {
                _initialLoadCompleted = true;
                IsInitialLoading = false;
            }
        }

        public void Refresh()
        {
            // Reloads the list but does not show the loading state again, because
            // _initialLoadCompleted is already set.
            _ = LoadHomeGamesAsync();
        }

        private void OnSelectGame(GameInfo? game)
        {
            // A null parameter is ignored, and nothing happens if the main window is not a
            // MainWindow.
            if (game == null) return;
            (Application.Current.MainWindow as MainWindow)?.NavigateTrainer(game);
        }

        private void BuildGames(ClientGamesSummary? summary)
        {
            AllGames.Clear();
            // A null summary gives an empty list, which leaves AllGames and Games empty.
            var serverGames = summary?.Games ?? new List<ClientGameSummary>();

            // 本地图片文件名映射（games.json）
            var localImages = LoadGamesFromJson()
                .Where(g => !string.IsNullOrEmpty(g.Cover))
                .ToDictionary(g => NormalizeName(g.Name), g => g.Cover, StringComparer.OrdinalIgnoreCase);

            foreach (var g in OrderGamesForDisplay(serverGames.Where(g => g.Enabled)))
            {
                // With no local match, localCover stays null and is stored as an empty string.
                localImages.TryGetValue(NormalizeName(g.Name), out var localCover);

                // 该游戏下所有包（ClientZpkSummary）里最大的 CheatItemCount
                int modCount = 0;
                // Max throws on an empty sequence, so a game without packages keeps a count of 0.
                if (g.ZpkPackages.Count > 0)
                {
                    modCount = g.ZpkPackages.Max(p => p.CheatItemCount);
                }

                AllGames.Add(new GameInfo
                {
                    Id = g.Id.ToString(),
                    Name = g.Name,
                    NameEn = g.NameEn ?? "",
                    Cover = g.CoverUrl ?? "",
                    LocalCover = localCover ?? "",
                    Summary = g,
                    ModCount = modCount,
                });
            }

            // Applies the current search to the rebuilt list.
            Filter();
        }

        /// <summary>
        /// 首页显示顺序：设置了 sortOrder（大于 0）的靠前，sortOrder 小的靠前；sortOrder 相同则新游戏（创建时间较晚）靠前。
        /// sortOrder 未设置时视为 0，排在序区之后；创建时间为空/无法解析时视为最早（排在最后）。
        /// </summary>
        private static IEnumerable<ClientGameSummary> OrderGamesForDisplay(IEnumerable<ClientGameSummary> source)
        {
            // For sort orders 2, 0 and 1, the result is 1, then 2, then the 0 game; games that
            // share a value, including all the 0 games, go newest first.
            return source.ToList()
                .OrderBy(g => g.SortOrder > 0 ? 0 : 1)
                .ThenBy(g => g.SortOrder > 0 ? g.SortOrder : int.MaxValue)
                .ThenByDescending(g => TryParseCreatedAt(g.CreatedAt, out var dt) ? dt : DateTime.MinValue);
        }

        internal static bool TryParseCreatedAt(string? createdAt, out DateTime dt)
        {
            // RoundtripKind keeps the Kind given by an offset or a trailing Z. A null or
            // unparsable value returns false, and the sort then treats the date as
            // DateTime.MinValue.
            return DateTime.TryParse(createdAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dt);
        }

        private void Filter()
        {
            Games.Clear();
            // Trimming makes a whitespace-only search show every game; only Name is matched, never
            // NameEn.
            var q = SearchText.Trim();
            foreach (var g in AllGames)
            {
                if (string.IsNullOrEmpty(q) || g.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                    Games.Add(g);
            }
        }

        public static List<GameInfo> LoadGamesFromJson()
        {
            var list = new List<GameInfo>();
            try
            {
                var path = Path.Combine(AppDirHelper.AppDir, "Games", "games.json");
                // A missing file gives an empty list, so no local covers are matched.
                if (!File.Exists(path)) return list;
                var json = File.ReadAllText(path);
                using var doc = JsonDocument.Parse(json);
                foreach (var item in doc.RootElement.GetProperty("games").EnumerateArray())
                {
                    // A missing key makes GetProperty throw; the catch logs it and returns the
                    // entries collected so far.
                    if (!item.GetProperty("enabled").GetBoolean()) continue;
                    list.Add(new GameInfo
                    {
                        Id         = item.GetProperty("id").GetString()         ?? "",
                        Name       = item.GetProperty("name").GetString()       ?? "",
                        NameEn     = item.GetProperty("nameEn").GetString()     ?? "",
                        Process    = item.GetProperty("process").GetString()    ?? "",
                        Cover      = item.GetProperty("cover").GetString()      ?? "",
                        GameDir    = item.GetProperty("gameDir").GetString()    ?? "",
                        LocalCover = item.GetProperty("cover").GetString()      ?? "",
                    });
                }
            }
            catch (Exception ex) { Logger.Warn($"LoadGamesFromJson: {ex.Message}"); }
            return list;
        }

        public static string NormalizeName(string name)
        {
            // Keeps letters, digits and whitespace, then removes spaces and lowercases, so "Game
            // Two: Part" becomes "gametwopart".
            return new string(name.Where(c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c)).ToArray())
                .Replace(" ", "").ToLowerInvariant();
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Every caller in this class passes the property name explicitly, so the CallerMemberName
        /// default is not used here.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
