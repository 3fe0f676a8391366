/*
 * Assigns explicit, non-contiguous integer ids to file transforms, so reordering the members
 * leaves every value unchanged.
 */
namespace CloudStorageService
{
    public enum TransformId
    {
        DocumentToPDF           = 3,
        Watermark               = 5,
        EnlargeReduceImage      = 42,
        ConvertPhotos           = 50,
        RemovePersonalData      = 51,
        CombinePDF              = 65,
        SignPDF                 = 66,
        PDFToDocument           = 70
    }
}
