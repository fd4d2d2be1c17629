/*
 * Declares two adapter shapes: an untyped one the registry calls with runtime types, and a typed
 * one that converts between one UI model type and one model type in both directions.
 */
using System;
using Brireria.Base.Utils.Models;

namespace Brireria.UI.ModelMapping.Mapping
{
    public interface IModelAdapter
    {
        object Map(object source, Type targetType);
        object Update(object source, object target, Type targetType);
        object Merge(object source, object target, Type targetType);
    }

    public interface IModelAdapter<TUiModel, TModel>
        where TUiModel : IUiModel
        where TModel : IModel
    {
        TModel ToModel(TUiModel source);
        TUiModel ToUi(TModel source);
        TModel UpdateModel(TUiModel source, TModel target);
        TUiModel UpdateUi(TModel source, TUiModel target);
        TModel MergeModel(TUiModel source, TModel target);
        TUiModel MergeUi(TModel source, TUiModel target);
    }
}
