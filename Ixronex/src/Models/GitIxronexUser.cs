/*
 * Holds one Git user name, which defaults to empty rather than null.
 */
namespace Ixronex.Models;

public class GitIxronexUser
{
    public string Username { get; set; } = "";
}
