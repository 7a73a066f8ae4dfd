/*
 * Defines one UTC timeline span, marked as a run or not, with a run index.
 */
using Ixronex.Models;
using Ixronex.Services;

namespace Ixronex.ViewModels;

public record struct TimelineSegment(DateTime StartUtc, DateTime EndUtc, bool IsRun, int RunIndex);
