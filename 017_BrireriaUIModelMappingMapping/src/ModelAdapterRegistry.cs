/*
 * Keeps adapters keyed by ordered type pairs and dispatches convert, update and merge calls to
 * them. Each registration stores one adapter under both directions. Every lookup uses the source's
 * runtime type and the static target type.
 */
using System;
using System.Collections.Generic;

namespace Brireria.UI.ModelMapping.Mapping
{
    public sealed class ModelAdapterRegistry
    {
        private readonly Dictionary<(Type, Type), IModelAdapter> _adapters = new();

        public void Register(Type uiModelType, Type modelType, IModelAdapter adapter)
        {
            (Type, Type) key1 = (uiModelType, modelType);
            (Type, Type) key2 = (modelType, uiModelType);

            // If either key already exists, the whole registration is rejected, so a pair is never
            // half registered or overwritten. Registering (A, B) and then (B, A) throws.
            if (_adapters.ContainsKey(key1) || _adapters.ContainsKey(key2))
            {
                throw new InvalidOperationException($"Adapter already registered: {uiModelType} <-> {modelType}");
            }

            _adapters[key1] = adapter;
            _adapters[key2] = adapter;
        }

        public TTarget Convert<TTarget>(object source)
        {
            ArgumentNullException.ThrowIfNull(source);

            // The key uses the exact runtime type, so a subclass of a registered source type finds
            // no adapter unless it is registered itself.
            var key = (source.GetType(), typeof(TTarget));
            if (!_adapters.TryGetValue(key, out var adapter))
            {
                throw new InvalidOperationException($"No adapter registered: {key.Item1} -> {key.Item2}");
            }

            return (TTarget)adapter.Map(source, typeof(TTarget));
        }

        public TTarget Update<TTarget>(object source, TTarget target)
        {
            ArgumentNullException.ThrowIfNull(source);
            ArgumentNullException.ThrowIfNull(target);

            // The target side of the key is TTarget rather than target.GetType(), so a target held
            // in a base-typed variable misses the lookup.
            var key = (source.GetType(), typeof(TTarget));
            if (!_adapters.TryGetValue(key, out var adapter))
            {
                throw new InvalidOperationException($"No adapter registered: {key.Item1} -> {key.Item2}");
            }

            return (TTarget)adapter.Update(source, target, typeof(TTarget));
        }

        public TTarget Merge<TTarget>(object source, TTarget target)
        {
            ArgumentNullException.ThrowIfNull(source);
            ArgumentNullException.ThrowIfNull(target);

            var key = (source.GetType(), typeof(TTarget));
            if (!_adapters.TryGetValue(key, out var adapter))
            {
                throw new InvalidOperationException($"No adapter registered: {key.Item1} -> {key.Item2}");
            }

            return (TTarget)adapter.Merge(source, target, typeof(TTarget));
        }
    }
}
