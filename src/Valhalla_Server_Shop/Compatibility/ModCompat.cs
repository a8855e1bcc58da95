/*
 * Reflection helpers that call a public method or read a public field by name; a missing member
 * yields null, which throws when T is a value type.
 */
using System;

namespace Valhalla_Server_Shop.Compatibility
{
    public class ModCompat
    {
        public static T InvokeMethod<T>(Type type, object instance, string methodName, object[] parameter)
        {
            return (T)type.GetMethod(methodName)?.Invoke(instance, parameter);
        }

        public static T GetField<T>(Type type, object instance, string fieldName)
        {
            return (T)type.GetField(fieldName)?.GetValue(instance);
        }
    }
}
