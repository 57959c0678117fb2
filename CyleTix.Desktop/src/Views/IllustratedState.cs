using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace CyleTix.Desktop.Views;

public enum IllustratedStateKind { WindowsCleanup, CleanMac }

/// <summary>An icon for the kind of state, with a title and a text; hidden until SetState.</summary>
public sealed class IllustratedState : Grid
{
    private readonly PathIcon _icon = new() { Width = 32, Height = 32, Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _title = new();
    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap };

    public IllustratedState()
    {
        ColumnDefinitions = new ColumnDefinitions("Auto,*");
        _title.Classes.Add("h3");
        _text.Classes.Add("muted");

        var texts = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(texts, 1);
        texts.Children.Add(_title);
        texts.Children.Add(_text);

        Children.Add(_icon);
        Children.Add(texts);
        IsVisible = false;
    }

    public void SetState(IllustratedStateKind kind, string title, string text)
    {
        var key = kind == IllustratedStateKind.WindowsCleanup ? "IconBroom" : "IconHardDisk";
        _icon.Data = Application.Current?.FindResource(key) as Geometry;
        _title.Text = title;
        _text.Text = text;
        IsVisible = true;
    }

    public void ClearState()
    {
        _title.Text = null;
        _text.Text = null;
        IsVisible = false;
    }
}
