using System.Data.SqlTypes;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using CmnWebAppExt;
using Xunit;

namespace Tests
{
public class MergeTests
{
    private static SqlXml Xml(string text)
    {
        return new SqlXml(XmlReader.Create(new StringReader(text)));
    }

    /// <summary>
    /// Without recursion the new Y replaces the old one whole and W is lost. With recursion the two
    /// Y elements are merged the same way.
    /// </summary>
    [Theory]
    [InlineData(false, "<S a=\"1\" b=\"2\"><X>2</X><Y><Z>2</Z></Y><K>k</K><N>n</N></S>")]
    [InlineData(true, "<S a=\"1\" b=\"2\"><X>2</X><Y><Z>2</Z><W>1</W></Y><K>k</K><N>n</N></S>")]
    public void NewChildrenReplaceOrJoinTheOldOnes(bool bRecursive, string expected)
    {
        // Attributes from both sides are kept. A child only in the old XML (K) stays, and one only
        // in the new (N) is appended.
        SqlXml merged = WebAppProcs.MergeUpdateXML(Xml("<S a=\"1\"><X>1</X><Y><Z>1</Z><W>1</W></Y><K>k</K></S>"),
                                                   Xml("<S b=\"2\"><X>2</X><Y><Z>2</Z></Y><N>n</N></S>"),
                                                   bRecursive);
        Assert.Equal(expected, XElement.Parse(merged.Value).ToString(SaveOptions.DisableFormatting));
    }

    [Fact]
    public void ANullSideGivesTheOther()
    {
        // When either side is null, the merge gives back the other side unchanged.
        Assert.Equal("<S />", WebAppProcs.MergeUpdateXML(SqlXml.Null, Xml("<S />"), true).Value);
        Assert.Equal("<S />", WebAppProcs.MergeUpdateXML(Xml("<S />"), SqlXml.Null, true).Value);
    }
}
}
