using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using PRILEDEX.Shared.ViewModels;

namespace PRILEDEX.Desktop.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Item templates get the server item as their DataContext, so commands that live on the
        /// window's view model must be reached by walking up to the Window and binding through its
        /// DataContext.
        /// </summary>
        private static Binding WindowContextBinding(string path)
        {
            return new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            };
        }

        /// <summary>
        /// Builds each row in code; every plain Binding inside resolves against the server item,
        /// not the window.
        /// </summary>
        private IDataTemplate CreateServerItemTemplate()
        {
            return new FuncDataTemplate<object>((item, nameScope) =>
            {
                var serverItem = new Border
                {
                    Name = "server-item",
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 10, 12, 10)
                };
                // Registering in the name scope lets styles or lookups find this border by name
                // inside each generated row.
                nameScope.Register("server-item", serverItem);
                serverItem.Classes.Add("server-item");
                // Background and border both depend on the same two flags, so a row that is
                // connected and selected at once is resolved by the converter, not by two
                // competing bindings.
                serverItem.Bind(Border.BackgroundProperty, new MultiBinding
                {
                    Converter = (IMultiValueConverter)this.FindResource("ConnectedBgMultiConverter"),
                    Bindings = { new Binding("IsConnected"), new Binding("IsSelected") }
                });
                serverItem.Bind(Border.BorderBrushProperty, new MultiBinding
                {
                    Converter = (IMultiValueConverter)this.FindResource("ConnectedBorderMultiConverter"),
                    Bindings = { new Binding("IsConnected"), new Binding("IsSelected") }
                });

                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto")
                };
                serverItem.Child = grid;

                var statusDot = new Border
                {
                    Width = 10,
                    Height = 10,
                    CornerRadius = new CornerRadius(5),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0)
                };
                Grid.SetColumn(statusDot, 0);
                statusDot.Bind(Border.BackgroundProperty, new Binding("StatusBrush"));
                statusDot.Bind(ToolTip.TipProperty, new Binding("StatusText"));
                grid.Children.Add(statusDot);

                var infoPanel = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0),
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                Grid.SetColumn(infoPanel, 1);
                grid.Children.Add(infoPanel);

                var nameText = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 15,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(0, 0, 0, 4)
                };
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                infoPanel.Children.Add(nameText);

                var statusText = new TextBlock
                {
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold
                };
                statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
                // The status text shares the dot's brush so its colour always matches the dot.
                statusText.Bind(TextBlock.ForegroundProperty, new Binding("StatusBrush"));
                infoPanel.Children.Add(statusText);

                var connectButton = new Button
                {
                    Padding = new Thickness(10, 8, 10, 8),
                    FontSize = 11,
                    Margin = new Thickness(0, 0, 8, 0),
                    MinWidth = 44,
                    MinHeight = 36,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(connectButton, 2);
                connectButton.Bind(Button.CommandProperty, WindowContextBinding("ConnectCommand"));
                // An empty Binding passes the row's own item, so the window command knows which
                // server to act on.
                connectButton.Bind(Button.CommandParameterProperty, new Binding());
                connectButton.Classes.Add("primary");
                var connectText = new TextBlock();
                // The button label comes from IsConnected through the converter, so it switches
                // between connect and disconnect without a separate property.
                connectText.Bind(TextBlock.TextProperty, new Binding("IsConnected")
                {
                    Converter = MainWindowViewModel.ConnectionTextConverter
                });
                connectButton.Content = connectText;
                grid.Children.Add(connectButton);

                var removeButton = new Button
                {
                    Content = "✕",
                    FontSize = 12,
                    Padding = new Thickness(10, 8, 10, 8),
                    MinWidth = 36,
                    MinHeight = 36,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(removeButton, 3);
                removeButton.Bind(Button.CommandProperty, WindowContextBinding("RemoveServerCommand"));
                // As with connect, the command parameter is the row's item, which tells the window
                // which server to remove.
                removeButton.Bind(Button.CommandParameterProperty, new Binding());
                removeButton.Classes.Add("danger");
                grid.Children.Add(removeButton);

                return serverItem;
            });
        }
    }
}
