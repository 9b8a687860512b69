namespace ValviRex.Extensions.Logging
{
    using System;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Provides extensions methods for the <see cref="ILogScopeBuilder"/> object.
    /// </summary>
    public static class LogScopeBuilderExtensions
    {
        /// <summary>
        /// nameof keeps the key text equal to the name "Details".
        /// </summary>
        private const string Details = nameof(Details);

        /// <summary>
        /// Gets the key under which the details are stored in the scope properties.
        /// </summary>
        internal static string DetailsKey => LogScopeBuilder.GetFixedIdentifier(Details);

        /// <summary>
        /// Creates a scope for the logging.
        /// </summary>
        /// <param name="logger">The logger</param>
        /// <param name="label">An optional label for the scope.</param>
        /// <returns>The log scope builder for configuration of the desired scope.</returns>
        public static ILogScopeBuilder Scope(this ILogger logger, string? label = default) => new LogScopeBuilder(label, logger);

        /// <summary>
        /// Adds an information to the scope.
        /// </summary>
        /// <param name="builder">The log scope builder.</param>
        /// <param name="information">The information.</param>
        /// <returns>The log scope builder for configuration of the desired scope.</returns>
        public static ILogScopeBuilder WithDetails(this ILogScopeBuilder builder, string information)
        {
            // Null or empty text adds nothing, so any earlier details stay in place.
            if (string.IsNullOrEmpty(information))
            {
                return builder;
            }

            // Stored under the prefixed key, so GetScopeProperties can find it in the property
            // scope.
            builder.WithProperty((Details, information));

            return builder;
        }

        /// <summary>
        /// Adds a unique identifier to the scope, which can be used to track the whereabouts of the scope.
        /// </summary>
        /// <param name="builder">The log scope builder.</param>
        /// <param name="id">The identifier.</param>
        /// <returns>The log scope builder for configuration of the desired scope.</returns>
        public static ILogScopeBuilder WithIdentifier(this ILogScopeBuilder builder, out Guid id)
        {
            // Each call creates a new identifier and replaces any earlier one under the same key.
            id = Guid.NewGuid();
            // The Guid is kept as an object, not converted to text.
            builder.WithProperty((ILogScopeBuilder.IdentificationKey, id));

            return builder;
        }

        /// <summary>
        /// Adds a time trace to the log scope for trace messages.
        /// </summary>
        /// <param name="builder">The log scope builder.</param>
        /// <param name="condition">When the time trace should be shown.</param>
        /// <returns>The log scope builder for configuration of the desired scope.</returns>
        /// <remarks>
        /// The condition is optional. When used (most recommended use case), the time will be shown
        /// only if the predictor returns true. The predictor receives the amount of time in milliseconds.
        /// </remarks>
        public static ILogScopeBuilder WithTimeTrace(this ILogScopeBuilder builder, Predicate<long>? condition = default)
        {
            // Trace is the lowest level. The timer writes only when the logger has Trace enabled.
            builder.WithTime(condition, LogLevel.Trace);
            return builder;
        }

        /// <summary>
        /// Adds a time trace to the log scope for debug messages.
        /// </summary>
        /// <param name="builder">The log scope builder.</param>
        /// <param name="condition">When the time trace should be shown.</param>
        /// <returns>The log scope builder for configuration of the desired scope.</returns>
        /// <remarks>
        /// The condition is optional. When used (most recommended use case), the time will be shown
        /// only if the predictor returns true. The predictor receives the amount of time in milliseconds.
        /// </remarks>
        public static ILogScopeBuilder WithTimeDebug(this ILogScopeBuilder builder, Predicate<long>? condition = default)
        {
            // Without a condition the time is written on every run where Debug is enabled.
            builder.WithTime(condition, LogLevel.Debug);
            return builder;
        }

        /// <summary>
        /// Adds a time trace to the log scope for information messages.
        /// </summary>
        /// <param name="builder">The log scope builder.</param>
        /// <param name="condition">When the time trace should be shown.</param>
        /// <returns>The log scope builder for configuration of the desired scope.</returns>
        /// <remarks>
        /// The condition is optional. When used (most recommended use case), the time will be shown
        /// only if the predictor returns true. The predictor receives the amount of time in milliseconds.
        /// </remarks>
        public static ILogScopeBuilder WithTimeInformation(this ILogScopeBuilder builder, Predicate<long>? condition = default)
        {
            // Same as the other time methods, but written at Information level.
            builder.WithTime(condition, LogLevel.Information);
            return builder;
        }

        /// <summary>
        /// Adds a time trace to the log scope for warning messages.
        /// </summary>
        /// <param name="builder">The log scope builder.</param>
        /// <param name="condition">When the time trace should be shown.</param>
        /// <returns>The log scope builder for configuration of the desired scope.</returns>
        /// <remarks>
        /// The condition is mandatory and can optionally be set to true, the cause of warning to exist, but performance
        /// issues to be considered acceptable.
        /// The predictor receives the amount of time in milliseconds.
        /// </remarks>
        public static ILogScopeBuilder WithTimeWarning(this ILogScopeBuilder builder, Predicate<long> condition)
        {
            // The signature requires a condition, but passing null still becomes the always-true
            // condition.
            builder.WithTime(condition, LogLevel.Warning);
            return builder;
        }

        /// <summary>
        /// Adds a time trace to the log scope for error messages.
        /// </summary>
        /// <param name="builder">The log scope builder.</param>
        /// <param name="condition">When the time trace should be shown.</param>
        /// <returns>The log scope builder for configuration of the desired scope.</returns>
        /// <remarks>
        /// The condition is mandatory and can optionally be set to true, the error caused make the execution impossible,
        /// but error messages are still needed.
        /// The predictor receives the amount of time in milliseconds.
        /// </remarks>
        public static ILogScopeBuilder WithTimeError(this ILogScopeBuilder builder, Predicate<long> condition)
        {
            // Same rule as the warning version, but the message is written at Error level.
            builder.WithTime(condition, LogLevel.Error);
            return builder;
        }

        /// <summary>Formats and writes a debug log message.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="eventId">The event id associated with the log.</param>
        /// <param name="exception">The exception to log.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void LogDebug(this ILogScopeBuilder builder, EventId eventId, Exception? exception, string? message, params object[] args)
        {
            // Every log method opens the full scope chain, writes one entry and closes the chain.
            // A timer added to the builder therefore measures only this one call.
            using var actualScope = builder.Begin();
            // The logger receives the event id and the exception exactly as given.
            builder.Logger.Log(LogLevel.Debug, eventId, exception, message, args);
        }

        /// <summary>Formats and writes a debug log message.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="eventId">The event id associated with the log.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void LogDebug(this ILogScopeBuilder builder, EventId eventId, string? message, params object[] args)
        {
            using var actualScope = builder.Begin();
            // This overload has no exception, so the logger records none.
            builder.Logger.Log(LogLevel.Debug, eventId, message, args);
        }

        /// <summary>Formats and writes a debug log message.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="exception">The exception to log.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void LogDebug(this ILogScopeBuilder builder, Exception? exception, string? message, params object[] args)
        {
            using var actualScope = builder.Begin();
            // default gives an event id of zero, the same as an entry written without one.
            builder.Logger.Log(LogLevel.Debug, default, exception, message, args);
        }

        /// <summary>Formats and writes a debug log message.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void LogDebug(this ILogScopeBuilder builder, string message, params object[] args)
        {
            // The using statement closes all scopes even if the logger throws.
            using var actualScope = builder.Begin();
            // The standard helper fills in a default event id and no exception.
            builder.Logger.LogDebug(message, args);
        }

        /// <summary>Formats and writes a trace log message.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="eventId">The event id associated with the log.</param>
        /// <param name="exception">The exception to log.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void LogTrace(this ILogScopeBuilder builder, EventId eventId, Exception? exception, string? message, params object[] args)
        {
            // Entries are written inside the scope chain, so providers that read scopes see the
            // label and properties.
            using var actualScope = builder.Begin();
            builder.Logger.Log(LogLevel.Trace, eventId, exception, message, args);
        }

        /// <summary>Formats and writes a trace log message.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="eventId">The event id associated with the log.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void LogTrace(this ILogScopeBuilder builder, EventId eventId, string? message, params object[] args)
        {
            // Begin runs again on each call. Reusing a builder reopens the same scopes each time.
            using var actualScope = builder.Begin();
            builder.Logger.Log(LogLevel.Trace, eventId, message, args);
        }

        /// <summary>Formats and writes a trace log message.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="exception">The exception to log.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void LogTrace(this ILogScopeBuilder builder, Exception? exception, string? message, params object[] args)
        {
            // The exception is passed through and may be null.
            using var actualScope = builder.Begin();
            builder.Logger.Log(LogLevel.Trace, default, exception, message, args);
        }

        /// <summary>Formats and writes a trace log message.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void LogTrace(this ILogScopeBuilder builder, string message, params object[] args)
        {
            // The builder is disposed after each call, so the stack is empty when the next call
            // starts.
            using var actualScope = builder.Begin();
            builder.Logger.LogTrace(message, args);
        }

        /// <summary>Formats and writes an informative message to the log.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="eventId">The event id associated with the log.</param>
        /// <param name="exception">The exception to log.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void LogInformation(this ILogScopeBuilder builder, EventId eventId, Exception? exception, string? message, params object[] args)
        {
            // Information entries follow the same open, write and close pattern as the other
            // levels.
            using var actualScope = builder.Begin();
            builder.Logger.Log(LogLevel.Information, eventId, exception, message, args);
        }

        /// <summary>Formats and writes an informative message to the log.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="eventId">The event id associated with the log.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void LogInformation(this ILogScopeBuilder builder, EventId eventId, string? message, params object[] args)
        {
            // The event id is passed through, and no exception is recorded.
            using var actualScope = builder.Begin();
            builder.Logger.Log(LogLevel.Information, eventId, message, args);
        }

        /// <summary>Formats and writes an informative message to the log.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="exception">The exception to log.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void LogInformation(this ILogScopeBuilder builder, Exception? exception, string? message, params object[] args)
        {
            // With a default event id, the exception is the only extra data on the entry.
            using var actualScope = builder.Begin();
            builder.Logger.Log(LogLevel.Information, default, exception, message, args);
        }

        /// <summary>Formats and writes an informative message to the log.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void LogInformation(this ILogScopeBuilder builder, string message, params object[] args)
        {
            // Delegates to the standard Information helper inside the scope chain.
            using var actualScope = builder.Begin();
            builder.Logger.LogInformation(message, args);
        }

        /// <summary>Formats and writes a warning log message.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="eventId">The event id associated with the log.</param>
        /// <param name="exception">The exception to log.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void LogWarning(this ILogScopeBuilder builder, EventId eventId, Exception? exception, string? message, params object[] args)
        {
            // A warning timer on the same builder measures this call, not any wider operation.
            using var actualScope = builder.Begin();
            builder.Logger.Log(LogLevel.Warning, eventId, exception, message, args);
        }

        /// <summary>Formats and writes a warning log message.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="eventId">The event id associated with the log.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void LogWarning(this ILogScopeBuilder builder, EventId eventId, string? message, params object[] args)
        {
            // The event id is kept and no exception is attached.
            using var actualScope = builder.Begin();
            builder.Logger.Log(LogLevel.Warning, eventId, message, args);
        }

        /// <summary>Formats and writes a warning log message.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="exception">The exception to log.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void LogWarning(this ILogScopeBuilder builder, Exception? exception, string? message, params object[] args)
        {
            // A null exception is allowed and is passed on as is.
            using var actualScope = builder.Begin();
            builder.Logger.Log(LogLevel.Warning, default, exception, message, args);
        }

        /// <summary>Formats and writes a warning log message.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void LogWarning(this ILogScopeBuilder builder, string message, params object[] args)
        {
            // The scopes close right after the entry is written.
            using var actualScope = builder.Begin();
            builder.Logger.LogWarning(message, args);
        }

        /// <summary>Formats and writes an error log message.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="eventId">The event id associated with the log.</param>
        /// <param name="exception">The exception to log.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void LogError(this ILogScopeBuilder builder, EventId eventId, Exception? exception, string? message, params object[] args)
        {
            // Scopes are active while the error is written, so the label and properties come with
            // it.
            using var actualScope = builder.Begin();
            builder.Logger.Log(LogLevel.Error, eventId, exception, message, args);
        }

        /// <summary>Formats and writes an error log message.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="eventId">The event id associated with the log.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void LogError(this ILogScopeBuilder builder, EventId eventId, string? message, params object[] args)
        {
            // The event id is kept and no exception is attached.
            using var actualScope = builder.Begin();
            builder.Logger.Log(LogLevel.Error, eventId, message, args);
        }

        /// <summary>Formats and writes an error log message.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="exception">The exception to log.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void LogError(this ILogScopeBuilder builder, Exception? exception, string? message, params object[] args)
        {
            // The event id defaults to zero, and the exception is passed through.
            using var actualScope = builder.Begin();
            builder.Logger.Log(LogLevel.Error, default, exception, message, args);
        }

        /// <summary>Formats and writes an error log message.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void LogError(this ILogScopeBuilder builder, string message, params object[] args)
        {
            // Uses the standard Error helper inside the scope chain.
            using var actualScope = builder.Begin();
            builder.Logger.LogError(message, args);
        }

        /// <summary>Formats and writes a critical log message.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="eventId">The event id associated with the log.</param>
        /// <param name="exception">The exception to log.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void LogCritical(this ILogScopeBuilder builder, EventId eventId, Exception? exception, string? message, params object[] args)
        {
            // Critical entries use the same pattern as the other levels.
            using var actualScope = builder.Begin();
            builder.Logger.Log(LogLevel.Critical, eventId, exception, message, args);
        }

        /// <summary>Formats and writes a critical log message.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="eventId">The event id associated with the log.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void LogCritical(this ILogScopeBuilder builder, EventId eventId, string? message, params object[] args)
        {
            // The event id is passed and no exception is recorded.
            using var actualScope = builder.Begin();
            builder.Logger.Log(LogLevel.Critical, eventId, message, args);
        }

        /// <summary>Formats and writes a critical log message.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="exception">The exception to log.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void LogCritical(this ILogScopeBuilder builder, Exception? exception, string? message, params object[] args)
        {
            // The exception may be null, and the event id defaults to zero.
            using var actualScope = builder.Begin();
            builder.Logger.Log(LogLevel.Critical, default, exception, message, args);
        }

        /// <summary>Formats and writes a critical log message.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void LogCritical(this ILogScopeBuilder builder, string message, params object[] args)
        {
            // Uses the standard Critical helper inside the scope chain.
            using var actualScope = builder.Begin();
            builder.Logger.LogCritical(message, args);
        }

        /// <summary>Formats and writes a log message at the specified log level.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="logLevel">Entry will be written on this level.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void Log(this ILogScopeBuilder builder, LogLevel logLevel, string? message, params object[] args)
        {
            // The caller picks the level. The event id defaults to zero and no exception is
            // recorded.
            using var actualScope = builder.Begin();
            builder.Logger.Log(logLevel, default, null, message, args);
        }

        /// <summary>Formats and writes a log message at the specified log level.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="logLevel">Entry will be written on this level.</param>
        /// <param name="eventId">The event id associated with the log.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void Log(this ILogScopeBuilder builder, LogLevel logLevel, EventId eventId, string? message, params object[] args)
        {
            // The level and event id both come from the caller, and no exception is recorded.
            using var actualScope = builder.Begin();
            builder.Logger.Log(logLevel, eventId, null, message, args);
        }

        /// <summary>Formats and writes a log message at the specified log level.</summary>
        /// <param name="builder">The <see cref="ILogScopeBuilder"/>.</param>
        /// <param name="logLevel">Entry will be written on this level.</param>
        /// <param name="exception">The exception to log.</param>
        /// <param name="message">Format string of the log message.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void Log(this ILogScopeBuilder builder, LogLevel logLevel, Exception? exception, string? message, params object[] args)
        {
            // The level and exception come from the caller, and the event id defaults to zero.
            using var actualScope = builder.Begin();
            builder.Logger.Log(logLevel, default, exception, message, args);
        }
    }
}
