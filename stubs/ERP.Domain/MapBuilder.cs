// Stand-in for ERP.Domain: the warehouse map control, built in code. It shows the locations it is
// handed as tiles (no spreadsheet template is drawn): first one tile per group, then the locations of
// the selected group, coloured by how full they are, with the lit location marked.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ERP.Domain.Components.MapBuilder
{
    public class LocationInfo
    {
        public string Code { get; set; }
        public string Group { get; set; }
        public string Description { get; set; }
        public int? MaxPalletNumber { get; set; }
        public int? PalletNumber { get; set; }
    }

    public class MapBuilder : UserControl
    {
        /// <summary>
        /// Run with the location code when a location is clicked, or with "_" and the group name
        /// when a group is clicked; without a command a group click selects the group here.
        /// </summary>
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(MapBuilder));

        private readonly WrapPanel _tiles = new WrapPanel { Margin = new Thickness(4) };
        private readonly TextBlock _title = new TextBlock { FontSize = 18, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        private List<LocationInfo> _locations = new List<LocationInfo>();
        private string _litLocationCode;
        private string _selectedGroup;

        public MapBuilder()
        {
            var refresh = new Button { Content = "\u21BB", MinWidth = 40, Margin = new Thickness(4) };
            refresh.Click += async (sender, e) =>
            {
                if (UpdateLocations != null)
                {
                    await UpdateLocations();
                }
            };

            var header = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(refresh, Dock.Left);
            header.Children.Add(refresh);
            header.Children.Add(_title);

            var root = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            root.Children.Add(new ScrollViewer { Content = _tiles, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;
        }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        /// <summary>Asked to reload the locations (refresh button); the owner answers with UpdateStorages.</summary>
        public Func<Task> UpdateLocations { get; set; }

        /// <summary>The group whose locations are shown; null shows the groups.</summary>
        public string SelectedGroup
        {
            get => _selectedGroup;
            set
            {
                _selectedGroup = value;
                Redraw();
            }
        }

        public void UpdateStorages(List<LocationInfo> locations)
        {
            OnUi(() =>
            {
                _locations = locations ?? new List<LocationInfo>();
                Redraw();
            });
        }

        /// <summary>Marks the location with this code and opens its group.</summary>
        public void LightUpLocation(string code)
        {
            OnUi(() =>
            {
                _litLocationCode = code;
                var location = _locations.FirstOrDefault(x => x.Code == code);
                if (location != null)
                {
                    _selectedGroup = location.Group;
                }
                Redraw();
            });
        }

        private void OnUi(Action action)
        {
            if (Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                Dispatcher.Invoke(action);
            }
        }

        private void Redraw()
        {
            _tiles.Children.Clear();
            if (_selectedGroup == null)
            {
                _title.Text = string.Empty;
                foreach (var group in _locations.GroupBy(x => x.Group ?? string.Empty).OrderBy(x => x.Key))
                {
                    string name = group.Key;
                    bool lit = group.Any(x => x.Code == _litLocationCode);
                    var tile = Tile($"{name}\n{group.Sum(x => x.PalletNumber ?? 0)} / {group.Sum(x => x.MaxPalletNumber ?? 0)}",
                        Fill(group.Sum(x => x.PalletNumber ?? 0), group.Sum(x => x.MaxPalletNumber ?? 0)), lit);
                    tile.Click += (sender, e) =>
                    {
                        if (Command != null && Command.CanExecute("_" + name))
                        {
                            Command.Execute("_" + name);
                        }
                        else
                        {
                            SelectedGroup = name;
                        }
                    };
                    _tiles.Children.Add(tile);
                }
                return;
            }

            _title.Text = _selectedGroup;
            foreach (var location in _locations.Where(x => (x.Group ?? string.Empty) == _selectedGroup).OrderBy(x => x.Code))
            {
                string code = location.Code;
                var tile = Tile($"{code}\n{location.PalletNumber ?? 0} / {location.MaxPalletNumber ?? 0}",
                    Fill(location.PalletNumber ?? 0, location.MaxPalletNumber ?? 0), code == _litLocationCode);
                tile.ToolTip = location.Description;
                tile.Click += (sender, e) =>
                {
                    if (Command != null && Command.CanExecute(code))
                    {
                        Command.Execute(code);
                    }
                };
                _tiles.Children.Add(tile);
            }
        }

        private static Button Tile(string text, Brush background, bool lit)
        {
            return new Button
            {
                Content = new TextBlock { Text = text, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap },
                Width = 110,
                Height = 70,
                Margin = new Thickness(4),
                Background = background,
                BorderBrush = lit ? Brushes.Gold : Brushes.Gray,
                BorderThickness = new Thickness(lit ? 4 : 1)
            };
        }

        /// <summary>Green when empty, through yellow, to red when full.</summary>
        private static Brush Fill(int pallets, int maxPallets)
        {
            double ratio = maxPallets <= 0 ? (pallets > 0 ? 1 : 0) : Math.Min(1.0, (double)pallets / maxPallets);
            byte red = (byte)(ratio < 0.5 ? 120 + 270 * ratio : 255);
            byte green = (byte)(ratio < 0.5 ? 200 : 200 - 300 * (ratio - 0.5));
            return new SolidColorBrush(Color.FromRgb(red, green, 120));
        }
    }
}
