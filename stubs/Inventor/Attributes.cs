// Stand-in for Inventor's attributes API (Inventor cannot run here): named sets of typed values kept on occurrences and features.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Inventor;

public partial class AttributeSets
{
    internal readonly List<AttributeSet> Items = new List<AttributeSet>();

    internal AttributeSets()
    {
    }

    public int Count => Items.Count;

    // Like the host, a name that is not there throws rather than returning null.
    public AttributeSet this[string AttributeSetName] =>
        Find(AttributeSetName) ?? throw new ArgumentException($"No attribute set named \"{AttributeSetName}\".", nameof(AttributeSetName));

    public AttributeSet Add(string AttributeSetName, bool CopyWithOwner)
    {
        if (string.IsNullOrEmpty(AttributeSetName))
            throw new ArgumentException("An attribute set needs a name.", nameof(AttributeSetName));
        if (Find(AttributeSetName) != null)
            throw new ArgumentException($"An attribute set named \"{AttributeSetName}\" already exists.", nameof(AttributeSetName));

        var set = new AttributeSet(AttributeSetName, CopyWithOwner);
        Items.Add(set);
        return set;
    }

    internal AttributeSet Find(string name) =>
        Items.Find(s => string.Equals(s.Name, name, StringComparison.Ordinal));
}

public partial class AttributeSet : IEnumerable
{
    internal readonly List<Attribute> Items = new List<Attribute>();

    internal AttributeSet(string name, bool copyWithOwner)
    {
        Name = name;
        // CopyWithOwner is only stored in this stub, while Inventor uses it to decide whether the
        // set goes along when its owner is copied.
        CopyWithOwner = copyWithOwner;
    }

    public string Name { get; }

    internal bool CopyWithOwner { get; }

    public int Count => Items.Count;

    // A missing attribute throws, as in the host; callers use the exception as "not found".
    public Attribute this[string AttributeName] =>
        Find(AttributeName) ?? throw new ArgumentException($"No attribute named \"{AttributeName}\" in set \"{Name}\".", nameof(AttributeName));

    public void Add(string AttributeName, ValueTypeEnum ValueType, object Value)
    {
        if (string.IsNullOrEmpty(AttributeName))
            throw new ArgumentException("An attribute needs a name.", nameof(AttributeName));
        if (Find(AttributeName) != null)
            throw new ArgumentException($"An attribute named \"{AttributeName}\" already exists in set \"{Name}\".", nameof(AttributeName));

        Items.Add(new Attribute(AttributeName, ValueType, Attribute.Coerce(ValueType, Value)));
    }

    public IEnumerator GetEnumerator() => Items.ToArray().GetEnumerator();

    internal Attribute Find(string name) =>
        Items.Find(a => string.Equals(a.Name, name, StringComparison.Ordinal));
}

public partial class Attribute
{
    private object _value;

    internal Attribute(string name, ValueTypeEnum valueType, object value)
    {
        Name = name;
        ValueType = valueType;
        _value = value;
    }

    public string Name { get; }

    public ValueTypeEnum ValueType { get; }

    // An attribute keeps the type it was created with: a value that does not convert to it throws.
    public object Value
    {
        get => _value;
        set => _value = Coerce(ValueType, value);
    }

    internal static object Coerce(ValueTypeEnum valueType, object value)
    {
        switch (valueType)
        {
            case ValueTypeEnum.kStringType:
                if (value is string text)
                    return text;
                throw new ArgumentException("The value is not a string.", nameof(value));
            case ValueTypeEnum.kDoubleType:
                if (value is double || value is float || value is int || value is long || value is short || value is decimal)
                    return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                throw new ArgumentException("The value is not a number.", nameof(value));
            default:
                return value;
        }
    }
}
