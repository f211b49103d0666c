/*
 * Part of the MAUI platform stand-in: when the host is started by hand, the user's answers to
 * alerts, action sheets and file pickers are read from standard input.
 */
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Storage;

namespace MauiHost
{
    static class ConsoleUser
    {
        public static Task<bool> AnswerAlert(AlertArguments a)
        {
            Console.WriteLine($"[{a.Title}] {a.Message}");
            if (a.Cancel == null) return Task.FromResult(true);
            Console.Write($"  {a.Accept} (y) / {a.Cancel} (n)? ");
            return Task.FromResult(Console.ReadLine()?.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase) == true);
        }

        public static Task<string?> AnswerActionSheet(ActionSheetArguments a)
        {
            var buttons = a.Buttons.ToList();
            Console.WriteLine($"[{a.Title}]");
            for (int i = 0; i < buttons.Count; i++) Console.WriteLine($"  {i + 1}: {buttons[i]}");
            Console.Write("  choice (empty to cancel)? ");
            return Task.FromResult(int.TryParse(Console.ReadLine(), out var n) && n > 0 && n <= buttons.Count ? buttons[n - 1] : a.Cancel);
        }

        public static Task<string?> PickFile(PickOptions? options)
        {
            Console.Write($"[{options?.PickerTitle ?? "Pick a file"}] path (empty to cancel)? ");
            var path = Console.ReadLine()?.Trim();
            return Task.FromResult(string.IsNullOrEmpty(path) ? null : path);
        }
    }
}
