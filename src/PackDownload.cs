namespace SottoVox;

/// <summary>One model pack to fetch: its id on the server, its name on screen, and where its files go.</summary>
public sealed record PackDownloadRequest(string PackId, string DisplayName, string DestinationDirectory);

/// <summary>Progress over all requested packs; Percent stays within 0 to 100 and is 0 while the total is unknown.</summary>
public sealed record PackDownloadProgress(string PackDisplayName, long BytesDownloaded, long TotalBytes, string Stage)
{
    public int Percent => TotalBytes > 0 ? (int)Math.Clamp(BytesDownloaded * 100 / TotalBytes, 0, 100) : 0;
}

public sealed class ModelDownloadException : Exception
{
    public ModelDownloadException(string message) : base(message)
    {
    }

    public ModelDownloadException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
