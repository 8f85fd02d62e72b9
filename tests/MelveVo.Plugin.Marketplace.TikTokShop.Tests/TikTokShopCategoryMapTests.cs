/*
 * Drives the category-mapping admin pages over HTTP against a connected account. Store categories
 * are inserted directly, mappings are saved with form posts, and the JSON answers of the grid,
 * save and search actions are checked. Grid rows are keyed by category name, and the tests cover
 * the filters, inherited TikTok categories, required attributes and the messages for bad input.
 * TikTok category ids, names and attributes come from the in-process API app.
 */
using System.Text.Json;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Xunit;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Tests;

public class TikTokShopCategoryMapTests
{
    private const string Url = "/Admin/TikTokShopCategoryMap/";

    /// <summary>
    /// Home > Kitchen > Pans, Home > Garden, and Toys at the root of the store's category tree
    /// </summary>
    private static async Task<Dictionary<string, int>> AddCategoriesAsync(TestApp app)
    {
        using var scope = app.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<IRepository<Category>>();
        var ids = new Dictionary<string, int>();
        foreach (var (name, parent) in new[] { ("Home", ""), ("Kitchen", "Home"), ("Pans", "Kitchen"), ("Garden", "Home"), ("Toys", "") })
        {
            var category = new Category { Name = name, ParentCategoryId = ids.GetValueOrDefault(parent), Published = true };
            await repository.InsertAsync(category);
            ids[name] = category.Id;
        }
        return ids;
    }

    /// <summary>
    /// A non-success status fails the test before parsing, while a 200 whose body says success
    /// false is still parsed and returned.
    /// </summary>
    private static async Task<JsonElement> PostAsync(TestApp app, string action, params (string, string)[] form)
    {
        var response = await app.PostAsync(Url + action, form);
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    private static async Task<Dictionary<string, JsonElement>> GridAsync(TestApp app, TikTokShopAccount account, params (string, string)[] filters)
    {
        // A page length of 15 exceeds the five test categories, so every row comes back on one
        // page; extra filters follow the account and length fields.
        var grid = await PostAsync(app, "MapList", [("AccountId", account.Id.ToString()), ("Length", "15"), .. filters]);
        // ToDictionary throws on a repeated name, which the unique test category names avoid.
        return grid.GetProperty("data").EnumerateArray().ToDictionary(row => row.GetProperty("name").GetString());
    }

    /// <summary>
    /// An empty tikTokCategoryId removes the mapping. success defaults to true, and the bad-input
    /// checks pass false.
    /// </summary>
    private static async Task<string> SaveAsync(TestApp app, TikTokShopAccount account, int categoryId, string tikTokCategoryId, bool success = true)
    {
        var answer = await PostAsync(app, "Save", ("accountId", account.Id.ToString()), ("categoryId", categoryId.ToString()), ("tikTokCategoryId", tikTokCategoryId));
        Assert.Equal(success, answer.GetProperty("success").GetBoolean());
        return answer.GetProperty("message").GetString();
    }

    private static string Text(JsonElement row, string name) => row.GetProperty(name).GetString();

    [Fact]
    public async Task ListShowsTheAccountPickerAndTheGridFiltersByMappedOnlyAndName()
    {
        await using var app = new TestApp();
        var account = await app.ConnectAccountAsync();
        var ids = await AddCategoriesAsync(app);
        await SaveAsync(app, account, ids["Kitchen"], "600101");

        // The page preselects the connected account and posts its grid to MapList.
        var page = await app.GetStringAsync(Url + "List");
        Assert.Contains("<title>TikTok Shop category mapping</title>", page);
        Assert.Contains($"<option selected=\"selected\" value=\"{account.Id}\">Stand-in shop", page);
        Assert.Contains("action=\"/Admin/TikTokShopCategoryMap/MapList\"", page);

        var all = await GridAsync(app, account);
        // All five categories are listed whether mapped or not, each named by its full path joined
        // with >>.
        Assert.Equal(5, all.Count);
        Assert.Equal("Home >> Kitchen >> Pans", Text(all["Pans"], "categoryName"));
        Assert.Equal(["Kitchen"], (await GridAsync(app, account, ("MappedOnly", "true"))).Keys);
        // Surrounding spaces and case are ignored. Pans matches through its path, not its own
        // name.
        Assert.Equal(["Kitchen", "Pans"], (await GridAsync(app, account, ("SearchCategoryName", " kitchen "))).Keys.Order());
        // Filters combine: Garden is unmapped, so mapped-only together with its name gives no
        // rows.
        Assert.Empty(await GridAsync(app, account, ("MappedOnly", "true"), ("SearchCategoryName", "Garden")));
        // An unknown account gives an empty grid rather than an error.
        Assert.Equal(0, (await PostAsync(app, "MapList", ("AccountId", "999"))).GetProperty("recordsTotal").GetInt32());
    }

    [Fact]
    public async Task SaveMapsAndUnmapsAndAnswersBadInput()
    {
        await using var app = new TestApp();
        var account = await app.ConnectAccountAsync();
        var ids = await AddCategoriesAsync(app);

        var message = await SaveAsync(app, account, ids["Kitchen"], "600101");
        // The names of the TikTok category's required attributes are appended to the save message;
        // line endings are normalised before comparing.
        Assert.Equal("The category mapping has been saved.\nRequired attributes of this category: Material", message.ReplaceLineEndings("\n"));
        var kitchen = (await GridAsync(app, account))["Kitchen"];
        Assert.Equal(("600101", "Home Supplies > Kitchenware > Cookware"), (Text(kitchen, "tikTokCategoryId"), Text(kitchen, "tikTokCategoryName")));

        Assert.Equal("The category mapping has been saved.", await SaveAsync(app, account, ids["Toys"], "700101"));
        // A non-numeric id is refused with success false, and the earlier Toys mapping survives,
        // as the last assertion shows.
        Assert.Equal("The TikTok category ID must be a number.", await SaveAsync(app, account, ids["Toys"], "70a101", false));
        // Category 999 does not exist in the store and gets the general invalid-data message.
        Assert.Equal("The data is not valid.", await SaveAsync(app, account, 999, "700101", false));
        // An empty TikTok id unmaps Kitchen, leaving Toys as the only mapped row.
        Assert.Equal("The category mapping has been saved.", await SaveAsync(app, account, ids["Kitchen"], ""));
        Assert.Equal(["Toys"], (await GridAsync(app, account, ("MappedOnly", "true"))).Keys);
    }

    [Fact]
    public async Task SearchCategoriesFindsByKeywordOrSuggestsAndAnswersNoAccountOrNoMatch()
    {
        await using var app = new TestApp();
        var account = await app.ConnectAccountAsync();
        // accountId 0 means the connected account; any positive value is sent as given, so 999
        // tests an unknown account.
        async Task<JsonElement> SearchAsync(string keywords, bool suggest, int accountId = 0) => await PostAsync(app, "SearchCategories",
            ("accountId", (accountId > 0 ? accountId : account.Id).ToString()), ("keywords", keywords), ("suggest", suggest.ToString()));
        static string[] Names(JsonElement answer) => answer.GetProperty("categories").EnumerateArray().Select(category => Text(category, "displayName")).ToArray();

        // A keyword search matches the category path case-insensitively. Each display name is the
        // path joined with > followed by the id in brackets.
        Assert.Equal(["Home Supplies > Home Decor (600200)", "Home Supplies > Kitchenware > Cookware (600101)", "Home Supplies > Kitchenware > Drinkware (600102)"],
            Names(await SearchAsync("home supplies", false)));
        Assert.Equal(["Womenswear > T-shirts (700101)"], Names(await SearchAsync("700101", false)));
        // With suggest on, "ware" returns only the two leaves under Kitchenware, not Kitchenware
        // itself.
        Assert.Equal(["Home Supplies > Kitchenware > Cookware (600101)", "Home Supplies > Kitchenware > Drinkware (600102)"], Names(await SearchAsync("ware", true)));

        // The id that keyword search found gives nothing with suggest on. That is still a success,
        // carrying a message and an empty categories array.
        var none = await SearchAsync("700101", true);
        Assert.Equal((true, "No TikTok category matches the search."), (none.GetProperty("success").GetBoolean(), Text(none, "message")));
        Assert.Empty(Names(none));
        // An account id that does not exist is answered with the account prompt.
        Assert.Equal("Select an account.", Text(await SearchAsync("ware", false, 999), "message"));
    }

    [Fact]
    public async Task ChildCategoriesInheritTheNearestMappedParentElseTheAccountDefault()
    {
        await using var app = new TestApp();
        // The default category is set before the account is inserted, so rows with no mapped
        // ancestor inherit it.
        var account = await app.ConnectAccountAsync(account => (account.DefaultCategoryId, account.DefaultCategoryName) = ("600200", "Home Decor"));
        var ids = await AddCategoriesAsync(app);
        await SaveAsync(app, account, ids["Home"], "600102");
        await SaveAsync(app, account, ids["Kitchen"], "600101");

        // Trace: Pans is unmapped and its parent Kitchen has 600101, so Pans inherits 600101 from
        // Kitchen. Kitchen's own mapping does not count for itself, so it inherits Home's 600102,
        // as does Garden. Home and Toys have no mapped ancestor and fall back to the account
        // default 600200.
        var grid = await GridAsync(app, account);
        string Inherited(string name) => $"{Text(grid[name], "inheritedCategoryId")} {Text(grid[name], "inheritedFrom")}";
        Assert.Equal("600101 Kitchen", Inherited("Pans"));
        Assert.Equal("600102 Home", Inherited("Kitchen"));
        Assert.Equal("600102 Home", Inherited("Garden"));
        Assert.Equal("600200 Default category of the account", Inherited("Home"));
        Assert.Equal("600200 Default category of the account", Inherited("Toys"));
        // The inherited columns are separate from the row's own mapping, which stays null for
        // Pans.
        Assert.Null(Text(grid["Pans"], "tikTokCategoryId"));

        // Unmapping Home sends Garden back to the account default, while Pans keeps its nearest
        // mapped parent, Kitchen.
        await SaveAsync(app, account, ids["Home"], "");
        grid = await GridAsync(app, account);
        Assert.Equal("600200 Default category of the account", Inherited("Garden"));
        Assert.Equal("600101 Kitchen", Inherited("Pans"));
    }

    [Fact]
    public async Task GridListsTheRequiredProductAttributesOfTheMappedCategory()
    {
        await using var app = new TestApp();
        var account = await app.ConnectAccountAsync();
        var ids = await AddCategoriesAsync(app);
        await SaveAsync(app, account, ids["Kitchen"], "600101");
        await SaveAsync(app, account, ids["Toys"], "700101");

        // A mapped category whose TikTok category has no required attributes gives an empty
        // string, while an unmapped one such as Pans gives null, so the two cases can be told
        // apart.
        var grid = await GridAsync(app, account);
        Assert.Equal("Material", Text(grid["Kitchen"], "requiredAttributes")); //not the optional one nor the sales attribute
        Assert.Equal("", Text(grid["Toys"], "requiredAttributes"));
        Assert.Null(Text(grid["Pans"], "requiredAttributes"));
    }
}
