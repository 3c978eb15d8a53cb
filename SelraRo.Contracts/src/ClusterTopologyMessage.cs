/*
 * Revision-stamped node list; record equality compares Nodes by reference, not element by element.
 */
namespace SelraRo.Contracts;

public sealed record ClusterTopologyMessage(
    string Type,
    string ClusterId,
    string CurrentNodeId,
    long Revision,
    IReadOnlyList<ClusterNodeDescriptor> Nodes,
    string RecommendedClientVersion,
    string MinimumClientVersion);
