// Stand-in for nopCommerce's catalog services (Nop.Services.Catalog): products, stock, categories, manufacturers,
// product attributes (AttributesXml parsing and formatting) and specification attributes.
using System.Globalization;
using System.Net;
using System.Xml.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Localization;
using Nop.Services.Stores;

namespace Nop.Services.Catalog
{
    #region Products

    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
        Task<IList<Product>> GetProductsByIdsAsync(int[] productIds);
        Task<Product> GetProductBySkuAsync(string sku);
        Task InsertProductAsync(Product product);
        Task UpdateProductAsync(Product product);
        Task<int> GetTotalStockQuantityAsync(Product product, bool useReservedQuantity = true, int warehouseId = 0);
        Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "");
    }

    /// <summary>Products by repository; stock kept on the product or on its attribute combinations (no warehouses).</summary>
    public class ProductService : IProductService
    {
        private readonly IProductAttributeParser _productAttributeParser;
        private readonly IRepository<Product> _productRepository;
        private readonly IRepository<ProductAttributeCombination> _combinationRepository;
        private readonly IRepository<StockQuantityHistory> _stockQuantityHistoryRepository;

        public ProductService(IProductAttributeParser productAttributeParser,
            IRepository<Product> productRepository,
            IRepository<ProductAttributeCombination> combinationRepository,
            IRepository<StockQuantityHistory> stockQuantityHistoryRepository)
        {
            _productAttributeParser = productAttributeParser;
            _productRepository = productRepository;
            _combinationRepository = combinationRepository;
            _stockQuantityHistoryRepository = stockQuantityHistoryRepository;
        }

        public Task<Product> GetProductByIdAsync(int productId) => _productRepository.GetByIdAsync(productId);

        public Task<IList<Product>> GetProductsByIdsAsync(int[] productIds) => _productRepository.GetByIdsAsync(productIds);

        public async Task<Product> GetProductBySkuAsync(string sku)
        {
            if (string.IsNullOrWhiteSpace(sku))
                return null;

            sku = sku.Trim();
            return await _productRepository.Table.Where(p => !p.Deleted && p.Sku == sku).OrderBy(p => p.Id).FirstOrDefaultAsync();
        }

        public Task InsertProductAsync(Product product) => _productRepository.InsertAsync(product);

        public Task UpdateProductAsync(Product product) => _productRepository.UpdateAsync(product);

        public Task<int> GetTotalStockQuantityAsync(Product product, bool useReservedQuantity = true, int warehouseId = 0)
        {
            ArgumentNullException.ThrowIfNull(product);
            // Here useReservedQuantity and warehouseId are ignored and the product's own
            // StockQuantity is returned; nopCommerce sums warehouse stock for products using
            // multiple warehouses, less reserved quantity when asked.
            return Task.FromResult(product.ManageInventoryMethod == ManageInventoryMethod.ManageStock ? product.StockQuantity : 0);
        }

        public async Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "")
        {
            ArgumentNullException.ThrowIfNull(product);
            if (quantityToChange == 0)
                return;

            // No warehouse reservation, low-stock notice to the store owner or stock change of
            // products associated through attribute values happens in this stub; nopCommerce's
            // version does each of these.
            switch (product.ManageInventoryMethod)
            {
                case ManageInventoryMethod.ManageStock:
                    product.StockQuantity += quantityToChange;
                    ApplyLowStockActivity(product);
                    product.UpdatedOnUtc = DateTime.UtcNow;
                    await UpdateProductAsync(product);
                    await AddStockHistoryAsync(product.Id, null, quantityToChange, product.StockQuantity, message);
                    break;

                case ManageInventoryMethod.ManageStockByAttributes:
                    var combination = await _productAttributeParser.FindProductAttributeCombinationAsync(product, attributesXml);
                    if (combination == null)
                        return;

                    combination.StockQuantity += quantityToChange;
                    await _combinationRepository.UpdateAsync(combination);
                    await AddStockHistoryAsync(product.Id, combination.Id, quantityToChange, combination.StockQuantity, message);
                    break;
            }
        }

        /// <summary>Disables the buy button or unpublishes at or below the minimum stock, and undoes it above.</summary>
        private static void ApplyLowStockActivity(Product product)
        {
            var low = product.StockQuantity <= product.MinStockQuantity;
            switch (product.LowStockActivity)
            {
                case LowStockActivity.DisableBuyButton:
                    // Only the buy button is switched here; nopCommerce switches the wishlist
                    // button along with it.
                    product.DisableBuyButton = low;
                    break;
                case LowStockActivity.Unpublish:
                    product.Published = !low;
                    break;
            }
        }

        private Task AddStockHistoryAsync(int productId, int? combinationId, int adjustment, int stock, string message)
            => _stockQuantityHistoryRepository.InsertAsync(new StockQuantityHistory
            {
                ProductId = productId,
                CombinationId = combinationId,
                QuantityAdjustment = adjustment,
                StockQuantity = stock,
                Message = message,
                CreatedOnUtc = DateTime.UtcNow
            });
    }

    #endregion

    #region Categories

    public interface ICategoryService
    {
        Task<IList<Category>> GetAllCategoriesAsync(int storeId = 0, bool showHidden = false);
        Task<Category> GetCategoryByIdAsync(int categoryId);
        Task<IList<Category>> GetCategoryBreadCrumbAsync(Category category, IList<Category> allCategories = null, bool showHidden = false);
        Task<string> GetFormattedBreadCrumbAsync(Category category, IList<Category> allCategories = null, string separator = ">>", int languageId = 0);
    }

    public class CategoryService : ICategoryService
    {
        private readonly ILocalizationService _localizationService;
        private readonly IRepository<Category> _categoryRepository;
        private readonly IStoreMappingService _storeMappingService;

        public CategoryService(ILocalizationService localizationService, IRepository<Category> categoryRepository, IStoreMappingService storeMappingService)
        {
            _localizationService = localizationService;
            _categoryRepository = categoryRepository;
            _storeMappingService = storeMappingService;
        }

        /// <summary>Categories in tree order: each parent followed by its children (by display order); orphans last.</summary>
        public async Task<IList<Category>> GetAllCategoriesAsync(int storeId = 0, bool showHidden = false)
        {
            var categories = await _categoryRepository.Table
                .Where(c => !c.Deleted && (showHidden || c.Published))
                .OrderBy(c => c.ParentCategoryId).ThenBy(c => c.DisplayOrder).ThenBy(c => c.Id)
                .ToListAsync();

            // Store filtering runs here even when showHidden is true, and no ACL filter applies;
            // nopCommerce applies both only when showHidden is false.
            if (storeId > 0)
            {
                var allowed = new List<Category>();
                foreach (var category in categories)
                    if (await _storeMappingService.AuthorizeAsync(category, storeId))
                        allowed.Add(category);
                categories = allowed;
            }

            var byParent = categories.ToLookup(c => c.ParentCategoryId);
            var sorted = new List<Category>();
            void AddChildren(int parentId)
            {
                foreach (var child in byParent[parentId].Where(c => !sorted.Contains(c)))
                {
                    sorted.Add(child);
                    AddChildren(child.Id);
                }
            }

            AddChildren(0);
            sorted.AddRange(categories.Where(c => !sorted.Contains(c)));
            return sorted;
        }

        public Task<Category> GetCategoryByIdAsync(int categoryId) => _categoryRepository.GetByIdAsync(categoryId);

        /// <summary>The category and its parents, root first.</summary>
        public async Task<IList<Category>> GetCategoryBreadCrumbAsync(Category category, IList<Category> allCategories = null, bool showHidden = false)
        {
            var result = new List<Category>();
            // Only deletion and publication are checked here; nopCommerce also stops at a category
            // the ACL or store mapping denies, unless showHidden is true.
            while (category != null && !category.Deleted && (showHidden || category.Published) && !result.Any(c => c.Id == category.Id))
            {
                result.Add(category);
                var parentId = category.ParentCategoryId;
                category = allCategories != null
                    ? allCategories.FirstOrDefault(c => c.Id == parentId)
                    : await GetCategoryByIdAsync(parentId);
            }

            result.Reverse();
            return result;
        }

        public async Task<string> GetFormattedBreadCrumbAsync(Category category, IList<Category> allCategories = null, string separator = ">>", int languageId = 0)
        {
            var names = new List<string>();
            foreach (var item in await GetCategoryBreadCrumbAsync(category, allCategories, true))
                names.Add(languageId > 0 ? await _localizationService.GetLocalizedAsync(item, c => c.Name, languageId) : item.Name);
            // Names are joined with the bare separator; nopCommerce puts a space on each side of
            // it, giving "A >> B" where this gives "A>>B".
            return string.Join(separator, names);
        }
    }

    #endregion

    #region Manufacturers

    public interface IManufacturerService
    {
        Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId);
        Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false);
    }

    public class ManufacturerService : IManufacturerService
    {
        private readonly IRepository<Manufacturer> _manufacturerRepository;
        private readonly IRepository<ProductManufacturer> _productManufacturerRepository;

        public ManufacturerService(IRepository<Manufacturer> manufacturerRepository, IRepository<ProductManufacturer> productManufacturerRepository)
        {
            _manufacturerRepository = manufacturerRepository;
            _productManufacturerRepository = productManufacturerRepository;
        }

        public Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId) => _manufacturerRepository.GetByIdAsync(manufacturerId);

        /// <summary>
        /// No ACL or store mapping filter is applied here; nopCommerce applies both when showHidden
        /// is false.
        /// </summary>
        public async Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false)
            => await (from pm in _productManufacturerRepository.Table
                      join m in _manufacturerRepository.Table on pm.ManufacturerId equals m.Id
                      where pm.ProductId == productId && !m.Deleted && (showHidden || m.Published)
                      orderby pm.DisplayOrder, pm.Id
                      select pm).ToListAsync();
    }

    #endregion

    #region Product attributes

    public interface IProductAttributeService
    {
        Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId);
        Task<ProductAttributeMapping> GetProductAttributeMappingByIdAsync(int productAttributeMappingId);
        Task<ProductAttributeValue> GetProductAttributeValueByIdAsync(int productAttributeValueId);
        Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId);
        Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku);
        Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId);
        Task<IList<ProductAttributeCombinationPicture>> GetProductAttributeCombinationPicturesAsync(int combinationId);
    }

    public class ProductAttributeService : IProductAttributeService
    {
        private readonly IRepository<Product> _productRepository;
        private readonly IRepository<ProductAttribute> _productAttributeRepository;
        private readonly IRepository<ProductAttributeMapping> _mappingRepository;
        private readonly IRepository<ProductAttributeValue> _valueRepository;
        private readonly IRepository<ProductAttributeCombination> _combinationRepository;
        private readonly IRepository<ProductAttributeCombinationPicture> _combinationPictureRepository;

        public ProductAttributeService(IRepository<Product> productRepository,
            IRepository<ProductAttribute> productAttributeRepository,
            IRepository<ProductAttributeMapping> mappingRepository,
            IRepository<ProductAttributeValue> valueRepository,
            IRepository<ProductAttributeCombination> combinationRepository,
            IRepository<ProductAttributeCombinationPicture> combinationPictureRepository)
        {
            _productRepository = productRepository;
            _productAttributeRepository = productAttributeRepository;
            _mappingRepository = mappingRepository;
            _valueRepository = valueRepository;
            _combinationRepository = combinationRepository;
            _combinationPictureRepository = combinationPictureRepository;
        }

        public Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId) => _productAttributeRepository.GetByIdAsync(productAttributeId);

        public Task<ProductAttributeMapping> GetProductAttributeMappingByIdAsync(int productAttributeMappingId) => _mappingRepository.GetByIdAsync(productAttributeMappingId);

        public Task<ProductAttributeValue> GetProductAttributeValueByIdAsync(int productAttributeValueId) => _valueRepository.GetByIdAsync(productAttributeValueId);

        public Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId)
            => _combinationRepository.GetByIdAsync(productAttributeCombinationId);

        /// <summary>The first combination with the SKU whose product is not deleted.</summary>
        public async Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku)
        {
            if (string.IsNullOrWhiteSpace(sku))
                return null;

            sku = sku.Trim();
            return await (from c in _combinationRepository.Table
                          join p in _productRepository.Table on c.ProductId equals p.Id
                          where c.Sku == sku && !p.Deleted
                          orderby c.Id
                          select c).FirstOrDefaultAsync();
        }

        public async Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId)
            => productId <= 0 ? new List<ProductAttributeCombination>()
                : await _combinationRepository.Table.Where(c => c.ProductId == productId).OrderBy(c => c.Id).ToListAsync();

        public async Task<IList<ProductAttributeCombinationPicture>> GetProductAttributeCombinationPicturesAsync(int combinationId)
            => await _combinationPictureRepository.Table.Where(p => p.ProductAttributeCombinationId == combinationId).OrderBy(p => p.Id).ToListAsync();
    }

    /// <summary>
    /// Reads AttributesXml: &lt;Attributes&gt;&lt;ProductAttribute ID="mappingId"&gt;&lt;ProductAttributeValue&gt;&lt;Value&gt;valueId or text&lt;/Value&gt;…
    /// </summary>
    public interface IProductAttributeParser
    {
        Task<IList<ProductAttributeMapping>> ParseProductAttributeMappingsAsync(string attributesXml);
        IList<string> ParseValues(string attributesXml, int productAttributeMappingId);
        Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml, int productAttributeMappingId = 0);
        Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml);
    }

    public class ProductAttributeParser : IProductAttributeParser
    {
        private readonly IProductAttributeService _productAttributeService;

        public ProductAttributeParser(IProductAttributeService productAttributeService)
        {
            _productAttributeService = productAttributeService;
        }

        /// <summary>Mapping id → its values, in the order of the XML; empty for blank or broken XML.</summary>
        private static List<(int MappingId, List<string> Values)> Parse(string attributesXml)
        {
            var result = new List<(int, List<string>)>();
            if (string.IsNullOrWhiteSpace(attributesXml))
                return result;

            XElement root;
            try
            {
                root = XElement.Parse(attributesXml);
            }
            catch (System.Xml.XmlException)
            {
                return result;
            }

            foreach (var attribute in root.Elements("ProductAttribute"))
            {
                if (!int.TryParse((string)attribute.Attribute("ID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var mappingId))
                    continue;

                var values = attribute.Elements("ProductAttributeValue").Select(v => ((string)v.Element("Value"))?.Trim() ?? string.Empty).ToList();
                result.Add((mappingId, values));
            }

            return result;
        }

        public async Task<IList<ProductAttributeMapping>> ParseProductAttributeMappingsAsync(string attributesXml)
        {
            var mappings = new List<ProductAttributeMapping>();
            foreach (var mappingId in Parse(attributesXml).Select(a => a.MappingId).Distinct())
                if (await _productAttributeService.GetProductAttributeMappingByIdAsync(mappingId) is { } mapping)
                    mappings.Add(mapping);
            return mappings;
        }

        public IList<string> ParseValues(string attributesXml, int productAttributeMappingId)
            => Parse(attributesXml).Where(a => a.MappingId == productAttributeMappingId).SelectMany(a => a.Values).ToList();

        public async Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml, int productAttributeMappingId = 0)
        {
            var values = new List<ProductAttributeValue>();
            foreach (var mapping in await ParseProductAttributeMappingsAsync(attributesXml))
            {
                if ((productAttributeMappingId > 0 && mapping.Id != productAttributeMappingId) || !mapping.ShouldHaveValues())
                    continue;

                // Any Quantity given with a value in the XML is ignored here; nopCommerce returns
                // the value carrying that quantity when it differs.
                foreach (var text in ParseValues(attributesXml, mapping.Id))
                {
                    if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var valueId)
                        && await _productAttributeService.GetProductAttributeValueByIdAsync(valueId) is { } value
                        && value.ProductAttributeMappingId == mapping.Id)
                        values.Add(value);
                }
            }

            return values;
        }

        /// <summary>The product's combination whose attributes and values equal those of the XML (order ignored).</summary>
        public async Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml)
        {
            ArgumentNullException.ThrowIfNull(product);
            // Every attribute of the XML counts here, text entries included; nopCommerce ignores
            // attributes without predefined values by default, so a different text box value still
            // finds the combination there.
            var wanted = Normalize(attributesXml);
            if (wanted.Count == 0)
                return null;

            return (await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id))
                .FirstOrDefault(c => Normalize(c.AttributesXml).SequenceEqual(wanted));
        }

        private static List<string> Normalize(string attributesXml)
            => Parse(attributesXml)
                .GroupBy(a => a.MappingId)
                .Select(g => g.Key.ToString(CultureInfo.InvariantCulture) + "=" + string.Join("|", g.SelectMany(a => a.Values).OrderBy(v => v, StringComparer.Ordinal)))
                .OrderBy(s => s, StringComparer.Ordinal)
                .ToList();
    }

    public interface IProductAttributeFormatter
    {
        Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store, string separator = "<br />",
            bool htmlEncode = true, bool renderPrices = true, bool renderProductAttributes = true, bool renderGiftCardAttributes = true,
            bool allowHyperlinks = true);
    }

    /// <summary>"Attribute: value [+adjustment]" lines; gift card attributes do not exist in the stand-in.</summary>
    public class ProductAttributeFormatter : IProductAttributeFormatter
    {
        private readonly IProductAttributeParser _productAttributeParser;
        private readonly IProductAttributeService _productAttributeService;

        public ProductAttributeFormatter(IProductAttributeParser productAttributeParser, IProductAttributeService productAttributeService)
        {
            _productAttributeParser = productAttributeParser;
            _productAttributeService = productAttributeService;
        }

        public async Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store, string separator = "<br />",
            bool htmlEncode = true, bool renderPrices = true, bool renderProductAttributes = true, bool renderGiftCardAttributes = true,
            bool allowHyperlinks = true)
        {
            var lines = new List<string>();
            if (!renderProductAttributes)
                return string.Empty;

            foreach (var mapping in await _productAttributeParser.ParseProductAttributeMappingsAsync(attributesXml))
            {
                // nopCommerce localizes the attribute name for the current language; this stub
                // uses the stored name.
                var name = (await _productAttributeService.GetProductAttributeByIdAsync(mapping.ProductAttributeId))?.Name;
                if (!mapping.ShouldHaveValues())
                {
                    // Every such value is printed as stored and allowHyperlinks is ignored;
                    // nopCommerce renders a download link for an uploaded file when
                    // allowHyperlinks is true.
                    foreach (var text in _productAttributeParser.ParseValues(attributesXml, mapping.Id))
                        lines.Add(Encode($"{name}: {text}", htmlEncode));
                    continue;
                }

                foreach (var value in await _productAttributeParser.ParseProductAttributeValuesAsync(attributesXml, mapping.Id))
                {
                    var line = $"{name}: {value.Name}";
                    // A fixed adjustment is printed as a plain invariant number, so 2.5 becomes "
                    // [+2.50]"; nopCommerce applies tax, converts it to the customer's currency
                    // and formats it as a price.
                    if (renderPrices && value.PriceAdjustment != decimal.Zero)
                    {
                        var sign = value.PriceAdjustment > 0 ? "+" : "-";
                        var amount = Math.Abs(value.PriceAdjustment);
                        line += value.PriceAdjustmentUsePercentage
                            ? string.Format(CultureInfo.InvariantCulture, " [{0}{1:0.##}%]", sign, amount)
                            : string.Format(CultureInfo.InvariantCulture, " [{0}{1:0.00}]", sign, amount);
                    }

                    lines.Add(Encode(line, htmlEncode));
                }
            }

            return string.Join(separator, lines);
        }

        private static string Encode(string text, bool htmlEncode) => htmlEncode ? WebUtility.HtmlEncode(text) : text;
    }

    #endregion

    #region Specification attributes

    public interface ISpecificationAttributeService
    {
        Task<SpecificationAttribute> GetSpecificationAttributeByIdAsync(int specificationAttributeId);
        Task<SpecificationAttributeOption> GetSpecificationAttributeOptionByIdAsync(int specificationAttributeOption);
        Task<IList<ProductSpecificationAttribute>> GetProductSpecificationAttributesAsync(int productId = 0, int specificationAttributeOptionId = 0,
            bool? allowFiltering = null, bool? showOnProductPage = null, int? specificationAttributeGroupId = 0);
    }

    public class SpecificationAttributeService : ISpecificationAttributeService
    {
        private readonly IRepository<SpecificationAttribute> _attributeRepository;
        private readonly IRepository<SpecificationAttributeOption> _optionRepository;
        private readonly IRepository<ProductSpecificationAttribute> _productAttributeRepository;

        public SpecificationAttributeService(IRepository<SpecificationAttribute> attributeRepository,
            IRepository<SpecificationAttributeOption> optionRepository,
            IRepository<ProductSpecificationAttribute> productAttributeRepository)
        {
            _attributeRepository = attributeRepository;
            _optionRepository = optionRepository;
            _productAttributeRepository = productAttributeRepository;
        }

        public Task<SpecificationAttribute> GetSpecificationAttributeByIdAsync(int specificationAttributeId) => _attributeRepository.GetByIdAsync(specificationAttributeId);

        public Task<SpecificationAttributeOption> GetSpecificationAttributeOptionByIdAsync(int specificationAttributeOption) => _optionRepository.GetByIdAsync(specificationAttributeOption);

        /// <summary>Filters are skipped when 0/null; the group id 0 means any group and null means attributes without a group.</summary>
        public async Task<IList<ProductSpecificationAttribute>> GetProductSpecificationAttributesAsync(int productId = 0, int specificationAttributeOptionId = 0,
            bool? allowFiltering = null, bool? showOnProductPage = null, int? specificationAttributeGroupId = 0)
        {
            var query = from psa in _productAttributeRepository.Table
                        join o in _optionRepository.Table on psa.SpecificationAttributeOptionId equals o.Id
                        join a in _attributeRepository.Table on o.SpecificationAttributeId equals a.Id
                        where (productId == 0 || psa.ProductId == productId)
                            && (specificationAttributeOptionId == 0 || psa.SpecificationAttributeOptionId == specificationAttributeOptionId)
                            && (allowFiltering == null || psa.AllowFiltering == allowFiltering.Value)
                            && (showOnProductPage == null || psa.ShowOnProductPage == showOnProductPage.Value)
                            && (specificationAttributeGroupId == 0 || a.SpecificationAttributeGroupId == specificationAttributeGroupId)
                        orderby psa.DisplayOrder, psa.Id
                        select psa;
            return await query.ToListAsync();
        }
    }

    #endregion
}
