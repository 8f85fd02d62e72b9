// Stand-in for nopCommerce's media entities (Nop.Core.Domain.Media): pictures, their binaries, product pictures.
namespace Nop.Core.Domain.Media
{
    public class Picture : BaseEntity
    {
        public string MimeType { get; set; }
        public string SeoFilename { get; set; }
    }

    /// <summary>A picture's bytes when they are kept in the database.</summary>
    public class PictureBinary : BaseEntity
    {
        public int PictureId { get; set; }
        public byte[] BinaryData { get; set; }
    }

    public class ProductPicture : BaseEntity
    {
        public int ProductId { get; set; }
        public int PictureId { get; set; }
        public int DisplayOrder { get; set; }
    }
}
