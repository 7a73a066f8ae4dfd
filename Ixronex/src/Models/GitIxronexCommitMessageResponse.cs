/*
 * Response body holding one commit message, which defaults to an empty string.
 */
namespace Ixronex.Models;

public class GitIxronexCommitMessageResponse
{
    public string Message { get; set; } = "";
}
