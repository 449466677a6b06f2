// Stand-in for the maker's Com.Common library: only the two marker attributes that PlcInfo and
// PlcItemParam carry. Nothing in this project loads configuration through them.
using System;

namespace Com.Common
{
    //  marks a plain configured value
    [AttributeUsage(AttributeTargets.Property)]
    public class XmlFiledAttribute : Attribute
    {
    }

    //  marks a configured list
    [AttributeUsage(AttributeTargets.Property)]
    public class XmlListFiledAttribute : Attribute
    {
    }
}
