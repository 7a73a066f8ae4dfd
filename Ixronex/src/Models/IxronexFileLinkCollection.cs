/*
 * Wraps a list of IxronexLink entries, which starts out as an empty list.
 */
using System.Collections.Generic;

namespace Ixronex.Models;

public class IxronexFileLinkCollection
{
    public List<IxronexLink> Links { get; set; } = new();
}
