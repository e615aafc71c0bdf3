/*
 * Extends MVC model binding so enum properties can be bound from a raw integer or from the first
 * string of a posted value array. Properties marked with a Json converter that implements
 * IAndroidConverter are converted by a new instance of that converter. Every other property goes
 * to the default binder.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Linq;
using System.Web.Mvc;
using Miletia.AndroidDevicesManagement;
using Miletia.Manager.Common.Utils;

namespace Miletia.Web.Manager
{
    public class EnumAndConverterModelBinder : DefaultModelBinder
    {
        protected override object GetPropertyValue(ControllerContext controllerContext, ModelBindingContext bindingContext, PropertyDescriptor propertyDescriptor, IModelBinder propertyBinder)
        {
            Type targetType = propertyDescriptor.PropertyType;
            if (targetType.IsEnum)
            {
                ValueProviderResult valueResult = bindingContext.ValueProvider.GetValue(bindingContext.ModelName);
                if (valueResult != null)
                {
                    object rawValue = valueResult.RawValue;
                    // -1 marks that no number was read, so a value of -1 cannot be bound here and
                    // falls through to the later steps.
                    int result = -1;

                    Type valueType = rawValue.GetType();
                    if (rawValue is int)
                    {
                        result = (int)rawValue;
                    }
                    else if (valueType.IsArray)
                    {
                        var arrayValue = rawValue as string[];
                        if (arrayValue != null && arrayValue.Length > 0 && !string.IsNullOrWhiteSpace(arrayValue[0]))
                        {
                            // Only the first element is read; for example, a posted "3" gives the
                            // enum member whose value is 3.
                            int.TryParse(arrayValue[0], out result);
                        }
                    }

                    if (result != -1)
                    {
                        return Enum.ToObject(targetType, result);
                    }
                }
            }
            var customAttributes = propertyDescriptor.Attributes.OfType<Attribute>();
            var couldBeConverted = customAttributes.OfType<JsonConverterAttribute>().FirstOrDefault(x => x.ConverterType.Implements(typeof(IAndroidConverter)));
            if (couldBeConverted != null)
            {
                var valueResult = bindingContext.ValueProvider.GetValue(bindingContext.ModelName);
                // The converter receives the attempted string as posted, and a fresh converter
                // instance is created for each property bound.
                return ((IAndroidConverter)Activator.CreateInstance(couldBeConverted.ConverterType)).ConvertValue(valueResult.AttemptedValue);
            }

            return base.GetPropertyValue(controllerContext, bindingContext, propertyDescriptor, propertyBinder);
        }
    }
}
