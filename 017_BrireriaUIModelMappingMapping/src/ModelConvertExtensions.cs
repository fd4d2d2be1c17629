/*
 * Lets IModel and IUiModel instances call the registry held by ModelMapping directly. Each call
 * throws InvalidOperationException until ModelMapping.Initialize has run.
 */
using System;
using Brireria.Base.Utils.Models;

namespace Brireria.UI.ModelMapping.Mapping
{
    public static class ModelConvertExtensions
    {
        public static TTarget MapTo<TTarget>(this IModel source)
        {
            // There is no null check here; the registry's Convert throws ArgumentNullException for
            // a null source.
            return ModelMapping.Current.Convert<TTarget>(source);
        }

        public static TTarget MapTo<TTarget>(this IUiModel source)
        {
            return ModelMapping.Current.Convert<TTarget>(source);
        }

        /// <summary>
        /// Because the IModel and IUiModel overloads are paired, a call is ambiguous at compile
        /// time for a type that implements both interfaces.
        /// </summary>
        public static TTarget Update<TTarget>(this Brireria.Base.Utils.Models.IModel source, TTarget target)
        {
            ArgumentNullException.ThrowIfNull(source);
            return ModelMapping.Current.Update(source, target);
        }

        public static TTarget Update<TTarget>(this IUiModel source, TTarget target)
        {
            ArgumentNullException.ThrowIfNull(source);
            return ModelMapping.Current.Update(source, target);
        }

        public static TTarget MergeTo<TTarget>(this IModel source, TTarget target)
        {
            ArgumentNullException.ThrowIfNull(source);
            return ModelMapping.Current.Merge(source, target);
        }

        public static TTarget MergeTo<TTarget>(this IUiModel source, TTarget target)
        {
            ArgumentNullException.ThrowIfNull(source);
            return ModelMapping.Current.Merge(source, target);
        }
    }
}
