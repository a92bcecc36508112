// ---------------------------------------------------------------
// Class : - PathSelection
// ---------------------------------------------------------------
// Summary :
//    Folder entry: a text box, a Browse button (raises Click) and
//    an error line under them (ErrorText, hidden when empty)
// ---------------------------------------------------------------
// Inheritance Relationship
// ---------------------------------------------------------------
//  UserControl -> PathSelection
// ---------------------------------------------------------------
namespace WixInstallBAControls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Media;

    public class PathSelection : UserControl
    {
        #region Members

        /// <summary>
        /// Binds two-way by default, so a page's binding on Text gets the user's edits back without
        /// Mode=TwoWay.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text", typeof(string), typeof(PathSelection),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextChanged));

        public static readonly DependencyProperty ErrorTextProperty = DependencyProperty.Register(
            "ErrorText", typeof(string), typeof(PathSelection), new PropertyMetadata(string.Empty, OnErrorTextChanged));

        public static readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent(
            "Click", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PathSelection));

        public static readonly RoutedEvent TextChangedEvent = EventManager.RegisterRoutedEvent(
            "TextChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PathSelection));

        private readonly TextBlock _errorTextBlock;

        #endregion

        #region Constructors

        public PathSelection()
        {
            var textBox = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };
            // PropertyChanged trigger: each keystroke updates Text and raises TextChanged, not
            // just the loss of focus.
            textBox.SetBinding(TextBox.TextProperty, new Binding("Text") { Source = this, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

            var browseButton = new Button { Content = "Browse...", MinWidth = 80, Margin = new Thickness(8, 0, 0, 0) };
            // Re-raised with the PathSelection as source; ButtonClick_BrowseFolder returns at once
            // unless its sender is a PathSelection.
            browseButton.Click += (sender, e) => this.RaiseEvent(new RoutedEventArgs(ClickEvent, this));

            // Collapsed, so it takes no space until ErrorText holds text.
            this._errorTextBlock = new TextBlock { Foreground = Brushes.Red, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

            // Two columns: the text box stretches, the button takes its own width; the error line
            // is a second row spanning both.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(browseButton, 1);
            Grid.SetRow(this._errorTextBlock, 1);
            Grid.SetColumnSpan(this._errorTextBlock, 2);
            grid.Children.Add(textBox);
            grid.Children.Add(browseButton);
            grid.Children.Add(this._errorTextBlock);
            this.Content = grid;
        }
        #endregion

        #region Events

        public event RoutedEventHandler Click
        {
            add { this.AddHandler(ClickEvent, value); }
            remove { this.RemoveHandler(ClickEvent, value); }
        }

        public event RoutedEventHandler TextChanged
        {
            add { this.AddHandler(TextChangedEvent, value); }
            remove { this.RemoveHandler(TextChangedEvent, value); }
        }

        #endregion

        #region Properties

        public string Text
        {
            get { return (string)this.GetValue(TextProperty); }
            set { this.SetValue(TextProperty, value); }
        }

        public string ErrorText
        {
            get { return (string)this.GetValue(ErrorTextProperty); }
            set { this.SetValue(ErrorTextProperty, value); }
        }

        #endregion

        #region Methods (private)

        /// <summary>
        /// Runs only when Text really changes, whether it was typed, bound or set by the Browse
        /// dialog.
        /// </summary>
        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var pathSelection = (PathSelection)d;
            pathSelection.RaiseEvent(new RoutedEventArgs(TextChangedEvent, pathSelection));
        }

        private static void OnErrorTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var pathSelection = (PathSelection)d;
            string errorText = e.NewValue as string;
            pathSelection._errorTextBlock.Text = errorText ?? string.Empty;
            // Null or empty text hides the line; a null value is shown as empty.
            pathSelection._errorTextBlock.Visibility = string.IsNullOrEmpty(errorText) ? Visibility.Collapsed : Visibility.Visible;
        }

        #endregion
    }
}
