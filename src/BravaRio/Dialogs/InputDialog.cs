using System.Windows;
using System.Windows.Controls;

namespace BravaRio.Dialogs;

/// <summary>Asks for one line of text.</summary>
public sealed class InputDialog : FormDialog
{
    private readonly Func<string> _read;

    private InputDialog(string title, string label, string value, string? okText, bool password)
    {
        Title = title;
        var panel = new StackPanel { Width = 380 };
        panel.Children.Add(Lbl(label));
        Control field;
        if (password)
        {
            var box = new PasswordBox { Password = value };
            _read = () => box.Password;
            field = box;
            Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        }
        else
        {
            var box = new TextBox { Text = value };
            _read = () => box.Text;
            field = box;
            Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        }
        panel.Children.Add(field);
        panel.Children.Add(Buttons(okText ?? "OK", Accept));
        Content = panel;
    }

    /// <summary>The entered text (also an empty one), or null when cancelled.</summary>
    public static string? Show(Window? owner, string title, string label, string value,
        string? okText = null, bool password = false)
    {
        var dialog = new InputDialog(title, label, value, okText, password);
        Place(dialog, owner);
        return dialog.ShowDialog() == true ? dialog._read() : null;
    }
}
