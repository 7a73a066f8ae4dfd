namespace Ixronex.Models;

/// <summary>An entry of the server's feed for today; no caller reads its fields yet.</summary>
public class FeedItem
{
}
