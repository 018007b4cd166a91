using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PRILEDEX.Desktop.Models;
using PRILEDEX.Desktop.Services;
using System.Net.Sockets;
using Avalonia.Threading;
using System.Threading.Channels;
using DesktopPRILEDEXServer.Services;

namespace PRILEDEX.Desktop.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Immutable brushes can be shared as statics across every control that uses these
        /// templates. The background is fully transparent rather than null, so the whole padded
        /// area still takes pointer input.
        /// </summary>
        private static readonly IBrush TransparentBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0x00FFFFFF));
        private static readonly IBrush LightGreenBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF81C784));
        private static readonly IBrush BlueGreyBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFB0BEC5));
        private static readonly IBrush GreenBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF4CAF50));

        /// <summary>
        /// These part names let the control and its styles find the template's parts through the
        /// name scope.
        /// </summary>
        private const string ContentPresenterPartName = "PART_ContentPresenter";
        private const string BorderPartName = "PART_Border";

        private static FuncControlTemplate<ContentControl> CreatePaddedPresenterTemplate()
        {
            return CreatePresenterTemplate(new Thickness(16, 8, 16, 8), null, new Thickness(0), null);
        }

        private static FuncControlTemplate<ContentControl> CreatePlainPresenterTemplate()
        {
            return CreatePresenterTemplate(new Thickness(0), null, new Thickness(0), null);
        }

        private static FuncControlTemplate<ContentControl> CreateGreenOutlinedPresenterTemplate()
        {
            return CreatePresenterTemplate(new Thickness(8, 6, 8, 6), LightGreenBrush, new Thickness(1), new CornerRadius(6));
        }

        private static FuncControlTemplate<ContentControl> CreateGreyOutlinedPresenterTemplate()
        {
            return CreatePresenterTemplate(new Thickness(8, 6, 8, 6), BlueGreyBrush, new Thickness(1), new CornerRadius(6));
        }

        private static FuncControlTemplate<ContentControl> CreateGreenFilledTemplate()
        {
            return new FuncControlTemplate<ContentControl>((parent, scope) =>
            {
                // The border draws the green fill and rounded corners, and its padding is zero.
                // The inner spacing comes from the presenter's padding, 12 at the sides and 6 at
                // the top and bottom.
                var border = new Border { Name = BorderPartName };
                scope.Register(BorderPartName, border);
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
        /// A null borderBrush or cornerRadius leaves that property unset, so it keeps whatever the
        /// presenter would otherwise get. Each call returns a new template, and its lambda builds a
        /// fresh presenter for every control it is applied to.
        /// </summary>
        private static FuncControlTemplate<ContentControl> CreatePresenterTemplate(Thickness padding, IBrush borderBrush, Thickness borderThickness, CornerRadius? cornerRadius)
        {
            return new FuncControlTemplate<ContentControl>((parent, scope) =>
            {
                var presenter = new ContentPresenter { Name = ContentPresenterPartName };
                scope.Register(ContentPresenterPartName, presenter);
                // Values are set at template priority, so a local value still overrides them.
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
        /// Without these bindings the presenter would show nothing. They forward the host control's
        /// content, content template and both content alignments.
        /// </summary>
        private static void BindPresenterContent(ContentPresenter presenter)
        {
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
        }
    }
}
