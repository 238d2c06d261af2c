using System.Windows.Controls;

namespace SelsaRel.App.Services;

/// <summary>
/// The primary window's docking columns: the left and right viewer hosts, their columns, and the
/// splitter that sits against each one.
/// </summary>
public sealed record DockLayout(
    Grid Grid,
    ContentControl LeftHost,
    ContentControl RightHost,
    ColumnDefinition LeftColumn,
    ColumnDefinition LeftSplitterColumn,
    ColumnDefinition RightSplitterColumn,
    ColumnDefinition RightColumn,
    GridSplitter LeftSplitter,
    GridSplitter RightSplitter);
