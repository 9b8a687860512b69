namespace ValviRex.Extensions.Logging
{
    using System.Diagnostics;

    /// <summary>
    /// Represents a builder for log scopes.
    /// </summary>
    internal sealed partial class LogScopeBuilder
    {
        /// <summary>
        /// The stopwatch provides the timing, and ElapsedMilliseconds is a whole number of
        /// milliseconds.
        /// </summary>
        private sealed class Timer : Stopwatch, ITimer {
            /// <summary>
            /// Implemented explicitly so the interface name does not clash with the stopwatch's own
            /// members.
            /// </summary>
            long ITimer.Milliseconds => this.ElapsedMilliseconds;
        }
    }
}
