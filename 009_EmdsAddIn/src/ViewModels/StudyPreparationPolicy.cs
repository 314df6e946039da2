/*
 * Maps a tree node's overlay state to a study preparation state, and any overlay state other than
 * Ready, Missing or Failed becomes Unknown.
 */
using Emds.AddIn.Presentation;
using Emds.AddIn.Services;

namespace Emds.AddIn.ViewModels;

public static class StudyPreparationPolicy
{
    public static StudyPreparationState For(WorkspaceTreeNode node) => node.OverlayState switch
    {
        StudyOverlayState.Ready => StudyPreparationState.Ready,
        StudyOverlayState.Missing => StudyPreparationState.NeedsOverlay,
        StudyOverlayState.Failed => StudyPreparationState.OverlayFailed,
        _ => StudyPreparationState.Unknown
    };
}
