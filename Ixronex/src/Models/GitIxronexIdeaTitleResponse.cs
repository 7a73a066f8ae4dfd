/*
 * Response holding a title plus its input and output token counts.
 */
namespace Ixronex.Models;

public class GitIxronexIdeaTitleResponse
{
    public string Title { get; set; } = "";
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
}
