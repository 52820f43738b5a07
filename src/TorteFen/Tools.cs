/*
 * Reflection helpers that flatten an object's readable properties into nested
 * alnenexXmlDictionary<string, object> trees and write such trees back into objects, plus
 * XmlSerializer-based deserialization from a string. GetProperties stores simple values directly,
 * lists as arrays of child dictionaries, Encoding as its web name and other objects as child
 * dictionaries. SetProperties reverses each of these shapes, so the two must change together. Both
 * skip JsonIgnore properties and swallow any per-property exception, leaving that property out.
 */
using Newtonsoft.Json;
using TorteFen;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace TorteFen
{
    public class Tools
    {

        /// <summary>
        /// Reports whether a debugger is attached right now, not whether the build is a debug
        /// build.
        /// </summary>
        public static bool IsInDebugMode()
		{
            return Debugger.IsAttached;
        }
        #region Načítání XML do kontajnerů
        public static T DeserializeXmlString<T>(string AValue)
        {
            return (T)DeserializeXmlString(AValue, typeof(T));
        }

        /// <summary>
        /// DTDs are ignored and no XmlResolver is set, so external references in the input are not
        /// fetched; a new XmlSerializer is built on every call.
        /// </summary>
        public static object DeserializeXmlString(string AValue, Type AObjectType)
        {
            using (TextReader reader = new StringReader(AValue))
            using (XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings() { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
            {
                XmlSerializer serializer = new XmlSerializer(AObjectType);
                return serializer.Deserialize(xmlReader);
            }
        }
        #endregion Načítání XML do kontajnerů

        /// <summary>
        /// Lists readable properties, skipping JsonIgnore ones and generated properties of an
        /// IRelayCommand type; a null AObject gives an empty dictionary.
        /// </summary>
        public static alnenexXmlDictionary<string, object> GetProperties(object AObject, bool ARecursive = true)
        {
            // Strings, primitives, Nullable of a primitive, numeric types, DateTime, arrays and
            // enums are stored as raw values. With ARecursive false every property is stored raw,
            // but the nested calls below always pass the default true.
            alnenexXmlDictionary<string, object> res = new alnenexXmlDictionary<string, object>();
            // projdu všechny "čitelné" properties
            if (AObject != null)
                foreach (PropertyInfo pi in AObject.GetType().GetPropertiesRecursive().Where(x => x.CanRead && !(x.GetCustomAttributes(true).Any(y => (y is JsonIgnoreAttribute) || ((y is System.CodeDom.Compiler.GeneratedCodeAttribute) && typeof(CommunityToolkit.Mvvm.Input.IRelayCommand).IsAssignableFrom(x.PropertyType))))))
                    try
                    {
                        // pokud je typová a nebo Nullable<> + typová pak uložím jenom název a hodnotu
                        if ((pi.PropertyType == typeof(string)) || (pi.PropertyType.IsGenericType && ((pi.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>)) && pi.PropertyType.GetGenericArguments()[0].IsPrimitive)) || pi.PropertyType.IsNumericType() || (Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType) == typeof(DateTime) || pi.PropertyType.IsPrimitive || pi.PropertyType.IsArray || pi.PropertyType.IsEnum || !ARecursive)
                            res.Add(pi.Name, pi.GetValue(AObject, null));
                        else if (pi.PropertyType.InheritsFrom(typeof(System.Collections.IList), false))
                        {
                            // pokud je prvek seznam, uloží se každá jeho položka jako vlastní slovník
                            System.Collections.IList list = ((System.Collections.IList)pi.GetValue(AObject));
                            // A null or empty list adds no key at all, so SetProperties later
                            // leaves that property unchanged.
                            if ((list != null) && (list.Count > 0))
                            {
                                List<alnenexXmlDictionary<string, object>> tmpList = new List<alnenexXmlDictionary<string, object>>();
                                foreach (object item in list)
                                    tmpList.Add(GetProperties(item));
                                // Stored as an array of dictionaries, the exact type SetProperties
                                // casts back to.
                                res.Add(pi.Name, tmpList.ToArray());
                            }
                        }
                        else if (pi.PropertyType == typeof(Encoding))
                            res.Add(pi.Name, ((Encoding)pi.GetValue(AObject, null))?.WebName);
                        else if (pi.GetValue(AObject) != null)
                            // pokud je prvek objekt, pak je zpracován rekurzivně touto metodou
                            res.Add(pi.Name, GetProperties(pi.GetValue(AObject)));
                    }
                    catch
                    {
                    }
            // Properties whose getter throws, and non-list object properties that are null, are
            // simply absent from the result.
            return res;
        }

        /// <summary>
        /// Only properties that appear as keys and lack JsonIgnore are touched; a null or empty
        /// dictionary does nothing.
        /// </summary>
        public static void SetProperties(object AObject, alnenexXmlDictionary<string, object> AProperies, bool ARecursive = true)
        {
            // projdu všechny properties obsažené ve slovníku
            if ((AObject != null) && (AProperies != null) && (AProperies.Count > 0))
                foreach (PropertyInfo pi in AObject.GetType().GetPropertiesRecursive().Where((x => AProperies.ContainsKey(x.Name) && !(x.GetCustomAttributes(true).Any(y => (y is JsonIgnoreAttribute))))))
                    try
                    {
                        // pokud je typová a nebo Nullable<> + typová pak nastavím přímo hodnotu
                        if (pi.CanWrite && ((pi.PropertyType == typeof(string)) || (pi.PropertyType.IsGenericType && ((pi.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>)) && pi.PropertyType.GetGenericArguments()[0].IsPrimitive)) || pi.PropertyType.IsNumericType() || (Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType) == typeof(DateTime) || pi.PropertyType.IsPrimitive || pi.PropertyType.IsArray || pi.PropertyType.IsEnum || !ARecursive))
                        {
                            // speciální ošetření pro nullable parametry
                            Type t = pi.PropertyType;
                            // Nullable<T> is unwrapped so that, for example, an int? property is
                            // parsed like an int.
                            if (pi.PropertyType.IsGenericType && (pi.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>)))
                                t = pi.PropertyType.GetGenericArguments()[0];
                            // Converts by target type: enums from their underlying number via
                            // Enum.ToObject, long and int through ParseAsLong and ParseAsInt,
                            // decimal, float and double through their Parse helpers, and anything
                            // else set as stored. The short case is an unboxing cast, so the
                            // stored object must be a boxed short; a boxed int throws and the
                            // property is skipped.
                            if (AProperies[pi.Name] == null)
                                pi.SetValue(AObject, null);
                            else if (t.IsEnum)
                                pi.SetValue(AObject, Enum.ToObject(t, AProperies[pi.Name]));
                            else if (t == typeof(long))
                                pi.SetValue(AObject, AProperies[pi.Name].ParseAsLong(-1));
                            else if (t == typeof(int))
                                pi.SetValue(AObject, AProperies[pi.Name].ParseAsInt(-1));
                            else if (t == typeof(short))
                                pi.SetValue(AObject, (short)AProperies[pi.Name]);
                            else if (t == typeof(decimal))
                                pi.SetValue(AObject, AProperies[pi.Name].ParseAsDecimal(0));
                            else if (t == typeof(float))
                                pi.SetValue(AObject, AProperies[pi.Name].ParseAsFloat(0));
                            else if (t == typeof(double))
                                pi.SetValue(AObject, AProperies[pi.Name].ParseAsDouble(0));
                            else
                                pi.SetValue(AObject, AProperies[pi.Name]);
                        }
                        else if (pi.PropertyType.InheritsFrom(typeof(System.Collections.IList), false)) // opakované načítání listu. Je možné načítat list instancí místo hodnot
                        {
                            // Expects the array of dictionaries written by GetProperties; any
                            // other type throws and the property is skipped.
                            alnenexXmlDictionary<string, object>[] value = (alnenexXmlDictionary<string, object>[])AProperies[pi.Name];
                            if ((value != null) && (value.Length > 0))
                            {
                                // The property type needs a public parameterless constructor and a
                                // generic element type, such as List<T>, whose T also needs one. A
                                // fresh list replaces the old one.
                                System.Collections.IList valueList = (System.Collections.IList)pi.PropertyType.GetConstructor(new Type[] { }).Invoke(new object[] { });
                                Type valueListType = valueList.GetType().GenericTypeArguments[0];
                                foreach (var item in AProperies[pi.Name] as alnenexXmlDictionary<string, object>[])
                                {
                                    object itemObject = valueListType.GetConstructor(new Type[] { }).Invoke(new object[] { });
                                    SetProperties(itemObject, item);
                                    valueList.Add(itemObject);
                                }

                                pi.SetValue(AObject, valueList);
                            }
                        }
                        else if (pi.CanWrite && (pi.PropertyType == typeof(Encoding)) && (AProperies[pi.Name] != null))
                            pi.SetValue(AObject, Encoding.GetEncoding(AProperies[pi.Name].ToString()));
                        else if (AProperies[pi.Name] is alnenexXmlDictionary<string, object>)
                        {
                            // pokud je prvek objekt, pak je načítán rekurzivně touto metodou
                            if (pi.CanWrite && (pi.GetValue(AObject) == null))
                                pi.SetValue(AObject, pi.PropertyType.GetConstructor(new Type[] { }).Invoke(new object[] { }));
                            else if (pi.GetValue(AObject) == null)
                                continue;
                            // Fills either the instance just created for a writable null property
                            // or the existing one in place, which also covers read-only
                            // properties; a null read-only property was skipped by continue.
                            SetProperties(pi.GetValue(AObject), (alnenexXmlDictionary<string, object>)AProperies[pi.Name]);
                        }
                    }
                    catch
                    {
                    }
        }
    }
}
