/*
 * Declares an immutable value pairing two flags, IsDown and WasTappedBetweenPolls, compared by
 * value.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Core.Logging;

namespace Ixronex.Services {
	internal readonly record struct ModifierSample(bool IsDown, bool WasTappedBetweenPolls);
}
