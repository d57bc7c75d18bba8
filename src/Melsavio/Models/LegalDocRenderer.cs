/*
 * Turns a Markdown-like text file into a list of styled PrivacyBlock entries for display. The file
 * is looked up under the application's base directory first, then resolved against the current
 * directory. Each non-blank line is sorted by its prefix into a heading, subheading, bullet, "Last
 * updated" note or plain paragraph. The local function P strips link and bold markup and appends
 * the block. A missing file or a read exception produces a single message block rather than an
 * exception.
 */
using System.Text.RegularExpressions;
using Avalonia.Media;
using Melsavio.ViewModels;

namespace Melsavio.ViewModels;

public static class LegalDocRenderer
{
    public static List<PrivacyBlock> Render(string fileName, string notFoundLabel)
    {
        var blocks = new List<PrivacyBlock>();
        // These brushes are built fresh on each call and shared by every block that the call
        // returns.
        var heading = new SolidColorBrush(Color.Parse("#d8ecf8"));
        var heading2 = new SolidColorBrush(Color.Parse("#b6d9fc"));
        var body = new SolidColorBrush(Color.Parse("#c7d3ea"));
        var dim = new SolidColorBrush(Color.Parse("#81899b"));

        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, fileName);
            // This fallback resolves the name against the current working directory, so a relative
            // path still works when the file is not beside the executable.
            if (!File.Exists(path)) path = Path.GetFullPath(fileName);
            if (!File.Exists(path))
            {
                P(notFoundLabel, 14, FontWeight.Medium, body, new Avalonia.Thickness(0));
                return blocks;
            }

            // The prefix checks do not clash: "## Title" fails StartsWith("# ") because its second
            // character is '#', not a space.
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.TrimEnd();
                if (string.IsNullOrWhiteSpace(line)) continue;

                if (line.StartsWith("# "))
                    P(line[2..].Trim(), 22, FontWeight.Bold, heading, new Avalonia.Thickness(0, 0, 0, 4));
                else if (line.StartsWith("## "))
                    P(line[3..].Trim(), 16, FontWeight.SemiBold, heading2, new Avalonia.Thickness(0, 16, 0, 4));
                else if (line.StartsWith("- ") || line.StartsWith("* "))
                    P(line[2..].Trim(), 14, FontWeight.Medium, body, new Avalonia.Thickness(4, 3, 0, 3), "•");
                else if (line.StartsWith("Last updated", StringComparison.OrdinalIgnoreCase))
                    P(line, 13, FontWeight.Medium, dim, new Avalonia.Thickness(0, 0, 0, 8));
                else
                    P(line, 14, FontWeight.Medium, body, new Avalonia.Thickness(0, 6, 0, 0));
            }
        }
        catch (Exception ex)
        {
            // Any blocks already added before the failure are kept, and the error message is
            // appended after them.
            P("Could not load this document: " + ex.Message, 14, FontWeight.Medium, body, new Avalonia.Thickness(0));
        }

        return blocks;

        static string Strip(string s)
        {
            // For example, "[Terms](x)" becomes "Terms" and "**Note**" becomes "Note"; unmatched
            // or nested markup is left unchanged.
            s = Regex.Replace(s, @"\[([^\]]+)\]\([^)]+\)", "$1");
            s = Regex.Replace(s, @"\*\*([^*]+)\*\*", "$1");
            return s;
        }

        void P(string text, double size, FontWeight weight, IBrush brush, Avalonia.Thickness margin, string bullet = "")
            => blocks.Add(new PrivacyBlock
            {
                Text = Strip(text),
                FontSize = size,
                FontWeight = weight,
                Foreground = brush,
                Margin = margin,
                Bullet = bullet
            });
    }
}
