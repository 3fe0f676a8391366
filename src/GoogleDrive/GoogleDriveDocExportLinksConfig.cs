/*
 * Maps each Google Apps document MIME type to the export formats it offers. It also maps each
 * format to a file extension, and each format to the download URL taken from the file's
 * ExportLinks. Only the first format in a type's list is read, so that one format fixes both the
 * extension GoogleDriveFile adds to the name and the URL its ReadStream downloads from.
 * ValidateMimeType must hold before GetDocumentType or GetDownloadUrlForGoogleDoc is called.
 */
using System;
using System.Collections.Generic;

namespace CloudStorageService.GoogleDrive
{
    class GoogleDriveDocExportLinksConfig
    {
        /// <summary>
        /// Order in each array matters: GetDocumentType and GetDownloadUrlForGoogleDoc read index 0
        /// only.
        /// </summary>
        private Dictionary<string, string[]> _exportLinksConfig;

        private Dictionary<string, string> _exportDocumentType;

        private Dictionary<string, Uri> _exportDownloadUrl;

        public GoogleDriveDocExportLinksConfig(ExportLinks exportLinks)
        {
            //google apps mime to export link config
            _exportLinksConfig = new Dictionary<string, string[]>();
            // A document exports first as MicrosoftWord, which maps to doc, so a document titled
            // Report gets the name Report.doc.
            _exportLinksConfig.Add("application/vnd.google-apps.document", 
                new string[] { "MicrosoftWord", "OpenDocument", "HTML", "RTF", "TEXT", "PDF" });
            _exportLinksConfig.Add("application/vnd.google-apps.presentation", 
                new string[] { "PowerPoint", "TEXT", "PDF" });
            _exportLinksConfig.Add("application/vnd.google-apps.drawing", 
                new string[] { "PNG", "JPEG", "SVG", "PDF" });
            _exportLinksConfig.Add("application/vnd.google-apps.form",
                new string[] { "MicrosoftExcel", "OpenOfficeSpreadsheet", "PDF" });
            // Forms and spreadsheets share one list, so both take the xls extension and the
            // MicrosoftExcel link.
            _exportLinksConfig.Add("application/vnd.google-apps.spreadsheet", 
                new string[] { "MicrosoftExcel", "OpenOfficeSpreadsheet", "PDF" });

            //document type to document extension
            _exportDocumentType = new Dictionary<string, string>();
            // Keys here must match the format names used above; a first format missing from this
            // map makes GetDocumentType return null.
            _exportDocumentType.Add("MicrosoftWord", "doc");
            _exportDocumentType.Add("MicrosoftExcel", "xls");
            _exportDocumentType.Add("PowerPoint", "pptx");
            _exportDocumentType.Add("OpenDocument", "odt");
            _exportDocumentType.Add("OpenOfficeSpreadsheet", "ods");
            _exportDocumentType.Add("TEXT", "txt");
            _exportDocumentType.Add("RTF", "rtf");
            _exportDocumentType.Add("HTML", "html");
            _exportDocumentType.Add("PDF", "pdf");
            _exportDocumentType.Add("PNG", "png");
            _exportDocumentType.Add("JPEG", "jpeg");
            _exportDocumentType.Add("SVG", "svg");

            _exportDownloadUrl = new Dictionary<string, Uri>();
            // With a default ExportLinks the URL map stays empty and every URL lookup yields null.
            // Otherwise all twelve formats are added, even where a link is null, and TryGetValue
            // then returns that null.
            if (!exportLinks.Equals(default(ExportLinks)))
            {
                _exportDownloadUrl.Add("MicrosoftWord", exportLinks.MicrosoftWord);
                _exportDownloadUrl.Add("MicrosoftExcel", exportLinks.MicrosoftExcel);
                _exportDownloadUrl.Add("PowerPoint", exportLinks.PowerPoint);
                _exportDownloadUrl.Add("OpenDocument", exportLinks.OpenDocument);
                _exportDownloadUrl.Add("OpenOfficeSpreadsheet", exportLinks.OpenOfficeSpreadsheet);
                _exportDownloadUrl.Add("TEXT", exportLinks.TEXT);
                _exportDownloadUrl.Add("RTF", exportLinks.RTF);
                _exportDownloadUrl.Add("HTML", exportLinks.HTML);
                _exportDownloadUrl.Add("PDF", exportLinks.PDF);
                _exportDownloadUrl.Add("PNG", exportLinks.PNG);
                _exportDownloadUrl.Add("JPEG", exportLinks.JPEG);
                _exportDownloadUrl.Add("SVG", exportLinks.SVG);
            }
        }

        /// <summary>
        /// True only for the five Google Apps types listed in the constructor; any other MIME type
        /// fails it.
        /// </summary>
        public bool ValidateMimeType(string mimeType)
        {
            return _exportLinksConfig.ContainsKey(mimeType);
        }

        public string GetDocumentType(string mimeType)
        {
            string docType = null;

            // GetExportTypes returns null for an unlisted type, and indexing that null would
            // throw, so callers check ValidateMimeType first.
            var exportTypes = GetExportTypes(mimeType);
            _exportDocumentType.TryGetValue(exportTypes[0], out docType);            

            return docType;
        }

        public string GetDownloadUrlForGoogleDoc(string mimeType)
        {
            Uri url = null;

            var exportTypes = GetExportTypes(mimeType);
            _exportDownloadUrl.TryGetValue(exportTypes[0], out url);

            // A presentation maps to PowerPoint, so this returns the PowerPoint export link as a
            // string, or null when no such link was given.
            return url != null ? url.ToString() : null;
        }

        #region Private Methods

        private string[] GetExportTypes(string mimeType)
        {
            string[] exportTypes = null;

            // TryGetValue leaves exportTypes null for an unlisted type.
            _exportLinksConfig.TryGetValue(mimeType, out exportTypes);

            return exportTypes;
        }

        #endregion
    }
}
