/*
 * Immutable record for one cluster node; value equality compares every field, so a differing
 * LastSeenUtc makes two descriptors unequal.
 */
namespace SelraRo.Contracts;

public sealed record ClusterNodeDescriptor(
    string NodeId,
    string Name,
    string ControlEndpoint,
    int MediaPort,
    bool Voter,
    string Status,
    string RunningVersion,
    int ProtocolVersion,
    int SchemaVersion,
    DateTimeOffset LastSeenUtc);
