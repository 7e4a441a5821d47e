using System.Data.SqlTypes;
using System.Linq;
using System.Xml.Linq;

namespace CmnWebAppExt
{
/// <summary>SQL Server CLR functions of the task table; the schema script registers them.</summary>
public static class WebAppProcs
{
    /// <summary>
    /// The old XML with the new root's attributes set on its root, and each child element of the
    /// new root put in place of the old root's first child of that name, or added where there is
    /// none; with bRecursive, a new child with child elements of its own is merged into its old
    /// namesake instead. Old children that the new XML does not name stay.
    /// </summary>
    public static SqlXml MergeUpdateXML(SqlXml oldXml, SqlXml newXml, SqlBoolean bRecursive)
    {
        if (oldXml.IsNull) return newXml;
        if (newXml.IsNull) return oldXml;

        XElement merged = XElement.Parse(oldXml.Value);
        MergeElement(merged, XElement.Parse(newXml.Value), bRecursive.IsTrue);
        return new SqlXml(merged.CreateReader());
    }

    private static void MergeElement(XElement oldElement, XElement newElement, bool bRecursive)
    {
        foreach (XAttribute attribute in newElement.Attributes()) oldElement.SetAttributeValue(attribute.Name, attribute.Value);

        foreach (XElement newChild in newElement.Elements().ToList())
        {
            XElement oldChild = oldElement.Element(newChild.Name);
            if (oldChild == null) oldElement.Add(newChild);
            else if (bRecursive && newChild.HasElements) MergeElement(oldChild, newChild, true);
            else oldChild.ReplaceWith(newChild);
        }
    }
}
}
