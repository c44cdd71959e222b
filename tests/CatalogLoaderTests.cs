/*
 * Tests the catalog loader: a hand-written catalog without a schema version loads, the
 * catalog.json copied beside the test binaries loads with every list non-empty, and malformed
 * catalogs raise InvalidDataException.
 */
using System.Text;
using Evtedor.Core;
using Xunit;

namespace Evtedor.Tests;

public class CatalogLoaderTests
{
    // The JSON below is written with single quotes for readability.
    static Task<CatalogSnapshot> Load(string json) =>
        CatalogLoader.LoadAsync(new MemoryStream(Encoding.UTF8.GetBytes(json.Replace('\'', '"'))));

    [Fact]
    public async Task CatalogWithoutSchemaVersionLoads()
    {
        // No schemaVersion property is present, yet loading succeeds.
        var catalog = await Load("{'drinks':[{'id':'negroni','name':'Negroni','artwork':'n.png','thumbnail':'n-thumb.png'}],'glassware':[{'name':'Coupe'}],'venues':[{'id':'bar','name':'Bar'}]}");

        // Drink supports with-expressions, so it is a record and Assert.Equal compares it by
        // value.
        Assert.Equal(new Drink("negroni", "Negroni", "n.png", "n-thumb.png"), Assert.Single(catalog.Drinks));
        Assert.Equal("Coupe", Assert.Single(catalog.Glassware).Name);
        Assert.Equal("Bar", Assert.Single(catalog.Venues).Name);
    }

    [Fact]
    public async Task ShippedCatalogLoads()
    {
        await using var stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "catalog.json"));
        var catalog = await CatalogLoader.LoadAsync(stream);

        Assert.NotEmpty(catalog.Drinks);
        Assert.NotEmpty(catalog.Glassware);
        Assert.NotEmpty(catalog.Venues);
    }

    /// <summary>
    /// Rejected cases, in order: a null root, schemaVersion 2, a blank id, an empty name, a
    /// duplicate id, artwork containing a slash, a thumbnail containing a backslash (the C# literal
    /// holds two backslashes, which JSON reads as one), and artwork of "..".
    /// </summary>
    [Theory]
    [InlineData("null")]
    [InlineData("{'schemaVersion':2}")]
    [InlineData("{'drinks':[{'id':' ','name':'A','artwork':'a.png','thumbnail':'t.png'}]}")]
    [InlineData("{'drinks':[{'id':'a','name':'','artwork':'a.png','thumbnail':'t.png'}]}")]
    [InlineData("{'drinks':[{'id':'a','name':'A','artwork':'a.png','thumbnail':'t.png'},{'id':'a','name':'B','artwork':'b.png','thumbnail':'u.png'}]}")]
    [InlineData("{'drinks':[{'id':'a','name':'A','artwork':'art/a.png','thumbnail':'t.png'}]}")]
    [InlineData("{'drinks':[{'id':'a','name':'A','artwork':'a.png','thumbnail':'art\\\\t.png'}]}")]
    [InlineData("{'drinks':[{'id':'a','name':'A','artwork':'..','thumbnail':'t.png'}]}")]
    public async Task InvalidCatalogIsRejected(string json) =>
        await Assert.ThrowsAsync<InvalidDataException>(() => Load(json));
}
