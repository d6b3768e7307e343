namespace FenneRia.Models;

/// <summary>A file not modified for a long time. LastModified keeps the index's stored string.</summary>
public class StaleFile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string ParentPath { get; set; } = "";
    public long Size { get; set; }
    public string? LastModified { get; set; }
    public string LastModifiedBy { get; set; } = "";
    public string DriveId { get; set; } = "";
}

/// <summary>One member of a duplicate group.</summary>
public class DuplicateFile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string ParentPath { get; set; } = "";
    public long Size { get; set; }
    public DateTime? LastModified { get; set; }
    public string LastModifiedBy { get; set; } = "";
    public string DriveId { get; set; } = "";
}

/// <summary>An empty folder; HasEmptySubfolders tells a tree of empty folders from a single one.</summary>
public class EmptyFolderInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string ParentPath { get; set; } = "";
    public string DriveId { get; set; } = "";
    public bool HasEmptySubfolders { get; set; }
    public int EmptySubfolderCount { get; set; }
}

/// <summary>Files sharing one naming problem; IssueType is the stable key, Description the label.</summary>
public class NamingIssueCategory
{
    public string IssueType { get; set; } = "";
    public string Description { get; set; } = "";
    public int Count { get; set; }
    public long TotalSize { get; set; }
}

/// <summary>A folder ranked by the size of everything below it.</summary>
public class LargestFolder
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public long TotalSize { get; set; }
    public int FileCount { get; set; }
}

/// <summary>A folder in the size treemap; Size and FileCount include its descendants.</summary>
public class TreemapNode
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public int FileCount { get; set; }
    public List<TreemapNode> Children { get; set; } = new();
}

public class TopIssueData
{
    public string Category { get; set; } = "";
    public int Score { get; set; }
    public string Unit { get; set; } = "";
    public int PotentialPointGain { get; set; }
    public long AffectedFileCount { get; set; }
    public string Severity { get; set; } = "info";
}
