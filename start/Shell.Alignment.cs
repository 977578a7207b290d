/*
 * PrintAlignmentEvents attaches console writers to the singleton AlignmentService's four events,
 * so it should run once. Each handler writes to _out on whatever thread raises the event. The two
 * result events share PrintAlignmentResult, and only the confirm handler also answers, by setting
 * Success.
 */
using System.Globalization;
using System.Linq;
using Zennenex.Services.Alignment;

namespace Zennenex.Start
{
    /// <summary>
    /// The alignment service's events: grabbed marks, marks to be matched by hand and results to
    /// be confirmed, which the operator here accepts.
    /// </summary>
    public partial class Shell
    {
        private void PrintAlignmentEvents()
        {
            var alignment = AlignmentService.Instance;
            // The null-conditional chain prints an empty name instead of throwing when the mark or
            // its coordinate is missing.
            alignment.AlignmentMarkGrpped += (s, e) => _out.WriteLine("mark grabbed: {0} by {1}", e.Mark?.MarkInfo.Name, e.Mark?.Coordinate?.Name);
            alignment.AlignmentMarkManualMatch += (s, e) => _out.WriteLine("marks to match by hand on {0}: {1}", e.NotMatchedplatform.Name,
                string.Join(", ", e.NotMatchedMarks.SelectMany(r => r.Value).Select(m => m.MarkInfo.Name)));
            alignment.AlignmentResultManualConfirm += (s, e) =>
            {
                _out.WriteLine("alignment result to confirm on {0}:", e.Table?.Name);
                PrintAlignmentResult(e);
                // This is set unconditionally, so this handler accepts every result offered for
                // confirmation without any operator input.
                e.Success = true;
                _out.WriteLine("alignment result accepted");
            };
            alignment.AlignmentResultManualConfirmOnlyShow += (s, e) =>
            {
                _out.WriteLine("alignment result:");
                PrintAlignmentResult(e);
            };
        }

        private void PrintAlignmentResult(AlignmentResultManualConfirmEventArgs e)
        {
            foreach (var result in e.AlignmentResult)
            {
                // Max would throw on an empty JEError, hence the dash when it is null or empty.
                // Key is a pair, printed as region then part.
                _out.WriteLine("  region {0} part {1}: matrix {2}, max JED {3} um", result.Key.Item1, result.Key.Item2, result.Value.Matrix,
                    result.Value.JEError == null || result.Value.JEError.Count == 0 ? "-" : result.Value.JEError.Values.Max(j => j.JED).ToString("0.###", CultureInfo.InvariantCulture));
            }
        }
    }
}
