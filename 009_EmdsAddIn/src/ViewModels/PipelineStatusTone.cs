/*
 * Three pipeline status tones; Neutral is the zero default value.
 */
namespace Emds.AddIn.ViewModels
{
    public enum PipelineStatusTone
    {
        Neutral,
        Success,
        Warning
    }
}
