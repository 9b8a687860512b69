/*
 * Collects labels, properties, scope messages and timers for one logging operation, then opens
 * them all as nested logger scopes when Begin runs. The With methods only record data or deferred
 * scope-opening functions. Begin invokes them in a fixed order and pushes each returned scope onto
 * a stack, and Dispose pops that stack so scopes close in reverse. The builder is its own
 * disposable handle, and the properties scope it opens is the ordered key/value sequence that
 * GetScopeProperties searches for the details key.
 */
namespace ValviRex.Extensions.Logging
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Represents a builder for log scopes.
    /// </summary>
    internal sealed partial class LogScopeBuilder : ILogScopeBuilder
    {
        /// <summary>
        /// Prepended to every property key by GetFixedIdentifier, so Details becomes __Details.
        /// </summary>
        private const string IdentifierPrefix = "__";

        private readonly List<Func<ILogger, IDisposable>> beginScopeAction = new List<Func<ILogger, IDisposable>>();
        private readonly List<Func<ILogger, IDisposable>> onDisposeAction = new List<Func<ILogger, IDisposable>>();
        private readonly Dictionary<string, object?> properties = new Dictionary<string, object?>();
        /// <summary>
        /// Holds scopes in opening order so Dispose can close the innermost first.
        /// </summary>
        private readonly Stack<IDisposable> scopeStack = new Stack<IDisposable>();
        private readonly string? label;
        private ITimer? timer;

        public LogScopeBuilder(string? label, ILogger logger)
        {
            if (logger == null)
            {
                throw new ArgumentNullException(nameof(logger));
            }

            this.Logger = logger;
            this.label = label;
        }

        /// <inheritdoc />
        public IDisposable Begin()
        {
            // In this method, we start the whole scope chain for the scope.
            // First, we place the label scope.
            if (this.label != null)
            {
                var scope = this.Logger.BeginScope(this.label);
                this.scopeStack.Push(scope);
            }

            foreach (var scope in this.beginScopeAction)
            {
                var logScope = scope(this.Logger);
                this.scopeStack.Push(logScope);
            }

            // At this moment, we place the main scope, where the properties are.
            if (this.properties.Any())
            {
                // Sorting by key gives a stable order and yields the IOrderedEnumerable of
                // key/value pairs that GetScopeProperties matches when reading details.
                var scope = this.Logger.BeginScope(this.properties.OrderBy(x => x.Key))!;
                this.scopeStack.Push(scope);
            }

            // Timers are opened last, so they are disposed first and write their time message
            // while the label and property scopes are still active.
            foreach (var scope in this.onDisposeAction)
            {
                var logScope = scope(this.Logger);
                this.scopeStack.Push(logScope);
            }

            return this;
        }

        /// <inheritdoc />
        public ILogger Logger { get; }

        /// <summary>
        /// Gets the label of the scope.
        /// </summary>
        public string? Label => this.label;

        /// <summary>
        /// Gets or sets the timer used for measuring the execution time.
        /// </summary>
        internal ITimer? OperationTimer
        {
            get => this.timer;
            set => this.timer = value;
        }

        /// <inheritdoc />
        public ILogScopeBuilder WithObject(string propertyName, object state)
        {
            var key = GetFixedIdentifier(propertyName);
            // The object is stored as its JSON text, not as the object itself.
            this.properties[key] = JsonSerializer.Serialize(state);

            return this;
        }

        /// <inheritdoc />
        public ILogScopeBuilder WithProperty(params (string Name, object Value)[] properties)
        {
            foreach (var (name, value) in properties)
            {
                var key = GetFixedIdentifier(name);
                // The indexer overwrites, so a repeated name keeps only the last value.
                this.properties[key] = value;
            }

            return this;
        }

        /// <inheritdoc />
        public ILogScopeBuilder WithProperty(IDictionary<string, object?> properties)
        {
            foreach (var pair in properties)
            {
                var key = GetFixedIdentifier(pair.Key);
                this.properties[key] = pair.Value;
            }

            return this;
        }

        public ILogScopeBuilder WithScopeMessage(string messageFormat, params object[] args)
        {
            this.beginScopeAction.Add(self => self.BeginScope(messageFormat, args));

            return this;
        }

        /// <inheritdoc />
        public ILogScopeBuilder WithState<TState>(TState state)
        {
            this.beginScopeAction.Add(self => self.BeginScope(state));

            return this;
        }

        /// <inheritdoc />
        public ILogScopeBuilder WithTime(Predicate<long>? condition = null, LogLevel logLevel = LogLevel.Information)
        {
            // this.timer is read when Begin runs the function, so an OperationTimer set after
            // WithTime still applies.
            this.onDisposeAction.Add(self => new ExecutionTimer(this.label, condition, self, logLevel, this.timer).Start());

            return this;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Pops until the stack is empty, so a second Dispose finds nothing to close.
            while (this.scopeStack.Count > 0)
            {
                var disposable = this.scopeStack.Pop();
                // A null scope returned by BeginScope is skipped.
                disposable?.Dispose();
            }
        }

        /// <summary>
        /// Used both when writing properties and by DetailsKey, so writes and lookups share the
        /// same prefixed form.
        /// </summary>
        internal static string GetFixedIdentifier(string propertyName) => $"{IdentifierPrefix}{propertyName}";

        internal interface ITimer
        {
            void Stop();

            void Start();

            long Milliseconds { get; }
        }
    }
}
