/*
 * Declares two marker attributes: one for array-like classes or interfaces that can carry an id or
 * a null-items flag, and an empty one for constructors. Each may be applied once per target.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Utilities;

namespace Newtonsoft.Json
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false)]
    public sealed class JsonArrayAttribute : JsonContainerAttribute
    {
        /// <summary>
        /// Defaults to false; only the bool constructor or the setter changes it.
        /// </summary>
        private bool _allowNullItems;

        public bool AllowNullItems
        {
            get => _allowNullItems;
            set => _allowNullItems = value;
        }

        public JsonArrayAttribute()
        {
        }

        public JsonArrayAttribute(bool allowNullItems)
        {
            _allowNullItems = allowNullItems;
        }

        public JsonArrayAttribute(string id)
            : base(id)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Constructor, AllowMultiple = false)]
    public sealed class JsonConstructorAttribute : Attribute
    {
    }
}
