/*
 * Turns one stored history entry into fixed display strings, a visibility and a brush, all
 * computed in the constructor. The owner element resolves the theme brushes, so rows must be built
 * where those resource keys are in scope.
 */
using System.Windows;
using System.Windows.Media;
using ParentGate.Core;

namespace ParentGate.App;

/// <summary>
/// One request, as shown in the history list: when, who, what, the reason given, how it ended and
/// who decided.
/// </summary>
public sealed class HistoryRow
{
    public HistoryRow(HistoryEntry h, FrameworkElement owner)
    {
        When        = h.At.LocalDateTime.ToString("ddd d MMM, HH:mm");
        User        = h.User;
        What        = h.What;
        // The reason is always wrapped in curly quotes, and ReasonVisibility hides the whole line
        // when the reason is blank, so no bare quotes appear.
        ReasonLine  = "“" + h.Reason + "”";
        ReasonVisibility = string.IsNullOrWhiteSpace(h.Reason) ? Visibility.Collapsed : Visibility.Visible;

        // Any state not listed here shows as CANCELLED. A failed launch keeps its own label but
        // still reads as approved below.
        var (label, brush) = h.State switch
        {
            "launched" => ("APPROVED",  "Brush.Success"),
            "failed"   => ("FAILED",    "Brush.Warning"),
            "denied"   => ("DENIED",    "Brush.Danger"),
            "expired"  => ("EXPIRED",   "Brush.TextDim"),
            _          => ("CANCELLED", "Brush.TextDim"),
        };
        StateLabel = label;
        StateBrush = (Brush)owner.FindResource(brush);

        // Trim drops the trailing space when Detail is empty, so "Approved by admin. " becomes
        // "Approved by admin.".
        Outcome = h.State switch
        {
            "launched" or "failed" => ("Approved by " + h.DecidedBy + ". " + h.Detail).Trim(),
            "denied"               => "Denied by " + h.DecidedBy + "." + (h.Detail.Length > 0 ? " “" + h.Detail + "”" : ""),
            _                      => h.Detail,
        };
    }

    public string When { get; }
    public string User { get; }
    public string What { get; }
    public string ReasonLine { get; }
    public Visibility ReasonVisibility { get; }
    public string StateLabel { get; }
    public Brush StateBrush { get; }
    public string Outcome { get; }
}
