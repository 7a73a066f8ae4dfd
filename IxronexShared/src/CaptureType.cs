/*
 * Kinds of capture content; Text is first, so it is the default value.
 */
namespace Ixronex.Shared;

public enum CaptureType
{
    Text,
    Voice,
    Image,
    Link
}
