// Stand-in for nopCommerce's picture service (Nop.Services.Media): product pictures and their bytes
// (a PictureBinary row, else the file ~/wwwroot/images/{id:0000000}_0.{extension}).
using Nop.Core.Domain.Media;
using Nop.Core.Infrastructure;
using Nop.Data;

namespace Nop.Services.Media
{
    public interface IPictureService
    {
        Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn = 0);
        Task<byte[]> LoadPictureBinaryAsync(Picture picture);
    }

    public class PictureService : IPictureService
    {
        private readonly INopFileProvider _fileProvider;
        private readonly IRepository<Picture> _pictureRepository;
        private readonly IRepository<PictureBinary> _pictureBinaryRepository;
        private readonly IRepository<ProductPicture> _productPictureRepository;

        public PictureService(INopFileProvider fileProvider,
            IRepository<Picture> pictureRepository,
            IRepository<PictureBinary> pictureBinaryRepository,
            IRepository<ProductPicture> productPictureRepository)
        {
            _fileProvider = fileProvider;
            _pictureRepository = pictureRepository;
            _pictureBinaryRepository = pictureBinaryRepository;
            _productPictureRepository = productPictureRepository;
        }

        public async Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn = 0)
        {
            if (productId == 0)
                return new List<Picture>();

            var query = from p in _pictureRepository.Table
                        join pp in _productPictureRepository.Table on p.Id equals pp.PictureId
                        where pp.ProductId == productId
                        orderby pp.DisplayOrder, pp.Id
                        select p;
            if (recordsToReturn > 0)
                query = query.Take(recordsToReturn);

            return await query.ToListAsync();
        }

        public async Task<byte[]> LoadPictureBinaryAsync(Picture picture)
        {
            ArgumentNullException.ThrowIfNull(picture);
            // The database row is used whenever it has bytes, and the file only otherwise, while
            // nopCommerce reads just one of the two, chosen by its setting for storing pictures in
            // the database.
            var binary = await _pictureBinaryRepository.Table.Where(b => b.PictureId == picture.Id).OrderBy(b => b.Id).FirstOrDefaultAsync();
            if (binary?.BinaryData?.Length > 0)
                return binary.BinaryData;

            var extension = (picture.MimeType ?? string.Empty).Split('/').Last().Split(';')[0].Trim().ToLowerInvariant() switch
            {
                "pjpeg" or "jpeg" or "jpg" => "jpeg",
                "x-png" => "png",
                "svg+xml" => "svg",
                "" => "jpeg",
                var other => other
            };
            var path = _fileProvider.MapPath($"~/wwwroot/images/{picture.Id:0000000}_0.{extension}");
            return File.Exists(path) ? await File.ReadAllBytesAsync(path) : Array.Empty<byte>();
        }
    }
}
