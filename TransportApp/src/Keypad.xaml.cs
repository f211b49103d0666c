/*
 * Asks for the save key in a popup of hex digit keys (up to four digits, as the key is shown).
 * Open returns the key entered, or -1 when the user cancels.
 */
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;

namespace TransportApp;

public partial class Keypad : CommunityToolkit.Maui.Views.Popup
{
    Page owner;

    public Keypad(Page page)
    {
        InitializeComponent();
        owner = page;

        for (int digit = 0; digit < 16; digit++)
        {
            var key = new Button { Text = digit.ToString("X"), Margin = 2, Style = (Style)Application.Current!.Resources["MyCustomButtonStyle"] };
            key.Clicked += Key_Clicked;
            keys.Add(key, digit % 4, 1 + digit / 4);
        }
        clearButton.Clicked += (s, e) => display.Text = "";
        cancelButton.Clicked += async (s, e) => await owner.ClosePopupAsync(-1);
        okButton.Clicked += async (s, e) => await owner.ClosePopupAsync(Convert.ToInt32("0" + display.Text, 16));
    }

    private void Key_Clicked(object? sender, EventArgs e)
    {
        if (sender is Button key && display.Text.Length < 4)
            display.Text += key.Text;
    }

    public async Task<int> Open()
    {
        var options = new PopupOptions
        {
            CanBeDismissedByTappingOutsideOfPopup = false,
            Shape = null
        };
        var result = await owner.ShowPopupAsync<int>(this, options);
        return result.Result;
    }
}
