using System;

namespace SydeVia.Wattle3.Primitives
{
    /// <summary>
    /// Отмечает параметр, который не может быть null.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.ReturnValue)]
    public sealed class NotNullAttribute : Attribute
    {
    }
}
