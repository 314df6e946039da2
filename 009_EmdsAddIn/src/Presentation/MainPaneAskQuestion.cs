/*
 * Immutable record pairing a question with its answer, topic and source.
 */
namespace Emds.AddIn.Presentation;

    internal sealed record MainPaneAskQuestion(string TopicId, string Question, string Answer, string Source);
