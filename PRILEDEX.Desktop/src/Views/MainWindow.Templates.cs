/*
 * Builds, in code, the control templates for content controls and the data template for one row of
 * the server list. The four presenter factories all call CreatePresenterTemplate with their own
 * padding, border and corner values, while the green filled template wraps its presenter in a
 * Border instead. Every template registers its parts under the PART_ names and passes the
 * templated control's content through BindPresenterContent. The row template takes two multi-value
 * converters from the window's resources, binds its visuals to the row's item, and reaches the
 * window's data context for the commands its two buttons run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PRILEDEX.Desktop.Converters;
using PRILEDEX.Desktop.Services;
using PRILEDEX.Shared.ViewModels;
using System.Net.Sockets;
using Avalonia.Threading;
using System.Threading.Channels;

namespace PRILEDEX.Desktop.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// These brushes are immutable and static, so every templated control shares the same
        /// instances and none of them can alter a colour for the others.
        /// </summary>
        private static readonly IBrush TransparentBrush = new ImmutableSolidColorBrush(Colors.Transparent);
        private static readonly IBrush LightGreenBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF81C784));
        private static readonly IBrush BlueGreyBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFB0BEC5));
        private static readonly IBrush GreenBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF4CAF50));

        /// <summary>
        /// The templates register their parts in the template's name scope under these names, so a
        /// part can be looked up by name from that scope.
        /// </summary>
        private const string ContentPresenterPartName = "PART_ContentPresenter";
        private const string BorderPartName = "PART_Border";

        private static FuncControlTemplate<ContentControl> CreatePaddedPresenterTemplate()
        {
            // Padding of 16 at the sides and 8 at top and bottom, with no border brush, a zero
            // border and no corner radius.
            return CreatePresenterTemplate(new Thickness(16, 8, 16, 8), null, new Thickness(0), null);
        }

        private static FuncControlTemplate<ContentControl> CreatePlainPresenterTemplate()
        {
            // Zero padding and zero border, so only the content and the transparent background
            // remain.
            return CreatePresenterTemplate(new Thickness(0), null, new Thickness(0), null);
        }

        private static FuncControlTemplate<ContentControl> CreateGreenOutlinedPresenterTemplate()
        {
            // A 1 px outline in LightGreenBrush with corner radius 6 and padding 8,6,8,6; the grey
            // variant below differs only in the brush.
            return CreatePresenterTemplate(new Thickness(8, 6, 8, 6), LightGreenBrush, new Thickness(1), new CornerRadius(6));
        }

        private static FuncControlTemplate<ContentControl> CreateGreyOutlinedPresenterTemplate()
        {
            return CreatePresenterTemplate(new Thickness(8, 6, 8, 6), BlueGreyBrush, new Thickness(1), new CornerRadius(6));
        }

        /// <summary>
        /// Here the root is a Border that carries the fill and the corners, and the presenter
        /// inside it carries the 12,6,12,6 padding, so the fill reaches the edges while the content
        /// is inset.
        /// </summary>
        private static FuncControlTemplate<ContentControl> CreateGreenFilledTemplate()
        {
            return new FuncControlTemplate<ContentControl>((parent, scope) =>
            {
                var border = new Border { Name = BorderPartName };
                scope.Register(BorderPartName, border);
                // Values are set at Template priority, so a local value set on the same property
                // still wins over them.
                border.SetValue(Border.BackgroundProperty, GreenBrush, BindingPriority.Template);
                border.SetValue(Border.BorderThicknessProperty, new Thickness(0), BindingPriority.Template);
                border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6), BindingPriority.Template);
                border.SetValue(Decorator.PaddingProperty, new Thickness(0), BindingPriority.Template);
                border.SetValue(Layoutable.MarginProperty, new Thickness(0), BindingPriority.Template);

                var presenter = new ContentPresenter { Name = ContentPresenterPartName };
                border.Child = presenter;
                scope.Register(ContentPresenterPartName, presenter);
                presenter.SetValue(ContentPresenter.PaddingProperty, new Thickness(12, 6, 12, 6), BindingPriority.Template);
                presenter.SetValue(Layoutable.MarginProperty, new Thickness(0), BindingPriority.Template);
                BindPresenterContent(presenter);

                return border;
            });
        }

        /// <summary>
        /// A null borderBrush leaves BorderBrush unset, and a null cornerRadius leaves CornerRadius
        /// unset. For example, CreatePaddedPresenterTemplate passes null, 0 and null, so its
        /// presenter gets only the transparent background, padding 16,8,16,8, a zero border and a
        /// zero margin.
        /// </summary>
        private static FuncControlTemplate<ContentControl> CreatePresenterTemplate(Thickness padding, IBrush borderBrush, Thickness borderThickness, CornerRadius? cornerRadius)
        {
            return new FuncControlTemplate<ContentControl>((parent, scope) =>
            {
                var presenter = new ContentPresenter { Name = ContentPresenterPartName };
                scope.Register(ContentPresenterPartName, presenter);
                // A transparent brush, unlike no background, makes the whole padded area take
                // pointer input.
                presenter.SetValue(ContentPresenter.BackgroundProperty, TransparentBrush, BindingPriority.Template);
                if (borderBrush != null)
                {
                    presenter.SetValue(ContentPresenter.BorderBrushProperty, borderBrush, BindingPriority.Template);
                }
                presenter.SetValue(ContentPresenter.BorderThicknessProperty, borderThickness, BindingPriority.Template);
                if (cornerRadius.HasValue)
                {
                    presenter.SetValue(ContentPresenter.CornerRadiusProperty, cornerRadius.Value, BindingPriority.Template);
                }
                presenter.SetValue(ContentPresenter.PaddingProperty, padding, BindingPriority.Template);
                presenter.SetValue(Layoutable.MarginProperty, new Thickness(0), BindingPriority.Template);
                BindPresenterContent(presenter);

                return presenter;
            });
        }

        /// <summary>
        /// The presenter reads its content, content template and both alignments from the
        /// ContentControl being templated; without these template bindings it would show nothing.
        /// </summary>
        private static void BindPresenterContent(ContentPresenter presenter)
        {
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
        }

        /// <summary>
        /// A row's DataContext is its item, so view model members are reached through the nearest
        /// Window ancestor's DataContext. For example, "ConnectCommand" becomes the path
        /// "DataContext.ConnectCommand".
        /// </summary>
        private static Binding WindowContextBinding(string path)
        {
            return new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            };
        }

        /// <summary>
        /// Each row is a Border holding a grid with the columns Auto,*,Auto,Auto: the status dot,
        /// the name and delay text, the connect button and the remove button. The text column takes
        /// the width left over, and both buttons keep their natural size.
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
                // The border is registered in the name scope passed in for this row, and the class
                // lets styles target every row.
                nameScope.Register("server-item", serverItem);
                serverItem.Classes.Add("server-item");
                // Background and border depend on both IsConnected and IsSelected, so each
                // MultiBinding passes the two values in that order. The converters are looked up
                // by key in the window's resources each time a row is built.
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
                // The dot's colour comes from the item's DelayColor string through
                // StringToBrushConverter, and its tooltip shows DelayText.
                statusDot.Bind(Border.BackgroundProperty, new Binding("DelayColor") { Converter = StringToBrushConverter.Instance });
                statusDot.Bind(ToolTip.TipProperty, new Binding("DelayText"));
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
                nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
                infoPanel.Children.Add(nameText);

                var statusText = new TextBlock
                {
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold
                };
                // The delay line uses the same DelayText and DelayColor pair as the dot, so the
                // text and the dot change together.
                statusText.Bind(TextBlock.TextProperty, new Binding("DelayText"));
                statusText.Bind(TextBlock.ForegroundProperty, new Binding("DelayColor") { Converter = StringToBrushConverter.Instance });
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
                // The command comes from the window's data context. An empty-path Binding passes
                // the row's item itself as the parameter, so one shared command knows which server
                // was clicked.
                connectButton.Bind(Button.CommandProperty, WindowContextBinding("ConnectCommand"));
                connectButton.Bind(Button.CommandParameterProperty, new Binding());
                connectButton.Classes.Add("primary");
                var connectText = new TextBlock();
                // The label follows the row's IsConnected through ConnectionTextConverter:
                // Disconnect on the connected row and Connect on every other row.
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
                // Bound the same way as the connect button: the window's RemoveServerCommand runs
                // with the row's item as its parameter.
                removeButton.Bind(Button.CommandProperty, WindowContextBinding("RemoveServerCommand"));
                removeButton.Bind(Button.CommandParameterProperty, new Binding());
                removeButton.Classes.Add("danger");
                grid.Children.Add(removeButton);

                return serverItem;
            });
        }
    }
}
