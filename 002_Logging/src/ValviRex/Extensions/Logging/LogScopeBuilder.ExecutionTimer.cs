/*
 * Measures how long a scope stays open and logs the elapsed milliseconds when it closes. The
 * builder creates one per timed entry inside Begin, calls Start, and keeps the returned disposable
 * on its scope stack. Disposing it stops the timer and writes one message, but only if the level
 * is enabled and the condition accepts the time.
 */
namespace ValviRex.Extensions.Logging
{
    using System;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Represents a builder for log scopes.
    /// </summary>
    internal sealed partial class LogScopeBuilder
    {
        private readonly struct ExecutionTimer : IDisposable
        {
            private static readonly Predicate<long> Always = _ => true;

            private readonly string? label;
            private readonly Predicate<long> condition;
            private readonly ILogger logger;
            private readonly LogLevel logLevel;

            private readonly ITimer timer;

            public ExecutionTimer(
                string? label,
                Predicate<long>? condition,
                ILogger logger,
                LogLevel logLevel,
                ITimer? timer)
            {
                this.label = label;
                this.logger = logger;
                this.logLevel = logLevel;
                // A null condition becomes Always, so a timer without a condition logs every time
                // its level is enabled.
                this.condition = condition ?? Always;
                this.timer = timer ?? new Timer();
            }

            public IDisposable Start()
            {
                this.timer.Start();

                // Returning the struct as IDisposable boxes a copy; the copy shares the same timer
                // object, so disposing it stops the running measurement.
                return this;
            }

            /// <inheritdoc />
            public void Dispose()
            {
                this.timer.Stop();

                if (!this.logger.IsEnabled(this.logLevel))
                {
                    return;
                }

                var milliseconds = this.timer.Milliseconds;
                // For example, a condition ms => ms > 500 with 320 ms elapsed returns false, and
                // nothing is logged.
                var hasConditionAndItConfirms = this.condition?.Invoke(milliseconds) ?? false;
                if (!hasConditionAndItConfirms)
                {
                    return;
                }

                if (this.label != null)
                {
                    this.logger.Log(this.logLevel, "Operation {Label} finished in {Timer} milliseconds.", this.label, milliseconds);
                }
                else
                {
                    this.logger.Log(this.logLevel, "Operation finished in {Timer} milliseconds.", milliseconds);
                }
            }
        }
    }
}
