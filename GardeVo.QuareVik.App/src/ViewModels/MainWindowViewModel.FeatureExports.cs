/*
 * Turns a feature guide persona, or the feature analysis sections, into export text: plain text,
 * or a minimal RTF document. Both RTF builders write the same header, emit every line through
 * AppendRtfLine, and close with a single brace. All escaping lives in AppendRtfLine, so the
 * builders pass raw text.
 */
using System.Text;

namespace GardeVo.QuareVik.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Each feature is a "- " line with its source indented below; TrimEnd drops the final newline.
    /// </summary>
    private static string BuildFeatureGuidePlainText(FeatureGuidePersonaViewModel persona)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"GardeVo QuareVik - {persona.Label} features");
        builder.AppendLine(persona.Intro);
        builder.AppendLine(persona.RelevantFeatureCountText);
        foreach (var feature in persona.Features)
        {
            // The blank line separates each feature from the block above it.
            builder.AppendLine();
            builder.AppendLine($"- {feature.Text}");
            builder.AppendLine($"  {feature.Source}");
        }

        // With no features, the text ends at the count line.
        return builder.ToString().TrimEnd();
    }

    private static string BuildFeatureGuideRtf(FeatureGuidePersonaViewModel persona)
    {
        var builder = new StringBuilder();
        // Opens the RTF group with ANSI encoding and font 0 set to Arial as the default. The
        // closing brace comes at the end of the builder.
        builder.Append("{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Arial;}}");
        // Font sizes in RTF are in half-points, so fs22 sets 11 point text.
        builder.Append("\\f0\\fs22 ");
        AppendRtfLine(builder, $"GardeVo QuareVik - {persona.Label} features", boldLine: true);
        AppendRtfLine(builder, persona.Intro);
        AppendRtfLine(builder, persona.RelevantFeatureCountText, italicLine: true);
        // An empty string still writes \par, giving a blank paragraph.
        AppendRtfLine(builder, string.Empty);
        foreach (var feature in persona.Features)
        {
            AppendRtfLine(builder, "- " + feature.Text);
            AppendRtfLine(builder, feature.Source, italicLine: true);
        }

        // Closes the group opened by the header. Without it the document is unbalanced.
        builder.Append('}');
        return builder.ToString();
    }

    private static string BuildFeatureAnalysisRtf(IEnumerable<FeatureAnalysisSectionViewModel> sections)
    {
        var builder = new StringBuilder();
        builder.Append("{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Arial;}}");
        builder.Append("\\f0\\fs22 ");
        AppendRtfLine(builder, "GardeVo QuareVik - Feature Analysis", boldLine: true);
        AppendRtfLine(builder, string.Empty);
        foreach (var section in sections)
        {
            AppendRtfLine(builder, section.Title, boldLine: true);
            foreach (var subsection in section.Subsections)
            {
                // Subsection titles are italic, and items are plain "- " lines under them.
                AppendRtfLine(builder, subsection.Title, italicLine: true);
                foreach (var item in subsection.Items)
                {
                    AppendRtfLine(builder, "- " + item);
                }
            }

            // Adds a blank paragraph after each section, including the last one.
            AppendRtfLine(builder, string.Empty);
        }

        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Writes one paragraph. Backslash and braces are escaped, a newline becomes \line, and any
    /// character past ASCII is written as \uN? (N the signed 16-bit code, '?' for readers without
    /// Unicode).
    /// </summary>
    private static void AppendRtfLine(StringBuilder builder, string text, bool boldLine = false, bool italicLine = false)
    {
        if (boldLine)
        {
            builder.Append("\\b ");
        }

        if (italicLine)
        {
            builder.Append("\\i ");
        }

        foreach (var ch in text)
        {
            builder.Append(ch switch
            {
                '\\' or '{' or '}' => "\\" + ch,
                '\n' => "\\line ",
                '\r' => "",
                > '\x7f' => $"\\u{(short)ch}?",
                _ => ch.ToString(),
            });
        }

        // Italic is switched off before bold, which reverses the order they were switched on. The
        // trailing "\n" only breaks the RTF source, because RTF readers ignore raw newlines.
        builder.Append(italicLine ? "\\i0" : "").Append(boldLine ? "\\b0" : "").Append("\\par\n");
    }
}
