/*
 * Response records that group personal and shared saved views with shared folders, each folder
 * having an optional parent id and a sort order.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SelraRo.Contracts;

public sealed record SharedViewFolderDescriptor(long Id, long? ParentId, string Name, int SortOrder);

public sealed record SavedViewsResponse(
    IReadOnlyList<SavedViewDescriptor> Personal,
    IReadOnlyList<SavedViewDescriptor> Shared,
    IReadOnlyList<SharedViewFolderDescriptor> SharedFolders);
