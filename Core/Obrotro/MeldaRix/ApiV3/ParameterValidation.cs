/*
 * Boolean checks for identifiers, paths and names, each of which accepts any string that is
 * neither null nor empty.
 */
namespace Obrotro.MeldaRix.ApiV3
{
    internal static class ParameterValidation
    {
        public static bool ValidateFolderId(string id)
        {
            // Whitespace-only strings such as " " pass; only null and "" return false.
            return !string.IsNullOrEmpty(id);
        }

        public static bool ValidateFileId(string id)
        {
            return !string.IsNullOrEmpty(id);
        }

        public static bool ValidateStreamId(string id)
        {
            return !string.IsNullOrEmpty(id);
        }

        public static bool ValidateShareId(string shareId)
        {
            return !string.IsNullOrEmpty(shareId);
        }

        public static bool ValidateItemId(string id)
        {
            // All three checks apply the same non-empty test, so the result matches any single one
            // of them.
            return ValidateFolderId(id) || ValidateFileId(id) || ValidateStreamId(id);
        }

        public static bool ValidateItemPath(string path)
        {
            return !string.IsNullOrEmpty(path);
        }

        public static bool ValidateItemName(string name)
        {
            // Both name checks share the same non-empty test, so "a" returns true and null returns
            // false.
            return ValidateFileName(name) || ValidateFolderName(name);
        }

        public static bool ValidateFileName(string name)
        {
            return !string.IsNullOrEmpty(name);
        }

        public static bool ValidateFolderName(string name)
        {
            return !string.IsNullOrEmpty(name);
        }
    }
}
