/*
 * Holds the outcome of a file upload. Callers set the success fields freely, while the error flag,
 * code and message can only be set through NewError.
 */
using System;

namespace Obrotro.MeldaRix.Services
{
    public class FileUploadResult
    {
        public string DisplayName { get; set; }
        public string FileName { get; set; }
        public string Id { get; set; }
        public string Hash { get; set; }
        public string ParentId { get; set; }
        public long Size { get; set; }
        public string UploadId { get; set; }

        public bool Error { get; private set; }
        public int ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// Builds a directory entry of type "file", copying FileName into both FileName and Name;
        /// DisplayName and UploadId are not carried over.
        /// </summary>
        public DirectoryEntry4 ToDirectoryEntry()
        {
            return new DirectoryEntry4
            {
                Type = "file",
                ID = Id,
                FileName = FileName,
                Hash = Hash,
                Name = FileName,
                ParentID = ParentId,
                SizeBytes = Size
            };
        }

        /// <summary>
        /// A null message becomes empty and the code defaults to -1; results built any other way
        /// keep Error false, ErrorCode 0 and a null message.
        /// </summary>
        public static FileUploadResult NewError(string errorMessage = "", int errorCode = -1)
        {
            return new FileUploadResult
            {
                Error = true,
                ErrorMessage = errorMessage ?? "",
                ErrorCode = errorCode
            };
        }
    }
}
