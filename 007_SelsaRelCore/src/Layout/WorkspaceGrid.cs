namespace SelsaRel.Core.Layout;

/// <summary>The three grids of the workspace, each with its own columns and hidden-column list.</summary>
public enum WorkspaceGrid
{
    Pages,
    Documents,
    SplitNameDocuments,
}
