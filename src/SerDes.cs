/*
 * Turns an object graph into indented text by reflection, and copies public fields between
 * objects. Both dumpers walk the runtime type's hierarchy from System.Object down and list each
 * level's own properties or fields. They recurse into collections and into members whose type
 * shares the declaring level's assembly, passing the chain of ancestors along to cut cycles.
 * AsString picks one dumper, and HierarchyOf supplies the type chain to the dumpers and to
 * GetHirachy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace Cytanor.Com
{
    public static class SerDes
    {
        public struct FieldObjectPair
        {
            private object obj;
            private PropertyInfo info;
            public FieldObjectPair(object in_obj, PropertyInfo in_info)
            {
                obj = in_obj;
                info = in_info;
            }
        }

        /// <summary>
        /// Lazily yields the type itself, then each base type, ending with System.Object; for int
        /// that is Int32, ValueType, Object.
        /// </summary>
        public static IEnumerable<Type> HierarchyOf(Type type)
        {
            Type current = type;
            while (current != null)
            {
                yield return current;
                current = current.BaseType;
            }
        }

        public static IEnumerable<Type> GetHirachy<T>(this T obj)
        {
            return HierarchyOf(obj.GetType());
        }

        public static string SerializePropertiesAsString(object obj, int indent = 0, BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, List<object> parents = null)
        {
            string ret = "";
            // An object that is being dumped further up (a back-reference) is not dumped again.
            if (parents != null && parents.Any(parent => ReferenceEquals(parent, obj)))
                return ret;
            // Each call builds a fresh list holding only this object's ancestors. Cycles stop, but
            // an object shared by two sibling members is dumped in both places.
            parents = new List<object>(parents ?? new List<object>()) { obj };
            string szIndent = new string('\t', indent);
            List<Type> types = new List<Type>(SerDes.HierarchyOf(obj.GetType()));
            // The list is reversed to go base-first. With DeclaredOnly, each level lists only its
            // own members, so each member appears once, base class members first.
            types.Reverse();
            foreach (var type in types)
            {
                // With the default flags, Object and ValueType contribute no members, so a
                // primitive returns its value alone; for example, 5 at indent 1 gives "\t 5 \n".
                if (type.IsPrimitive)
                    return ret += string.Format("{0} {1} \n", szIndent, obj);
                var schemes = type.GetProperties(flags);
                foreach (var scheme in schemes)
                {
                    // An indexer has no value without its arguments.
                    if (scheme.GetIndexParameters().Length > 0)
                        continue;
                    object schemeObject = scheme.GetValue(obj, null);
                    // Arrays and generic collections get a header line, then each non-null element
                    // is dumped one level deeper; a string is neither, so it falls through to the
                    // later branches.
                    if ((scheme.PropertyType.IsArray || scheme.PropertyType.IsGenericType) && schemeObject is IEnumerable)
                    {
                        ret += string.Format("{0}[{1}]: \n", szIndent, scheme.Name);
                        var array = schemeObject as IEnumerable;
                        foreach (var o in array)
                        {
                            if (o != null)
                                ret += SerDes.SerializePropertiesAsString(o, indent + 1, flags, parents);
                        }
                    }
                    else if (scheme.PropertyType.Assembly == type.Assembly && scheme.PropertyType.IsEnum == false && schemeObject != null)
                    {
                        // Reached for a non-null, non-enum member whose type comes from the same
                        // assembly as the level being walked, not the object's own type. Other
                        // values, such as a string on a user class, print inline through ToString,
                        // with null printing as empty.
                        ret += string.Format("{0}[{1}]: \n", szIndent, scheme.Name);
                        ret += SerDes.SerializePropertiesAsString(schemeObject, indent + 1, flags, parents);
                    }
                    else
                    {
                        ret += string.Format("{0}[{1}]: {2} \n", szIndent, scheme.Name, schemeObject);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Same walk as SerializePropertiesAsString but over fields, with no indexer case; private
        /// fields are listed only if NonPublic is in flags.
        /// </summary>
        public static string SerializeFieldsAsString(object obj, int indent = 0, BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly, List<object> parents = null)
        {
            string ret = "";
            // An object that is being dumped further up (a back-reference) is not dumped again.
            if (parents != null && parents.Any(parent => ReferenceEquals(parent, obj)))
                return ret;
            parents = new List<object>(parents ?? new List<object>()) { obj };
            string szIndent = new string('\t', indent);
            List<Type> types = new List<Type>(SerDes.HierarchyOf(obj.GetType()));
            types.Reverse();
            foreach (var type in types)
            {
                if (type.IsPrimitive)
                    return ret += string.Format("{0} {1} \n", szIndent, obj);
                var schemes = type.GetFields(flags);
                foreach (var scheme in schemes)
                {
                    object schemeObject = scheme.GetValue(obj);
                    if ((scheme.FieldType.IsArray || scheme.FieldType.IsGenericType) && schemeObject is IEnumerable)
                    {
                        ret += string.Format("{0}[{1}]: \n", szIndent, scheme.Name);
                        var array = schemeObject as IEnumerable;
                        foreach (var o in array)
                        {
                            if (o != null)
                                ret += SerDes.SerializeFieldsAsString(o, indent + 1, flags, parents);
                        }
                    }
                    else if (scheme.FieldType.Assembly == type.Assembly && scheme.FieldType.IsEnum == false && schemeObject != null)
                    {
                        ret += string.Format("{0}[{1}]: \n", szIndent, scheme.Name);
                        ret += SerDes.SerializeFieldsAsString(schemeObject, indent + 1, flags, parents);
                    }
                    else
                    {
                        ret += string.Format("{0}[{1}]: {2} \n", szIndent, scheme.Name, schemeObject);
                    }
                }
            }
            return ret;
        }
        public enum AttributeType { Properties = 0, Fields = 1 }
        public static string AsString(this object obj, AttributeType attributeType = AttributeType.Properties, BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)
        {
            switch (attributeType)
            {
                case AttributeType.Fields:
                    return SerializeFieldsAsString(obj, 0, flags);
                case AttributeType.Properties:
                    return SerializePropertiesAsString(obj, 0, flags);
                default:
                    // An undefined AttributeType value falls back to the property dump; either
                    // dump starts with no ancestors.
                    return SerializePropertiesAsString(obj, 0, flags);
            }
        }

        public static void CopyFieldsFrom<T>(this object dest, T src, BindingFlags flags = BindingFlags.Instance | BindingFlags.Public)
        {
            // Fields come from T, the compile-time type of src, so fields declared only on a more
            // derived runtime type are not copied. Without DeclaredOnly, inherited public fields
            // are included.
            System.Reflection.FieldInfo[] fields = typeof(T).GetFields(flags);
            foreach (FieldInfo field in fields)
            {
                // Each value is copied as is, so reference-type fields end up shared between src
                // and dest; SetValue throws if dest's type lacks these fields.
                field.SetValue(dest, field.GetValue(src));
            }
        }

    }
}
