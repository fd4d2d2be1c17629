/*
 * Holds the process-wide registry that the extension methods use. Initialize must run first, and a
 * later call replaces the registry.
 */
using System;

namespace Brireria.UI.ModelMapping.Mapping
{
    public static class ModelMapping
    {
        private static ModelAdapterRegistry? _current;

        public static ModelAdapterRegistry Current => _current
            ?? throw new InvalidOperationException("ModelMapping has not been initialized.");

        public static void Initialize(ModelAdapterRegistry registry)
        {
            _current = registry ?? throw new ArgumentNullException(nameof(registry));
        }
    }
}
