using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DeliveryRouting.Core.Abstractions;
using DeliveryRouting.Core.Models;

namespace DeliveryRouting.Core.Services;

/// <summary>
/// Writes directions as plain text or as the Markdown subset <see cref="MarkdownParser"/> reads.
/// Both carry the same content: title, totals, ordering method, warnings, then each leg with its
/// steps and the delivery's notes.
/// </summary>
public sealed class DirectionsFormatter : IDirectionsFormatter
{
    private const double MetersPerMile = 1609.344;
    private const double FeetPerMeter = 3.28084;

    /// <summary>Inline markup and table pipes, escaped wherever user text appears.</summary>
    private static readonly Regex InlineMarkup = new("[\\\\*_`\\[\\]<>|#]", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>A line start that would open a list item ("- ", "+ ", "1. ").</summary>
    private static readonly Regex LeadingListMarker = new("^([-+]|\\d{1,9}(?=\\.))", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly char[] LineBreaks = ['\r', '\n'];

    /// <inheritdoc />
    public string FormatDistance(double meters, DistanceUnit unit)
    {
        var culture = CultureInfo.InvariantCulture;
        if (unit == DistanceUnit.Miles)
        {
            // Under a tenth of a mile (about 530 ft) reads better in feet.
            var miles = meters / MetersPerMile;
            return miles < 0.1
                ? (meters * FeetPerMeter).ToString("0", culture) + " ft"
                : miles.ToString("0.0", culture) + " mi";
        }

        return Math.Round(meters) < 1000
            ? meters.ToString("0", culture) + " m"
            : (meters / 1000).ToString("0.0", culture) + " km";
    }

    /// <inheritdoc />
    public string FormatDuration(TimeSpan duration)
    {
        // Whole minutes; a short but non-zero time shows as 1 min rather than 0.
        var minutes = (int)Math.Round(duration.TotalMinutes, MidpointRounding.AwayFromZero);
        if (duration > TimeSpan.Zero) minutes = Math.Max(1, minutes);
        return minutes < 60
            ? minutes.ToString(CultureInfo.InvariantCulture) + " min"
            : string.Format(CultureInfo.InvariantCulture, "{0} h {1:00} min", minutes / 60, minutes % 60);
    }

    /// <inheritdoc />
    public string ToText(RouteResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var units = result.Options.Units;
        var text = new StringBuilder();
        var title = Title(result);
        text.AppendLine(title).AppendLine(new string('=', title.Length));
        text.AppendLine("Total distance: " + FormatDistance(result.TotalDistanceMeters, units));
        text.AppendLine("Driving time: " + FormatDuration(result.TotalDuration));
        text.AppendLine("Deliveries: " + DeliveryCount(result).ToString(CultureInfo.InvariantCulture));
        if (!string.IsNullOrEmpty(result.OptimizationMethod))
        {
            text.AppendLine("Stop order: " + result.OptimizationMethod);
        }

        if (result.Warnings.Count > 0)
        {
            text.AppendLine().AppendLine("Notes:");
            foreach (var warning in result.Warnings) text.AppendLine("  - " + Indent(warning, "    "));
        }

        for (var i = 0; i < result.Legs.Count; i++)
        {
            var leg = result.Legs[i];
            text.AppendLine()
                .AppendLine($"{i + 1}. {leg.From.Label} → {leg.To.Label} — {FormatDistance(leg.DistanceMeters, units)}, {FormatDuration(leg.Duration)}");
            for (var s = 0; s < leg.Steps.Count; s++)
            {
                text.AppendLine($"   {s + 1}. {leg.Steps[s].Instruction}{StepDistance(leg.Steps[s], units)}");
            }

            if (!string.IsNullOrWhiteSpace(leg.To.Delivery?.Notes))
            {
                const string label = "   Delivery notes: ";
                text.AppendLine(label + Indent(leg.To.Delivery!.Notes!, new string(' ', label.Length)));
            }
        }

        return text.ToString();
    }

    /// <inheritdoc />
    public string ToMarkdown(RouteResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var units = result.Options.Units;
        var md = new StringBuilder();
        md.AppendLine(Heading(1, Escape(Title(result)))).AppendLine();
        // Two trailing spaces keep each total on its own line within one paragraph.
        md.AppendLine("**Total distance:** " + FormatDistance(result.TotalDistanceMeters, units) + "  ");
        md.AppendLine("**Driving time:** " + FormatDuration(result.TotalDuration) + "  ");
        md.Append("**Deliveries:** " + DeliveryCount(result).ToString(CultureInfo.InvariantCulture));
        if (!string.IsNullOrEmpty(result.OptimizationMethod))
        {
            md.AppendLine("  ").Append("**Stop order:** " + Escape(result.OptimizationMethod));
        }

        md.AppendLine().AppendLine();
        foreach (var warning in result.Warnings)
        {
            md.AppendLine(Quote("**Note:** ", warning)).AppendLine();
        }

        if (result.Legs.Count > 0)
        {
            md.AppendLine("| # | From | To | Distance | Time |").AppendLine("|---:|---|---|---:|---:|");
            for (var i = 0; i < result.Legs.Count; i++)
            {
                var leg = result.Legs[i];
                md.AppendLine($"| {i + 1} | {Escape(leg.From.Label)} | {Escape(leg.To.Label)} | " +
                              $"{FormatDistance(leg.DistanceMeters, units)} | {FormatDuration(leg.Duration)} |");
            }

            md.AppendLine();
        }

        for (var i = 0; i < result.Legs.Count; i++)
        {
            var leg = result.Legs[i];
            md.AppendLine(Heading(2, $"{i + 1}. {Escape(leg.From.Label)} → {Escape(leg.To.Label)}")).AppendLine();
            for (var s = 0; s < leg.Steps.Count; s++)
            {
                md.AppendLine($"{s + 1}. {Escape(leg.Steps[s].Instruction)}{StepDistance(leg.Steps[s], units)}");
            }

            if (leg.Steps.Count > 0) md.AppendLine();
            if (!string.IsNullOrWhiteSpace(leg.To.Delivery?.Notes))
            {
                md.AppendLine(Quote("**Delivery notes:** ", leg.To.Delivery!.Notes!)).AppendLine();
            }
        }

        return md.ToString();
    }

    /// <inheritdoc />
    public string Format(RouteResult result, bool asMarkdown) => asMarkdown ? ToMarkdown(result) : ToText(result);

    private static string Title(RouteResult result) =>
        "Delivery route — " + result.CalculatedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    private static int DeliveryCount(RouteResult result) => result.Stops.Count(s => s.Kind == StopKind.Delivery);

    /// <summary>Steps with no distance get no suffix.</summary>
    private string StepDistance(RouteStep step, DistanceUnit units) =>
        step.DistanceMeters > 0 ? " (" + FormatDistance(step.DistanceMeters, units) + ")" : string.Empty;

    /// <summary>Lines after the first are indented to sit under the first.</summary>
    private static string Indent(string text, string indent) =>
        string.Join(Environment.NewLine + indent, text.Trim().Split(LineBreaks, StringSplitOptions.RemoveEmptyEntries));

    private static string Heading(int level, string text) =>
        new string('#', level) + " " + text;

    /// <summary>A quote with a bold label; each line of the text stays its own quoted line.</summary>
    private static string Quote(string label, string text) =>
        "> " + label + string.Join("  " + Environment.NewLine + "> ",
            text.Split(LineBreaks, StringSplitOptions.RemoveEmptyEntries).Select(Escape).Where(l => l.Length > 0));

    /// <summary>
    /// Makes one line of user text literal: line breaks become spaces, inline markup and pipes are
    /// backslash-escaped, and a leading list marker is escaped so the line stays text.
    /// </summary>
    private static string Escape(string? text)
    {
        var line = string.Join(" ", (text ?? string.Empty).Split(LineBreaks, StringSplitOptions.RemoveEmptyEntries)).Trim();
        line = InlineMarkup.Replace(line, "\\$0");
        var marker = LeadingListMarker.Match(line);
        // "- x" becomes "\- x" and "1. x" becomes "1\. x".
        return marker.Success ? line.Insert(marker.Value is "-" or "+" ? 0 : marker.Length, "\\") : line;
    }
}
