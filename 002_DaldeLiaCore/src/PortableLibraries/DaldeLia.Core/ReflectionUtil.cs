/*
 * Walks a class's base-type chain and reports whether any class in it is built from a given open
 * generic class definition.
 */
using System;

namespace DaldeLia.Core
{
    public static class ReflectionUtil
    {
        public static bool IsOfGenericBaseType(this Type typeToCheck, Type genericType)
        {
            if (typeToCheck == null)
            {
                throw new ArgumentNullException(nameof(typeToCheck));
            }

            if (genericType == null)
            {
                throw new ArgumentNullException(nameof(genericType));
            }

            // Interfaces and structs are rejected as the generic to look for, because only the
            // base-class chain is searched.
            if (!genericType.IsClass)
            {
                throw new ArgumentException("genericType needs to be a class type", nameof(genericType));
            }

            // Interfaces and value types are not on a class chain, so they simply answer false.
            if (!typeToCheck.IsClass)
            {
                return false;
            }

            while (typeToCheck != typeof(object))
            {
                // The comparison is against a generic type definition, so genericType must be
                // open. For example, with class Foo : Enumeration<Foo> and
                // typeof(EnumerationBase<,>), Foo is not generic, Enumeration<Foo> has the wrong
                // definition, and EnumerationBase<Foo,int> then matches.
                if (typeToCheck.IsGenericType && typeToCheck.GetGenericTypeDefinition() == genericType)
                {
                    return true;
                }

                typeToCheck = typeToCheck.BaseType;

                if (typeToCheck == null)
                {
                    return false;
                }
            }

            return false;
        }

        public static bool IsOfGenericBaseType<T>(Type genericType)
        {
            var typeToCheck = typeof(T);
            return typeToCheck.IsOfGenericBaseType(genericType);
        }
    }
}
