/*
 * Picks a dashboard icon for a file or folder path and returns it as a WPF BitmapImage. A static
 * table maps lower-case extensions to GDI+ bitmaps from the resource class. GetImageFromFileName
 * normalizes the path's extension and looks it up. A path with no extension gets the folder icon
 * if it exists as a directory or ends in the separator, and the generic icon otherwise. The chosen
 * System.Drawing bitmap is re-encoded as PNG in memory and decoded into a new BitmapImage, which
 * turns the GDI+ resources into WPF image sources. The table is the only shared state, is only
 * read after it is built, and every call builds a fresh BitmapImage.
 */
using Obrotro.MeldaRix.Client.WindowsDesktop.Resources;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Media.Imaging;

namespace Obrotro.MeldarixSync.Dashboard.Helpers
{
    /// <summary>
    /// Holds no instance state, so callers use GetImageFromFileName directly without creating an
    /// object.
    /// </summary>
    public class ItemIconHelper
    {
        /// <summary>
        /// Keys must be lower case with no leading dot. Lookups use the dictionary's default
        /// case-sensitive comparer on an extension that GetImageFromFileName has trimmed and
        /// lowercased, so a key such as "JPG" would never match. The collection initializer calls
        /// Add for each pair, so a repeated key would throw while the type initializes and break
        /// every later use of the class. Several extensions share one bitmap; for example, gdraw
        /// and gtable both show the gdoc icon. Extensions absent here get the unknown icon, never
        /// the folder one.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> ExtensionMap = new Dictionary<string, Bitmap>()
        {
            {"3g2", ImageResources.FileTypes.video},
            {"3gp", ImageResources.FileTypes.video},
            {"7z", ImageResources.FileTypes.archive},
            {"aa", ImageResources.FileTypes.audio},
            {"aac", ImageResources.FileTypes.audio},
            {"aax", ImageResources.FileTypes.audio},
            {"abr", ImageResources.FileTypes.photoShop},
            {"acb", ImageResources.FileTypes.illustrator},
            {"accdb", ImageResources.FileTypes.access},
            {"accde", ImageResources.FileTypes.access},
            {"accdr", ImageResources.FileTypes.access},
            {"accdt", ImageResources.FileTypes.access},
            {"actionscript", ImageResources.FileTypes.flash},
            {"ai", ImageResources.FileTypes.illustrator},
            {"aia", ImageResources.FileTypes.illustrator},
            {"aif", ImageResources.FileTypes.audio},
            {"aip", ImageResources.FileTypes.illustrator},
            {"air", ImageResources.FileTypes.air},
            {"ait", ImageResources.FileTypes.illustrator},
            {"amr", ImageResources.FileTypes.audio},
            {"amv", ImageResources.FileTypes.video},
            {"ape", ImageResources.FileTypes.audio},
            {"apin", ImageResources.FileTypes.inDesign},
            {"apln", ImageResources.FileTypes.inDesign},
            {"art", ImageResources.FileTypes.illustrator},
            {"as", ImageResources.FileTypes.flash},
            {"asc", ImageResources.FileTypes.flash},
            {"asf", ImageResources.FileTypes.video},
            {"aso", ImageResources.FileTypes.flash},
            {"asp", ImageResources.FileTypes.code},
            {"aspx", ImageResources.FileTypes.code},
            {"asr", ImageResources.FileTypes.flash},
            {"asx", ImageResources.FileTypes.video},
            {"au", ImageResources.FileTypes.audio},
            {"avi", ImageResources.FileTypes.video},
            {"awb", ImageResources.FileTypes.audio},
            {"bat", ImageResources.FileTypes.code},
            {"bmp", ImageResources.FileTypes.image},
            {"c", ImageResources.FileTypes.code},
            {"cab", ImageResources.FileTypes.archive},
            {"cef", ImageResources.FileTypes.illustrator},
            {"class", ImageResources.FileTypes.code},
            {"cpp", ImageResources.FileTypes.code},
            {"cr2", ImageResources.FileTypes.image},
            {"crw", ImageResources.FileTypes.image},
            {"cs", ImageResources.FileTypes.code},
            {"csh", ImageResources.FileTypes.photoShop},
            {"csproj", ImageResources.FileTypes.code},
            {"css", ImageResources.FileTypes.code},
            {"csv", ImageResources.FileTypes.text},
            {"dcm", ImageResources.FileTypes.dcm},
            {"dct", ImageResources.FileTypes.audio},
            {"dds", ImageResources.FileTypes.image},
            {"dmg", ImageResources.FileTypes.archive},
            {"dng", ImageResources.FileTypes.image},
            {"doc", ImageResources.FileTypes.word},
            {"docb", ImageResources.FileTypes.word},
            {"docm", ImageResources.FileTypes.word},
            {"docx", ImageResources.FileTypes.word},
            {"dot", ImageResources.FileTypes.word},
            {"dotm", ImageResources.FileTypes.word},
            {"dotx", ImageResources.FileTypes.word},
            {"drc", ImageResources.FileTypes.video},
            {"dvf", ImageResources.FileTypes.audio},
            {"dwg", ImageResources.FileTypes.autoCad},
            {"eml", ImageResources.FileTypes.email},
            {"eps", ImageResources.FileTypes.eps},
            {"f4a", ImageResources.FileTypes.flash},
            {"f4b", ImageResources.FileTypes.flash},
            {"f4p", ImageResources.FileTypes.flash},
            {"f4v", ImageResources.FileTypes.flash},
            {"fhs", ImageResources.FileTypes.flash},
            {"fl", ImageResources.FileTypes.flash},
            {"fla", ImageResources.FileTypes.flash},
            {"flac", ImageResources.FileTypes.audio},
            {"flp", ImageResources.FileTypes.flash},
            {"fls", ImageResources.FileTypes.flash},
            {"flv", ImageResources.FileTypes.flash},
            {"fmod", ImageResources.FileTypes.illustrator},
            {"fxg", ImageResources.FileTypes.flash},
            {"gdoc", ImageResources.FileTypes.gdoc},
            {"gdraw", ImageResources.FileTypes.gdoc},
            {"gif", ImageResources.FileTypes.image},
            {"gifv", ImageResources.FileTypes.video},
            {"gsheet", ImageResources.FileTypes.gsheet},
            {"gslides", ImageResources.FileTypes.gslide},
            {"gsm", ImageResources.FileTypes.audio},
            {"gtable", ImageResources.FileTypes.gdoc},
            {"gz", ImageResources.FileTypes.archive},
            {"h", ImageResources.FileTypes.code},
            {"hpp", ImageResources.FileTypes.code},
            {"htm", ImageResources.FileTypes.code},
            {"html", ImageResources.FileTypes.code},
            {"idlk", ImageResources.FileTypes.inDesign},
            {"idml", ImageResources.FileTypes.inDesign},
            {"idx", ImageResources.FileTypes.quickBooks},
            {"iff", ImageResources.FileTypes.audio},
            {"iklax", ImageResources.FileTypes.audio},
            {"ind", ImageResources.FileTypes.inDesign},
            {"indb", ImageResources.FileTypes.inDesign},
            {"indd", ImageResources.FileTypes.inDesign},
            {"indesignplugin", ImageResources.FileTypes.inDesign},
            {"indl", ImageResources.FileTypes.inDesign},
            {"indp", ImageResources.FileTypes.inDesign},
            {"indt", ImageResources.FileTypes.inDesign},
            {"inix", ImageResources.FileTypes.inDesign},
            {"inlk", ImageResources.FileTypes.inDesign},
            {"inms", ImageResources.FileTypes.inDesign},
            {"inx", ImageResources.FileTypes.inDesign},
            {"irs", ImageResources.FileTypes.illustrator},
            {"ivs", ImageResources.FileTypes.audio},
            {"jar", ImageResources.FileTypes.archive},
            {"java", ImageResources.FileTypes.code},
            {"jpeg", ImageResources.FileTypes.image},
            {"jpg", ImageResources.FileTypes.image},
            {"js", ImageResources.FileTypes.code},
            {"jsp", ImageResources.FileTypes.code},
            {"key", ImageResources.FileTypes.keyNote},
            {"lmv", ImageResources.FileTypes.flash},
            {"lz", ImageResources.FileTypes.archive},
            {"lzma", ImageResources.FileTypes.archive},
            {"m", ImageResources.FileTypes.code},
            {"m2ts", ImageResources.FileTypes.video},
            {"m2v", ImageResources.FileTypes.video},
            {"m3u", ImageResources.FileTypes.audio},
            {"m4a", ImageResources.FileTypes.audio},
            {"m4b", ImageResources.FileTypes.audio},
            {"m4p", ImageResources.FileTypes.video},
            {"mdb", ImageResources.FileTypes.access},
            {"mid", ImageResources.FileTypes.audio},
            {"mkv", ImageResources.FileTypes.video},
            {"mmf", ImageResources.FileTypes.audio},
            {"mogg", ImageResources.FileTypes.audio},
            {"mov", ImageResources.FileTypes.video},
            {"mp2", ImageResources.FileTypes.video},
            {"mp3", ImageResources.FileTypes.audio},
            {"mp4", ImageResources.FileTypes.video},
            {"mpa", ImageResources.FileTypes.audio},
            {"mpc", ImageResources.FileTypes.audio},
            {"mpe", ImageResources.FileTypes.video},
            {"mpeg", ImageResources.FileTypes.video},
            {"mpg", ImageResources.FileTypes.video},
            {"mpp", ImageResources.FileTypes.project},
            {"mpt", ImageResources.FileTypes.project},
            {"mpv", ImageResources.FileTypes.video},
            {"msv", ImageResources.FileTypes.audio},
            {"mv4", ImageResources.FileTypes.video},
            {"mxf", ImageResources.FileTypes.video},
            {"nef", ImageResources.FileTypes.image},
            {"nsv", ImageResources.FileTypes.video},
            {"numbers", ImageResources.FileTypes.numbers},
            {"nwc", ImageResources.FileTypes.navisWorksCache},
            {"nwd", ImageResources.FileTypes.navisWorks},
            {"nwf", ImageResources.FileTypes.navisWorksFileSet},
            {"oga", ImageResources.FileTypes.audio},
            {"ogg", ImageResources.FileTypes.audio},
            {"ogv", ImageResources.FileTypes.video},
            {"one", ImageResources.FileTypes.oneNote},
            {"opus", ImageResources.FileTypes.audio},
            {"ost", ImageResources.FileTypes.email},
            {"pages", ImageResources.FileTypes.pages},
            {"pdf", ImageResources.FileTypes.adobe},
            {"php", ImageResources.FileTypes.code},
            {"pl", ImageResources.FileTypes.code},
            {"pln", ImageResources.FileTypes.inDesign},
            {"png", ImageResources.FileTypes.image},
            {"pot", ImageResources.FileTypes.powerPoint},
            {"potm", ImageResources.FileTypes.powerPoint},
            {"potx", ImageResources.FileTypes.powerPoint},
            {"ppa", ImageResources.FileTypes.powerPoint},
            {"ppam", ImageResources.FileTypes.powerPoint},
            {"pps", ImageResources.FileTypes.powerPoint},
            {"ppsm", ImageResources.FileTypes.powerPoint},
            {"ppsx", ImageResources.FileTypes.powerPoint},
            {"ppt", ImageResources.FileTypes.powerPoint},
            {"pptm", ImageResources.FileTypes.powerPoint},
            {"pptx", ImageResources.FileTypes.powerPoint},
            {"ps", ImageResources.FileTypes.photoShop},
            {"psb", ImageResources.FileTypes.photoShop},
            {"psd", ImageResources.FileTypes.photoShop},
            {"psid", ImageResources.FileTypes.illustrator},
            {"pspimage", ImageResources.FileTypes.image},
            {"pst", ImageResources.FileTypes.email},
            {"pub", ImageResources.FileTypes.publisher},
            {"pwl", ImageResources.FileTypes.illustrator},
            {"py", ImageResources.FileTypes.code},
            {"pyc", ImageResources.FileTypes.code},
            {"pyd", ImageResources.FileTypes.code},
            {"pyo", ImageResources.FileTypes.code},
            {"qb2006", ImageResources.FileTypes.quickBooks},
            {"qb2007", ImageResources.FileTypes.quickBooks},
            {"qb2009", ImageResources.FileTypes.quickBooks},
            {"qb2010", ImageResources.FileTypes.quickBooks},
            {"qb2011", ImageResources.FileTypes.quickBooks},
            {"qb2012", ImageResources.FileTypes.quickBooks},
            {"qb2013", ImageResources.FileTypes.quickBooks},
            {"qb2014", ImageResources.FileTypes.quickBooks},
            {"qb2015", ImageResources.FileTypes.quickBooks},
            {"qb2016", ImageResources.FileTypes.quickBooks},
            {"qba", ImageResources.FileTypes.quickBooks},
            {"qbb", ImageResources.FileTypes.quickBooksBackup},
            {"qbm", ImageResources.FileTypes.quickBooks},
            {"qbmb", ImageResources.FileTypes.quickBooksBackup},
            {"qbmd", ImageResources.FileTypes.quickBooks},
            {"qbw", ImageResources.FileTypes.quickBooks},
            {"qbx", ImageResources.FileTypes.quickBooks},
            {"qby", ImageResources.FileTypes.quickBooks},
            {"qch", ImageResources.FileTypes.quickBooks},
            {"qdf", ImageResources.FileTypes.quickBooks},
            {"qdi", ImageResources.FileTypes.quickBooks},
            {"qel", ImageResources.FileTypes.quickBooks},
            {"qf40", ImageResources.FileTypes.quickBooks},
            {"qf50", ImageResources.FileTypes.quickBooks},
            {"qix", ImageResources.FileTypes.quickBooks},
            {"qmd", ImageResources.FileTypes.quickBooks},
            {"qml", ImageResources.FileTypes.quickBooks},
            {"qmt", ImageResources.FileTypes.quickBooks},
            {"qnx", ImageResources.FileTypes.quickBooks},
            {"qph", ImageResources.FileTypes.quickBooks},
            {"qsd", ImageResources.FileTypes.quickBooks},
            {"qst", ImageResources.FileTypes.quickBooks},
            {"qt", ImageResources.FileTypes.video},
            {"ra", ImageResources.FileTypes.audio},
            {"rar", ImageResources.FileTypes.archive},
            {"raw", ImageResources.FileTypes.image},
            {"rb", ImageResources.FileTypes.code},
            {"rm", ImageResources.FileTypes.video},
            {"rmvb", ImageResources.FileTypes.video},
            {"rtf", ImageResources.FileTypes.text},
            {"rvt", ImageResources.FileTypes.revit},
            {"s7z", ImageResources.FileTypes.archive},
            {"sbl", ImageResources.FileTypes.flash},
            {"sbx", ImageResources.FileTypes.illustrator},
            {"sketch", ImageResources.FileTypes.sketch},
            {"sldm", ImageResources.FileTypes.powerPoint},
            {"sldx", ImageResources.FileTypes.powerPoint},
            {"sln", ImageResources.FileTypes.code},
            {"smwt", ImageResources.FileTypes.inDesign},
            {"sol", ImageResources.FileTypes.flash},
            {"spa", ImageResources.FileTypes.flash},
            {"srt", ImageResources.FileTypes.video},
            {"suo", ImageResources.FileTypes.code},
            {"svi", ImageResources.FileTypes.video},
            {"swc", ImageResources.FileTypes.flash},
            {"swd", ImageResources.FileTypes.flash},
            {"swf", ImageResources.FileTypes.flash},
            {"swift", ImageResources.FileTypes.code},
            {"swt", ImageResources.FileTypes.flash},
            {"swz", ImageResources.FileTypes.flash},
            {"tar", ImageResources.FileTypes.archive},
            {"tarz", ImageResources.FileTypes.archive},
            {"tga", ImageResources.FileTypes.image},
            {"thm", ImageResources.FileTypes.image},
            {"tif", ImageResources.FileTypes.image},
            {"tiff", ImageResources.FileTypes.image},
            {"tta", ImageResources.FileTypes.audio},
            {"txt", ImageResources.FileTypes.text},
            {"u3d", ImageResources.FileTypes.photoShop},
            {"vbproj", ImageResources.FileTypes.code},
            {"vob", ImageResources.FileTypes.video},
            {"vox", ImageResources.FileTypes.audio},
            {"vsd", ImageResources.FileTypes.visio},
            {"vsdm", ImageResources.FileTypes.visio},
            {"vsdx", ImageResources.FileTypes.visio},
            {"vssm", ImageResources.FileTypes.visio},
            {"vssx", ImageResources.FileTypes.visio},
            {"vstm", ImageResources.FileTypes.visio},
            {"vstx", ImageResources.FileTypes.visio},
            {"w4p", ImageResources.FileTypes.audio},
            {"wav", ImageResources.FileTypes.audio},
            {"webm", ImageResources.FileTypes.video},
            {"wma", ImageResources.FileTypes.audio},
            {"wmv", ImageResources.FileTypes.video},
            {"wv", ImageResources.FileTypes.audio},
            {"xfl", ImageResources.FileTypes.flash},
            {"xla", ImageResources.FileTypes.excel},
            {"xlam", ImageResources.FileTypes.excel},
            {"xlb", ImageResources.FileTypes.excel},
            {"xlc", ImageResources.FileTypes.excel},
            {"xld", ImageResources.FileTypes.excel},
            {"xlk", ImageResources.FileTypes.excel},
            {"xll", ImageResources.FileTypes.excel},
            {"xlm", ImageResources.FileTypes.excel},
            {"xls", ImageResources.FileTypes.excel},
            {"xlsb", ImageResources.FileTypes.excel},
            {"xlsm", ImageResources.FileTypes.excel},
            {"xlsx", ImageResources.FileTypes.excel},
            {"xlt", ImageResources.FileTypes.excel},
            {"xltm", ImageResources.FileTypes.excel},
            {"xltx", ImageResources.FileTypes.excel},
            {"xlv", ImageResources.FileTypes.excel},
            {"xlw", ImageResources.FileTypes.excel},
            {"xml", ImageResources.FileTypes.code},
            {"yuv", ImageResources.FileTypes.video},
            {"zip", ImageResources.FileTypes.archive},
        };

        /// <summary>
        /// Returns a new BitmapImage for the icon matching fileName, which may be a bare name, a
        /// full file path or a directory path. There are three outcomes. A known extension gives
        /// its mapped bitmap. Any other non-empty extension gives the unknown icon. No extension
        /// gives the folder icon if the path exists as a directory or ends with the platform
        /// separator, and the unknown icon otherwise. For example, "C:\Docs\Plan.DOCX" yields the
        /// word icon, "C:\Docs\" the folder icon, and "Makefile" the unknown icon.
        /// </summary>
        public static BitmapImage GetImageFromFileName(string fileName)
        {
            // Stays null through the extension branch only when the path has no extension, which
            // is the signal the folder check below relies on.
            Bitmap img = null;

            // GetExtension returns the text from the last dot of the final path segment, dot
            // included, e.g. ".DOCX". It returns an empty string when that segment has no dot or
            // when the path ends in a separator, so "C:\Docs\" falls through to the folder branch.
            var extension = Path.GetExtension(fileName);

            // An empty extension skips the lookup entirely and leaves img null, so the folder test
            // below decides the icon.
            if (!String.IsNullOrEmpty(extension))
            {
                // Trim removes the leading dot (and any trailing ones) and ToLower folds case, so
                // ".DOCX" becomes "docx" and matches its lower-case key.
                extension = extension.Trim('.').ToLower();

                // TryGetValue sets img to null on a miss, so the unknown icon has to be assigned
                // here; otherwise the folder check below would run for a file with an unmapped
                // extension.
                if (!ExtensionMap.TryGetValue(extension, out img))
                {
                    img = ImageResources.FileTypes.unknown;
                }
            }

            // Reached with img null only for paths without an extension. Directory.Exists queries
            // the file system and resolves relative paths against the current directory, while the
            // separator test also catches directory paths that do not exist locally. A directory
            // whose name has a dot, such as "C:\Backups.old", never gets here: the extension
            // branch already set img to the unknown icon.
            if (img == null && (Directory.Exists(fileName) || fileName.EndsWith(Path.DirectorySeparatorChar.ToString())))
            {
                // The folder icon applies whether or not the directory exists locally, as long as
                // either test passes.
                img = ImageResources.FileTypes.folder;
            } else if (img == null)
            {
                // Covers extensionless names that are neither an existing directory nor
                // separator-terminated, e.g. "Makefile" or "LICENSE".
                img = ImageResources.FileTypes.unknown;
            }

            BitmapImage result = null;

            // Every branch above assigns a resource bitmap. So result stays null, and the else
            // branch runs, only if a resource property itself yields null.
            if (img != null)
            {
                // The using block disposes the stream when it ends. This works only because the
                // decode below finishes before then.
                using (MemoryStream stream = new MemoryStream())
                {
                    // Re-encodes the GDI+ bitmap as PNG bytes that WPF can decode; PNG is lossless
                    // and can carry an alpha channel, so icon transparency survives the round
                    // trip.
                    img.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    // Save leaves the position at the end of the written bytes. Rewinding lets the
                    // decoder read the image from its first byte instead of finding nothing left
                    // to read.
                    stream.Position = 0;

                    BitmapImage bImg = new BitmapImage();
                    // BitmapImage only reads its source when EndInit runs, so StreamSource and
                    // CacheOption have to be set between BeginInit and EndInit.
                    bImg.BeginInit();
                    bImg.StreamSource = stream;
                    // OnLoad makes EndInit read and decode the whole stream immediately and keep
                    // the pixels in memory. With the default option the image could read the
                    // stream later, after the using block has already disposed it.
                    bImg.CacheOption = BitmapCacheOption.OnLoad;
                    bImg.EndInit();
                    // The image is not frozen, so like any unfrozen WPF object it can only be
                    // accessed from the thread that called this method.
                    result = bImg;
                }
            }
            else
            {
                // Returns early without building an image, so the caller receives a null image
                // source in this case.
                return null;
            }

            // Each call returns a separate BitmapImage. Nothing is cached, so repeated calls for
            // the same extension repeat the PNG encode and decode.
            return result;
        }
    }
}
