/*
 * Implements both adapter interfaces with Mapster, so a subclass that only names its two types
 * gets working conversions. ToModel and ToUi build new objects. UpdateModel and UpdateUi copy into
 * an existing target and skip null source members. MergeModel and MergeUi return a new object and
 * leave the target untouched. Update refuses types with any public init-only property, while merge
 * rebuilds such types through a constructor found by reflection. The untyped IModelAdapter methods
 * check runtime types and forward to the typed ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mapster;

namespace Brireria.UI.ModelMapping.Mapping
{
    public abstract class ModelAdapter<TUiModel, TModel> : IModelAdapter, IModelAdapter<TUiModel, TModel>
        where TUiModel : IUiModel
        where TModel : Brireria.Base.Utils.Models.IModel
    {
        /// <summary>
        /// Because this field is static in a generic class, each closed TUiModel/TModel pair gets
        /// its own config. It only covers the two pair mappings with null skipping, so a null
        /// source member keeps the target's current value.
        /// </summary>
        private static readonly TypeAdapterConfig UpdateConfig = CreateUpdateConfig();

        public virtual TModel ToModel(TUiModel source)
        {
            return source.Adapt<TModel>();
        }

        public virtual TUiModel ToUi(TModel source)
        {
            return source.Adapt<TUiModel>();
        }

        public virtual TModel UpdateModel(TUiModel source, TModel target)
        {
            // Checked first so an immutable target type throws before any member is copied.
            EnsureMutableTarget<TModel>();
            source.Adapt(target, UpdateConfig);
            return target;
        }

        public virtual TUiModel UpdateUi(TModel source, TUiModel target)
        {
            EnsureMutableTarget<TUiModel>();
            source.Adapt(target, UpdateConfig);
            return target;
        }

        public virtual TModel MergeModel(TUiModel source, TModel target)
        {
            // UpdateModel would throw for a type with init-only properties, so such types are
            // rebuilt through a constructor instead.
            if (HasInitOnlyProperties<TModel>())
            {
                return CreateImmutableMerge(source, target);
            }

            // Adapt<TModel> on the target itself makes a new instance with the default Mapster
            // config. The caller's target stays unchanged and only the clone receives the non-null
            // source values.
            var clone = target.Adapt<TModel>();
            return UpdateModel(source, clone);
        }

        public virtual TUiModel MergeUi(TModel source, TUiModel target)
        {
            if (HasInitOnlyProperties<TUiModel>())
            {
                return CreateImmutableMerge(source, target);
            }

            var clone = target.Adapt<TUiModel>();
            return UpdateUi(source, clone);
        }

        object IModelAdapter.Map(object source, Type targetType)
        {
            // One direction is handled per call. The source's runtime type and the requested
            // target type must both match the adapter's pair, otherwise a NotSupportedException is
            // thrown.
            if (source is TUiModel uiModel && targetType == typeof(TModel))
            {
                return ToModel(uiModel);
            }

            if (source is TModel model && targetType == typeof(TUiModel))
            {
                return ToUi(model);
            }

            throw new NotSupportedException($"Unsupported mapping: {source.GetType()} -> {targetType}");
        }

        object IModelAdapter.Update(object source, object target, Type targetType)
        {
            if (source is TUiModel uiSource && target is TModel modelTarget && targetType == typeof(TModel))
            {
                return UpdateModel(uiSource, modelTarget);
            }

            if (source is TModel modelSource && target is TUiModel uiTarget && targetType == typeof(TUiModel))
            {
                return UpdateUi(modelSource, uiTarget);
            }

            throw new NotSupportedException($"Unsupported update: {source.GetType()} -> {targetType}");
        }

        object IModelAdapter.Merge(object source, object target, Type targetType)
        {
            if (source is TUiModel uiSource && target is TModel modelTarget && targetType == typeof(TModel))
            {
                return MergeModel(uiSource, modelTarget);
            }

            if (source is TModel modelSource && target is TUiModel uiTarget && targetType == typeof(TUiModel))
            {
                return MergeUi(modelSource, uiTarget);
            }

            throw new NotSupportedException($"Unsupported merge: {source.GetType()} -> {targetType}");
        }

        private static TypeAdapterConfig CreateUpdateConfig()
        {
            var config = new TypeAdapterConfig();
            config.NewConfig<TUiModel, TModel>().IgnoreNullValues(true);
            config.NewConfig<TModel, TUiModel>().IgnoreNullValues(true);
            return config;
        }

        private static void EnsureMutableTarget<TTarget>()
        {
            // The message names MergeTo because that extension reaches MergeModel or MergeUi,
            // which handle immutable types.
            if (HasInitOnlyProperties<TTarget>())
            {
                throw new NotSupportedException(
                    $"Cannot update immutable target '{typeof(TTarget).FullName}' in place. Use MergeTo instead.");
            }
        }

        private static bool HasInitOnlyProperties<TTarget>()
        {
            // A property counts as init-only when its setter's return parameter carries the
            // IsExternalInit required modifier, which is how the compiler marks init accessors.
            // One such public instance property is enough.
            return typeof(TTarget)
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Any(property => property.SetMethod?.ReturnParameter
                    .GetRequiredCustomModifiers()
                    .Contains(typeof(System.Runtime.CompilerServices.IsExternalInit)) == true);
        }

        private static TTarget CreateImmutableMerge<TSource, TTarget>(TSource source, TTarget target)
        {
            // Names are keyed without case so a parameter name matches a property Name. Two public
            // properties whose names differ only in case make ToDictionary throw.
            var targetProperties = typeof(TTarget)
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .ToDictionary(property => property.Name, StringComparer.OrdinalIgnoreCase);
            var sourceProperties = typeof(TSource)
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .ToDictionary(property => property.Name, StringComparer.OrdinalIgnoreCase);

            // Parameter names are matched to property names ignoring case. If several qualify, the
            // one with the most parameters is used; among equals, which one is used is not fixed.
            var constructor = typeof(TTarget)
                .GetConstructors(BindingFlags.Instance | BindingFlags.Public)
                .OrderByDescending(candidate => candidate.GetParameters().Length)
                .FirstOrDefault(candidate => candidate.GetParameters()
                    .All(parameter => targetProperties.ContainsKey(parameter.Name!)));

            if (constructor is null)
            {
                throw new NotSupportedException(
                    $"Immutable target '{typeof(TTarget).FullName}' must have a public constructor whose parameters match its properties to support MergeTo.");
            }

            // Each argument takes the source's same-named value, falling back to the target's
            // value when that is null or the source has no such property. With target Name "A",
            // Age 3 and source Name null, Age 5, the arguments are "A" and 5.
            var args = constructor.GetParameters()
                .Select(parameter =>
                {
                    var targetValue = targetProperties[parameter.Name!].GetValue(target);
                    return sourceProperties.TryGetValue(parameter.Name!, out var sourceProperty)
                        ? sourceProperty.GetValue(source) ?? targetValue
                        : targetValue;
                })
                .ToArray();

            var result = constructor.Invoke(args);
            var parameterNames = new HashSet<string>(
                constructor.GetParameters().Select(parameter => parameter.Name!),
                StringComparer.OrdinalIgnoreCase);
            // Properties the constructor did not receive are then set on the new object if they
            // have public get and set accessors and no index parameters, using the same
            // source-then-target rule.
            foreach (var property in targetProperties.Values.Where(property =>
                property.SetMethod?.IsPublic == true && property.GetMethod?.IsPublic == true
                && property.GetIndexParameters().Length == 0 && !parameterNames.Contains(property.Name)))
            {
                var targetValue = property.GetValue(target);
                var value = sourceProperties.TryGetValue(property.Name, out var sourceProperty)
                    && sourceProperty.GetMethod?.IsPublic == true && sourceProperty.GetIndexParameters().Length == 0
                    ? sourceProperty.GetValue(source) ?? targetValue
                    : targetValue;
                property.SetValue(result, value);
            }

            return (TTarget)result;
        }
    }
}
