/*
 * COM-visible IDispatch contract that keeps link-to-target path pairs, added by Add and dropped by
 * Remove, and converts paths between absolute and link-based forms.
 */
using System;

using System.Runtime.InteropServices;

namespace Obrotro.MeldaRix.GarsaVan
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("559209EB-8AF7-446E-A444-355A4280F33B")]
    public interface IFolderLinkCollection
    {
        void Add(string linkPath, string targetPath);
        string ToLinkBasedPath(string absPath);
        string ToAbsPath(string linkPath);
        void Remove(string linkPath);
    }
}
