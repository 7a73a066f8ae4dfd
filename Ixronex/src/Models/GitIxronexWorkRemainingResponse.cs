/*
 * Response saying whether work remains, with a reason that defaults to empty.
 */
namespace Ixronex.Models;

public class GitIxronexWorkRemainingResponse
{
    public bool Remaining { get; set; }
    public string Reason { get; set; } = "";
}
