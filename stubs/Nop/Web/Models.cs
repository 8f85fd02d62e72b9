// Stand-in for nopCommerce's base models and grid helpers (Nop.Web.Framework.Models, .Models.Extensions):
// the records the plug-in's models derive from, and the paging of a list for the admin grids (DataTables).
using Nop.Core;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework.Models
{
    /// <summary>Base record of the store's models.</summary>
    public record BaseNopModel
    {
    }

    /// <summary>Model of an entity.</summary>
    public record BaseNopEntityModel : BaseNopModel
    {
        public virtual int Id { get; set; }
    }

    /// <summary>Search request of a grid: DataTables posts start (first row), length (rows per page) and draw (request counter).</summary>
    public record BaseSearchModel : BaseNopModel
    {
        public const int DefaultGridPageSize = 15;
        public const string DefaultAvailablePageSizes = "7, 15, 20, 50, 100";

        public int Start { get; set; }
        public int Length { get; set; }
        public string Draw { get; set; }
        public string AvailablePageSizes { get; set; }

        /// <summary>1-based page number, from Start and Length (set PageSize first).</summary>
        public int Page
        {
            get => Length > 0 ? Start / Length + 1 : 1;
            set => Start = Math.Max(value - 1, 0) * Length;
        }

        /// <summary>Rows per page (Length).</summary>
        public int PageSize
        {
            get => Length;
            set => Length = value;
        }

        /// <summary>Sets the grid's page size and the sizes it offers.</summary>
        public void SetGridPageSize(int pageSize = DefaultGridPageSize, string availablePageSizes = DefaultAvailablePageSizes)
        {
            Start = 0;
            Length = pageSize;
            AvailablePageSizes = availablePageSizes;
        }
    }

    /// <summary>One page of rows for a grid, with the totals DataTables shows.</summary>
    public record BasePagedListModel<T> : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }
        public string Draw { get; set; }
        public int RecordsFiltered { get; set; }
        public int RecordsTotal { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    public static class ModelExtensions
    {
        /// <summary>The page of the list the search model asks for (the whole list when it asks no page size).</summary>
        public static IPagedList<T> ToPagedList<T>(this IList<T> list, BaseSearchModel pagedRequest)
        {
            var pageSize = pagedRequest.PageSize > 0 ? pagedRequest.PageSize : Math.Max(list.Count, 1);
            return new PagedList<T>(list, pagedRequest.PageSize > 0 ? pagedRequest.Page - 1 : 0, pageSize);
        }

        private static TListModel Fill<TListModel, TModel, TObject>(TListModel listModel, BaseSearchModel searchModel, IPagedList<TObject> objectList, List<TModel> data)
            where TListModel : BasePagedListModel<TModel>
        {
            listModel.Data = data;
            listModel.Draw = searchModel?.Draw;
            listModel.RecordsTotal = objectList?.TotalCount ?? 0;
            listModel.RecordsFiltered = objectList?.TotalCount ?? 0;
            return listModel;
        }

        /// <summary>Fills the grid model: rows from the delegate, totals from the paged list, Draw echoed from the request.</summary>
        public static TListModel PrepareToGrid<TListModel, TModel, TObject>(this TListModel listModel, BaseSearchModel searchModel,
            IPagedList<TObject> objectList, Func<IEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel>
        {
            ArgumentNullException.ThrowIfNull(listModel);
            return Fill(listModel, searchModel, objectList, dataFillFunction?.Invoke()?.ToList() ?? new List<TModel>());
        }

        /// <summary>As PrepareToGrid, with rows produced asynchronously.</summary>
        public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel, BaseSearchModel searchModel,
            IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel>
        {
            ArgumentNullException.ThrowIfNull(listModel);
            var data = new List<TModel>();
            if (dataFillFunction?.Invoke() is { } rows)
            {
                await foreach (var row in rows)
                    data.Add(row);
            }
            return Fill(listModel, searchModel, objectList, data);
        }
    }
}
