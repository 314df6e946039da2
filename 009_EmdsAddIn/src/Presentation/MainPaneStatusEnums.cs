/*
 * Status enums for map visibility, flow status, message severity and palette variant, with no
 * explicit values.
 */
using Emds.AddIn.Services;
using Emds.Core.Domain;

namespace Emds.AddIn.Presentation;

internal enum PaneMapStatus { Unknown, NotInMap, Shown, HiddenByParent, Hidden, Mixed }

internal enum FlowStatusKind { None, Ready, Warning, Failed, Running }

internal enum MainPaneMessageKind { None, Info, Warning, Error }

internal enum FlowPaletteVariant { Light, Dark, HighContrast }
