/*
 * Stand-in for the MMC 2.0 automation object model (MMC20, the COM interop of mmc.exe). The
 * collector reaches it only after finding secpol.msc in the Windows system directory, which this
 * machine lacks, so these are types with the members PolicyDetectionThread.cs names and nothing
 * behind them: creating the console fails as a COM class that is not registered would.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MMC20
{
    public enum DocumentMode
    {
        DocumentMode_Author = 0,
        DocumentMode_User = 1,
        DocumentMode_User_MDI = 2,
        DocumentMode_User_SDI = 3
    }

    public enum ExportListOptions
    {
        ExportListOptions_Default = 0,
        ExportListOptions_Unicode = 1,
        ExportListOptions_TabDelimited = 2,
        ExportListOptions_SelectedItemsOnly = 4
    }

    public class ApplicationClass
    {
        public ApplicationClass()
        {
            // REGDB_E_CLASSNOTREG
            throw new COMException("Class not registered: MMC20.Application", unchecked((int)0x80040154));
        }

        public Document Document { get; }

        public void Load(string filename) { }

        public void Quit() { }
    }

    public class Document
    {
        public DocumentMode Mode { get; set; }

        public ScopeNamespace ScopeNamespace { get; }

        public List<View> Views { get; }
    }

    public class ScopeNamespace
    {
        public Node GetParent(Node node)
        {
            return null;
        }

        public void Expand(Node node) { }
    }

    public class Node
    {
        public string Name { get; }
    }

    public class View
    {
        public Node ActiveScopeNode { get; set; }

        public List<Node> ListItems { get; }

        public ContextMenu SelectionContextMenu { get; }

        public string Memento { get; }

        public void Select(Node node) { }

        public void ExportList(string file, ExportListOptions exportoptions) { }
    }

    public class ContextMenu : List<MenuItem>
    {
    }

    public class MenuItem
    {
        public string Path { get; }

        public void Execute() { }
    }
}
