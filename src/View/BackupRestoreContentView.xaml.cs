using Freda_Maui.Events;
using Freda_Maui.Model;
using Freda_Maui.ViewModels;

namespace Freda_Maui.View;

public partial class BackupRestoreContentView : ContentView, IFredaContentView
{
    public BackupRestoreContentView()
    {
        InitializeComponent();
    }

    private sealed partial class LogEntryTemplate
    {
        internal object LoadDataTemplate()
        {
            var grid = new Grid
            {
                Margin = new Thickness(0, 2, 0, 0),
                Padding = new Thickness(4, 0, 2, 0)
            };

            var timeStampColumn = new ColumnDefinition();
            // Bindings resolve against each log entry, so the entry must expose ViewInstance; this
            // keeps the timestamp column the same width on every row.
            timeStampColumn.SetBinding(ColumnDefinition.WidthProperty, new Binding("ViewInstance.ListViewLabelWidth"));
            grid.ColumnDefinitions.Add(timeStampColumn);
            // The level column has a fixed width of 80.
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(80)));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            var timeStampLabel = CreateLabel("timeStamp");
            grid.Add(timeStampLabel, 0, 0);

            var levelLabel = CreateLabel("level");
            grid.Add(levelLabel, 1, 0);

            var messageLabel = CreateLabel("message");
            // Character wrapping inside the star column lets long messages break onto extra lines
            // instead of widening the row.
            messageLabel.LineBreakMode = LineBreakMode.CharacterWrap;
            grid.Add(messageLabel, 2, 0);

            return grid;
        }

        private static Label CreateLabel(string textPath)
        {
            var label = new Label
            {
                FontSize = 15,
                FontFamily = "FiraMonoRegular",
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            };
            label.SetBinding(Label.TextProperty, new Binding(textPath));
            // The colour also comes through the entry's ViewInstance, so rows follow the theme's
            // foreground colour.
            label.SetBinding(Label.TextColorProperty, new Binding("ViewInstance.UiForegroundBrush"));
            return label;
        }
    }
}
