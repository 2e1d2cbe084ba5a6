/*
 * Stand-in for the MMC 2.0 automation object model (MMC20, the COM interop of mmc.exe). The
 * collector reaches it only after finding secpol.msc in the Windows system directory, which this
 * machine lacks, so these are types with the members PolicyDetectionThread.cs names and nothing
 * behind them: creating the console fails as a COM class that is not registered would.
 */
using System;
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

        public Document Document
        {
            get { throw new NotSupportedException(); }
        }

        public void Load(string filename)
        {
            throw new NotSupportedException();
        }

        public void Quit()
        {
            throw new NotSupportedException();
        }
    }

    public class Document
    {
        internal Document()
        {
        }

        public DocumentMode Mode
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public ScopeNamespace ScopeNamespace
        {
            get { throw new NotSupportedException(); }
        }

        public Views Views
        {
            get { throw new NotSupportedException(); }
        }
    }

    public class ScopeNamespace
    {
        internal ScopeNamespace()
        {
        }

        public Node GetParent(Node node)
        {
            throw new NotSupportedException();
        }

        public void Expand(Node node)
        {
            throw new NotSupportedException();
        }
    }

    public class Node
    {
        internal Node()
        {
        }

        public string Name
        {
            get { throw new NotSupportedException(); }
        }
    }

    public class Views : IEnumerable<View>
    {
        internal Views()
        {
        }

        public IEnumerator<View> GetEnumerator()
        {
            throw new NotSupportedException();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class View
    {
        internal View()
        {
        }

        public Node ActiveScopeNode
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public IEnumerable<Node> ListItems
        {
            get { throw new NotSupportedException(); }
        }

        public ContextMenu SelectionContextMenu
        {
            get { throw new NotSupportedException(); }
        }

        public string Memento
        {
            get { throw new NotSupportedException(); }
        }

        public void Select(Node node)
        {
            throw new NotSupportedException();
        }

        public void ExportList(string file, ExportListOptions exportoptions)
        {
            throw new NotSupportedException();
        }
    }

    public class ContextMenu : IEnumerable
    {
        internal ContextMenu()
        {
        }

        public IEnumerator GetEnumerator()
        {
            throw new NotSupportedException();
        }
    }

    public class MenuItem
    {
        internal MenuItem()
        {
        }

        public string Path
        {
            get { throw new NotSupportedException(); }
        }

        public void Execute()
        {
            throw new NotSupportedException();
        }
    }
}
