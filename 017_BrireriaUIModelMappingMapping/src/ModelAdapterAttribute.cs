/*
 * Tags a class with the UI model type and model type it adapts between; a class may carry it only
 * once.
 */
using System;

namespace Brireria.UI.ModelMapping.Mapping
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class ModelAdapterAttribute : Attribute
    {
        public ModelAdapterAttribute(Type uiModelType, Type modelType)
        {
            UiModelType = uiModelType;
            ModelType = modelType;
        }

        public Type UiModelType { get; }
        public Type ModelType { get; }
    }
}
