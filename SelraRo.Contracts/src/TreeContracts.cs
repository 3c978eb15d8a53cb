/*
 * Requests that set a tree's sort mode or move one node by Direction.
 */
namespace SelraRo.Contracts;

public sealed record SetTreeSortModeRequest(string Type, string SortMode);
public sealed record MoveTreeNodeRequest(string Type, string NodeType, long NodeId, int Direction);
