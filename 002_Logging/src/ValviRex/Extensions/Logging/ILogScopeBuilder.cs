namespace ValviRex.Extensions.Logging
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Builds the scopes that a log entry is written in; disposing it closes them.
    /// </summary>
    public interface ILogScopeBuilder : IDisposable
    {
        /// <summary>
        /// The property name that <see cref="LogScopeBuilderExtensions.WithIdentifier"/> stores its identifier under.
        /// </summary>
        const string IdentificationKey = "Identifier";

        /// <summary>
        /// Gets the logger the scopes are opened on.
        /// </summary>
        ILogger Logger { get; }

        /// <summary>
        /// Opens the label, state, message, property and timer scopes, in that order.
        /// </summary>
        /// <returns>This builder, which closes the scopes when disposed.</returns>
        IDisposable Begin();

        /// <summary>
        /// Adds an object to the property scope, as JSON.
        /// </summary>
        ILogScopeBuilder WithObject(string propertyName, object state);

        /// <summary>
        /// Adds properties to the property scope.
        /// </summary>
        ILogScopeBuilder WithProperty(params (string Name, object Value)[] properties);

        /// <summary>
        /// Adds properties to the property scope.
        /// </summary>
        ILogScopeBuilder WithProperty(IDictionary<string, object?> properties);

        /// <summary>
        /// Adds a scope with a formatted message.
        /// </summary>
        ILogScopeBuilder WithScopeMessage(string messageFormat, params object[] args);

        /// <summary>
        /// Adds a scope with the given state.
        /// </summary>
        ILogScopeBuilder WithState<TState>(TState state);

        /// <summary>
        /// Logs the time the scope was open, at the given level, when the condition holds.
        /// </summary>
        ILogScopeBuilder WithTime(Predicate<long>? condition = null, LogLevel logLevel = LogLevel.Information);
    }
}
