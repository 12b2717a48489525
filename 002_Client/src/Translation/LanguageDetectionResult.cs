/*
 * Result of language detection, with confidence, margin, a reliability flag and a reason.
 */
namespace Client.Translation
{
    public sealed record LanguageDetectionResult(
        string Language,
        double Confidence,
        double Margin,
        bool IsReliable,
        string Reason);
}
