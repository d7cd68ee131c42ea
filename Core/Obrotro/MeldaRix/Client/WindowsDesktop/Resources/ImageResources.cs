using System.Drawing;
using DashboardResources = Obrotro.MeldaRixSync.Dashboard.Properties.Resources;

namespace Obrotro.MeldaRix.Client.WindowsDesktop.Resources
{
    /// <summary>
    /// The file-type icons of the dashboard's file rows, by kind of file: the dashboard's own
    /// resource images, which are named by extension.
    /// </summary>
    public static class ImageResources
    {
        public static class FileTypes
        {
            /// <summary>
            /// Most resources are named by extension, not by kind: access reads mdb, adobe reads
            /// pdf and archive reads zip.
            /// </summary>
            public static Bitmap access => DashboardResources.mdb;
            public static Bitmap adobe => DashboardResources.pdf;
            public static Bitmap air => DashboardResources.air;
            public static Bitmap archive => DashboardResources.zip;
            public static Bitmap audio => DashboardResources.audio;
            public static Bitmap autoCad => DashboardResources.dwg;
            public static Bitmap code => DashboardResources.code;
            public static Bitmap dcm => DashboardResources.dcm;
            /// <summary>
            /// The resource is email1, not email.
            /// </summary>
            public static Bitmap email => DashboardResources.email1;
            public static Bitmap eps => DashboardResources.eps;
            public static Bitmap excel => DashboardResources.excel;
            public static Bitmap flash => DashboardResources.flash;
            public static Bitmap folder => DashboardResources.folder;
            public static Bitmap gdoc => DashboardResources.gdoc;
            public static Bitmap gsheet => DashboardResources.gsheet;
            public static Bitmap gslide => DashboardResources.gslide;
            public static Bitmap illustrator => DashboardResources.ai;
            /// <summary>
            /// The resource is picture.
            /// </summary>
            public static Bitmap image => DashboardResources.picture;
            public static Bitmap inDesign => DashboardResources.ind;
            public static Bitmap keyNote => DashboardResources.key;
            /// <summary>
            /// The three NavisWorks kinds read nwd, nwc and nwf.
            /// </summary>
            public static Bitmap navisWorks => DashboardResources.nwd;
            public static Bitmap navisWorksCache => DashboardResources.nwc;
            public static Bitmap navisWorksFileSet => DashboardResources.nwf;
            public static Bitmap numbers => DashboardResources.numbers;
            public static Bitmap oneNote => DashboardResources.onenote;
            public static Bitmap pages => DashboardResources.pages;
            public static Bitmap photoShop => DashboardResources.ps;
            public static Bitmap powerPoint => DashboardResources.powerpoint;
            public static Bitmap project => DashboardResources.mpp;
            public static Bitmap publisher => DashboardResources.publisher;
            /// <summary>
            /// The QuickBooks company and backup files read qbw and qbb.
            /// </summary>
            public static Bitmap quickBooks => DashboardResources.qbw;
            public static Bitmap quickBooksBackup => DashboardResources.qbb;
            public static Bitmap revit => DashboardResources.rvt;
            public static Bitmap sketch => DashboardResources.sketch;
            public static Bitmap text => DashboardResources.txt;
            /// <summary>
            /// unknown reads its own image.
            /// </summary>
            public static Bitmap unknown => DashboardResources.unknown;
            public static Bitmap video => DashboardResources.video;
            public static Bitmap visio => DashboardResources.vsd;
            public static Bitmap word => DashboardResources.word;
        }
    }
}
