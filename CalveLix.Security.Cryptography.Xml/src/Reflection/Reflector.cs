/*
 * Lets code read, write and call members of an object, public or not, through C# dynamic.
 * ToReflector wraps the object. Each member access walks the runtime type and then each base type,
 * looking only at members declared on that type, so private members of base classes are reached
 * too. Every value read or returned is wrapped again so calls can be chained, and wrapped values
 * passed in are unwrapped first.
 */
using System;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace CalveLix.Common.Reflection
{
    /// <summary>
    /// A dynamic view of an object that reads and assigns its fields and properties and calls its
    /// methods, public or not. Each result is again such a view; OriginalObject is the wrapped object.
    /// </summary>
    internal sealed class Reflector : DynamicObject
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public Reflector(object originalObject)
        {
            OriginalObject = originalObject;
        }

        public object OriginalObject { get; }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // On one type, a field wins over a property of the same name. A member on a derived
            // type hides a same-named member on a base type. If nothing matches up to object,
            // returning false lets the runtime binder report the missing member.
            for (Type type = OriginalObject.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(binder.Name, Members);
                PropertyInfo property = type.GetProperty(binder.Name, Members);
                if (field != null || property != null)
                {
                    result = new Reflector(field != null ? field.GetValue(OriginalObject) : property.GetValue(OriginalObject));
                    return true;
                }
            }
            result = null;
            return false;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            // Unwrapping lets a value read through another Reflector be assigned directly without
            // storing the wrapper itself.
            value = value is Reflector reflector ? reflector.OriginalObject : value;
            for (Type type = OriginalObject.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(binder.Name, Members);
                PropertyInfo property = type.GetProperty(binder.Name, Members);
                if (field != null) field.SetValue(OriginalObject, value);
                else if (property != null) property.SetValue(OriginalObject, value);
                else continue;
                return true;
            }
            return false;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            // Arguments are unwrapped before matching, so a Reflector obtained from an earlier
            // call can be passed back as an argument.
            object[] values = args.Select(a => a is Reflector reflector ? reflector.OriginalObject : a).ToArray();
            for (Type type = OriginalObject.GetType(); type != null; type = type.BaseType)
            {
                // The first method whose name, parameter count and argument types fit is taken,
                // searching from the most derived type downward. A void method yields a wrapper
                // around null.
                MethodInfo method = type.GetMethods(Members).FirstOrDefault(m => m.Name == binder.Name && Fits(m.GetParameters(), values));
                if (method != null)
                {
                    result = new Reflector(method.Invoke(OriginalObject, values));
                    return true;
                }
            }
            result = null;
            return false;
        }

        private static bool Fits(ParameterInfo[] parameters, object[] values)
        {
            // For example, parameters (string, int) accept ("a", 5) but not ("a", null), since
            // null fits only a parameter whose type is not a value type.
            return parameters.Length == values.Length && parameters.Zip(values).All(p => p.Second == null
                ? !p.First.ParameterType.IsValueType : p.First.ParameterType.IsInstanceOfType(p.Second));
        }
    }

    internal static class ReflectorExtensions
    {
        public static dynamic ToReflector(this object obj)
        {
            return new Reflector(obj);
        }
    }
}
