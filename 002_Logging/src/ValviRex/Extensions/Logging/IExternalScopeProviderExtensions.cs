namespace ValviRex.Extensions.Logging
{
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Provides extension methods for <see cref="IExternalScopeProvider"/> object.
    /// </summary>
    public static class IExternalScopeProviderExtensions
    {
        /// <summary>
        /// Gets the details and the outer label for the scope provided.
        /// </summary>
        /// <param name="self">The scope provider.</param>
        /// <param name="state">The state parameter for the extracting function.</param>
        /// <typeparam name="TState">The type of the state parameter of the extracting function.</typeparam>
        /// <param name="details">The scope details.</param>
        /// <param name="label">The scope label.</param>
        /// <remarks>
        /// Only <see cref="LogScopeBuilderExtensions.WithDetails"/>will be considered for reading the info.
        /// That is because only this kind of scope will have a property set. Other will be as simple strings.
        /// </remarks>
        public static void GetScopeProperties<TState>(
            this IExternalScopeProvider self,
            TState state,
            out string details,
            out string label)
        {
            // Both outputs start empty, so a caller gets empty strings, never null, when no scope
            // carries a label or details.
            details = string.Empty;
            label = string.Empty;

            // Out parameters cannot be captured inside a lambda, so the callback writes to these
            // locals and they are copied to the outputs after the walk.
            string outerDetails = details;
            string outerLabel = label;

            // Every scope in the provider is visited. A later match overwrites an earlier one, so
            // the last label and the last details found in the walk win.
            self.ForEachScope<TState>((stateObject, _) =>
            {
                // For each scope, sees if it is a simple string, which should represent the label.
                if (stateObject is string stateLabel)
                {
                    outerLabel = stateLabel;
                    return;
                }

                // This matches the sorted property scope that LogScopeBuilder.Begin opens.
                // Nullable annotations do not exist at runtime, so the object? pairs it passes
                // still match this check.
                if (stateObject is IOrderedEnumerable<KeyValuePair<string,object>> enumerable)
                {
                    // Each pair is wrapped in a nullable so FirstOrDefault returns null when no
                    // key matches. Without the wrap it would return a default pair with a null
                    // key.
                    var value = enumerable
                        .Select(x => new KeyValuePair<string, object?>?(x))
                        .FirstOrDefault(x => x?.Key == LogScopeBuilderExtensions.DetailsKey)?.Value as string;

                    // A property scope without a string details entry leaves any earlier details
                    // in place.
                    if (value != null)
                    {
                        outerDetails = value;
                    }
                }
            }, state);

            details = outerDetails;
            label = outerLabel;
        }
    }
}
