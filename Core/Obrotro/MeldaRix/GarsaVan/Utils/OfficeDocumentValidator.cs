/*
 * Validates file content by extension. Only the six zip-based Office extensions are inspected, by
 * opening the stream as a zip and reading its central directory. Other extensions and empty
 * streams pass. Any exception, whether from a bad archive or from a stream without Length support,
 * fails validation. NoFileFormatValidator accepts everything.
 */
using JalvaRa.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

namespace Obrotro.MeldaRix.GarsaVan.Utils
{
    /**
     * This validator simply tries to open our document formats and make sure they're not corrupt.
     **/
    class OfficeDocumentValidator : IFileFormatValidator
    {
        private string[] officeExtensions = new string[] { ".docx", ".docm", ".xlsx", ".xlsm", ".pptx", ".pptm" };

        private bool IsOfficeDocument(string extension)
        {
            // Extensions must include the leading dot and case is ignored, so '.DOCX' matches but
            // 'docx' does not and passes unchecked.
            return officeExtensions.Any(ext => ext.Equals(extension, StringComparison.OrdinalIgnoreCase));
        }

        public bool Validate(string extension, Stream content)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Data);
            try
            {
                if (!IsOfficeDocument(extension))
                {
                    return true;
                }

                // A zero-length file is accepted rather than treated as a broken archive.
                if (content.Length == 0)
                {
                    return true;
                }

                using (var zf = ZipStorer.Open(content, FileAccess.Read, false))
                {
                    // Reading the central directory is the whole check; the entries themselves are
                    // not opened or decompressed.
                    List<ZipStorer.ZipFileEntry> root = zf.ReadCentralDir();

                    trace.Log(string.Format("Opened as zip and read {0} files in main dir, seems good", root.Count));
                    return true;
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
                return false;
            }
            finally
            {
                trace.Exit();
            }
        }
    }

    /**
     * This validator just returns true.
     **/
    class NoFileFormatValidator : IFileFormatValidator
    {
        public bool Validate(string fileNameExtension, Stream fileContent)
        {
            return true;
        }
    }
}
