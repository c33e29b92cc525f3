/*
 * Wraps a Syncfusion Word document around a file stream so an uploaded .docx can be copied to a
 * unique path under the app's Import folder, loaded, and saved back to that file or into a memory
 * stream. GetPathByFile builds the target path, and the upload constructor copies the upload into
 * it. Both constructors start with an empty document, so DefaultConfigureWord must run before
 * GetDocument returns real content. Dispose releases the document and then the stream.
 */
using System;
using System.IO;
using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;
using Microsoft.AspNetCore.Http;

namespace GALREVAN.BaseCategory.ImportExportBusiness.Handler
{
    public class WordFileHandler : IDisposable
    {
        private WordDocument WordDocument { get; set; }
        private FileStream FileStream { get; set; }

        public WordFileHandler(string path, IFormFile source)
        {
            // FileMode.Create truncates any existing file at this path before the upload is copied
            // in.
            FileStream = new FileStream(path, FileMode.Create);
            WordDocument = new WordDocument();

            // The copy leaves the stream positioned at its end; DefaultConfigureWord rewinds it
            // before parsing.
            source.CopyTo(FileStream);
        }

        public WordFileHandler(string fileVirtualPath, FileMode fileMode)
        {
            FileStream = new FileStream(fileVirtualPath, fileMode);
            WordDocument = new WordDocument();
        }

        public MemoryStream SaveMemoryStream()
        {
            var memoryStream = new MemoryStream();
            WordDocument.Save(memoryStream, Syncfusion.DocIO.FormatType.Docx);

            // Rewound so the caller reads the saved .docx from its first byte.
            memoryStream.Position = 0;
            return memoryStream;
        }

        public void SaveFileStream()
        {
            // Truncating first means a shorter save leaves none of the old file's trailing bytes
            // behind.
            FileStream.SetLength(0);
            WordDocument.Save(FileStream, Syncfusion.DocIO.FormatType.Docx);
        }
        public void DefaultConfigureWord()
        {
            FileStream.Position = 0;
            WordDocument = new WordDocument(FileStream, Syncfusion.DocIO.FormatType.Docx);
        }

        public WordDocument GetDocument()
        {
            if (WordDocument == null)
            {
                throw new InvalidOperationException();
            }

            return WordDocument;
        }

        public void Dispose()
        {
            WordDocument?.Dispose();
            FileStream?.Dispose();
        }

        public static string GetPathByFile(IFormFile source)
        {
            var importFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Import");
            if (!Directory.Exists(importFolder))
            {
                Directory.CreateDirectory(importFolder);
            }

            if (source == null || source.Length <= 0)
            {
                throw new FileLoadException("File Upload Error");
            }

            var fileName = Path.GetFileName(source.FileName);
            if (string.IsNullOrEmpty(fileName))
            {
                throw new FileLoadException("File Upload Error");
            }

            var folderFullPath = Path.GetFullPath(importFolder);
            // The trailing separator keeps the prefix check below from accepting a sibling folder,
            // such as "Import2" when the folder is "Import".
            if (!folderFullPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                folderFullPath += Path.DirectorySeparatorChar;
            }

            // The GUID prefix keeps two uploads that share a file name from overwriting each
            // other.
            var filePath = Path.GetFullPath(Path.Combine(folderFullPath, $"{Guid.NewGuid()}_{fileName}"));
            // Rejects any resolved path that falls outside the Import folder.
            if (!filePath.StartsWith(folderFullPath, StringComparison.Ordinal))
            {
                throw new FileLoadException("File Upload Error");
            }

            return filePath;
        }
    }
}
