namespace NClip.Client.Core.Services;

/// <summary>The local search index's database; no caller asks it for more than its path yet.</summary>
public class LocalSearchIndexService
{
    public string DatabasePath { get; }

    public LocalSearchIndexService(string databasePath)
    {
        DatabasePath = databasePath;
    }
}
