using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

public class alnenexXmlDictionary<K, V> : Dictionary<K, V>, IXmlSerializable
{
  public sealed class Pair<T2, T3>
    {
        private readonly T2 key;
        private readonly IDictionary<T2, T3> data;
        public T2 Key { get { return key; } }
        public T3 Value
        {
            get
            { T3 val;
                // A key removed from the dictionary yields default(T3) instead of throwing.
                // Setting it adds the key back.
                data.TryGetValue(key, out val);
                return val;
            }
            set { data[key] = value; }
        }

        public Pair(T2 key, IDictionary<T2, T3> data)
        {
            this.key = key;
            this.data = data;
        }
    }

    public class DictionaryBindingList<T2, T3> : BindingList<Pair<T2, T3>>
    {
        private readonly IDictionary<T2, T3> data;

        public void Reset()
        {
            bool oldRaisingEventsValue = RaiseListChangedEvents;
            // Suppressed so the rebuild raises one reset notification instead of one per Add. The
            // finally block restores the flag even if the rebuild fails.
            RaiseListChangedEvents = false;
            try
            {
                Clear();
                // This is a snapshot of the keys. Keys added or removed later show up only after
                // Reset.
                foreach (T2 key in data.Keys) Add(new Pair<T2, T3>(key, data));
            }
            finally
            {
                RaiseListChangedEvents = oldRaisingEventsValue;
                ResetBindings();
            }
        }

        public DictionaryBindingList(IDictionary<T2, T3> data)
        {
            this.data = data;
            Reset();
        }
    }


    /// <summary>
    /// Returns the wrapped data. Values are automatically persisted to the underlying dictionary.
    /// </summary>
    public DictionaryBindingList<K, V> ToBindingList()
    {
        return new DictionaryBindingList<K, V>(this);
    }

    ///<summary>
    ///This method is reserved and should not be used. When implementing the IXmlSerializable interface, you should return null (Nothing in Visual Basic) from this method, and instead, if specifying a custom schema is required, apply the System.Xml.Serialization.XmlSchemaProviderAttribute to the class.
    ///</summary>
    ///<returns>An <see cref="XmlSchema"/> that describes the XML representation of the object that is produced by the <see cref="ReadXml"/> method and consumed by the <see cref="WriteXml"/> method.</returns>
    XmlSchema IXmlSerializable.GetSchema()
    {
        return null;
    }

    [XmlType("Entry")]
    public struct Entry
    {
        public Entry(K key, V value) : this()
        {
            Key = key;
            Value = value;
        }

        [XmlElement("Key")]
        public K Key { get; set; }

        [XmlElement("Value")]
        public V Value { get; set; }
    }

    ///<summary>
    ///Generates an object from its XML representation.
    ///</summary>
    ///<param name="AReader"><see cref="XmlReader"/> stream from which the object is deserialized.</param>
    void IXmlSerializable.ReadXml(XmlReader AReader)
    {
        // Existing entries are dropped so the result holds only what the XML contains.
        Clear();

        var s = new XmlSerializer(typeof(List<Entry>));

        // The reader starts on this dictionary's own element. Read steps inside it so the
        // serializer sees the list element, and the ReadEndElement below must close that same
        // element.
        AReader.Read();
        foreach (var item in (List<Entry>)s.Deserialize(AReader))
        {
            // Add throws if the XML holds a duplicate key, leaving the entries read so far in
            // place.
            Add(item.Key, item.Value);
        }

        AReader.ReadEndElement();
    }

    ///<summary>
    ///Converts an object into its XML representation.
    ///</summary>
    ///<param name="AWriter"><see cref="XmlWriter"/> stream to which the object is serialized.</param>
    void IXmlSerializable.WriteXml(XmlWriter AWriter)
    {
        var list = new List<Entry>();

        foreach (var kv in this)
            list.Add(new Entry(kv.Key, kv.Value));

        // This must stay the same List<Entry> type that ReadXml deserializes, or the element names
        // will not match.
        var s = new XmlSerializer(list.GetType());
        s.Serialize(AWriter, list);
    }

    public alnenexXmlDictionary()
    {}

    public alnenexXmlDictionary(int capacity)
      : base(capacity)
    {}

    public alnenexXmlDictionary(IEqualityComparer<K> comparer)
      : base( comparer )
    {}

    public alnenexXmlDictionary(IDictionary<K, V> dictionary)
      : base(dictionary)
    {}

    public alnenexXmlDictionary(int capacity, IEqualityComparer<K> comparer)
      : base(capacity, comparer )
    {}

    public alnenexXmlDictionary(IDictionary<K, V> dictionary, IEqualityComparer<K> comparer)
      : base(dictionary, comparer )
    {}

    public alnenexXmlDictionary(SerializationInfo info, StreamingContext context)
      : base(info, context )
    {}

    public IEnumerable<K> GetKeysByValue(V AValue)
    {
        IEnumerable<KeyValuePair<K,V>> pairs = GetPairsByValue(AValue);
        // A null from GetPairsByValue passes through as null.
        return pairs?.Select(x => x.Key);
    }

    public IEnumerable<KeyValuePair<K, V>> GetPairsByValue(V AValue)
    {
        // Returns null, not an empty sequence, when no value matches. Where is lazy, so the
        // matches are evaluated on enumeration, against the dictionary as it is then.
        return this.ContainsValue(AValue) ? this.Where(x => EqualityComparer<V>.Default.Equals(x.Value, AValue)) : null;
    }
}
