/*
 * Event argument types hold progress fields for a pass over files and an error list of file names
 * with a yes or no response; each reset method restores the defaults.
 */
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DataExtraction
{
    public class DxProgressEventArgs : EventArgs
    {
        public DxProgressEventArgs()
        {
            reset();
        }

        public void reset()
        {
            FileName = "";
            TotalFileNum = 0;
            CurFileNum = 0;
            CancelExport = false;
            NonUniformBlock = false;
        }

        public string FileName;
        public int TotalFileNum;
        public int CurFileNum;
        public bool CancelExport;
        public bool NonUniformBlock;
    }

    public class DxErrorEventArgs : EventArgs
    {
        public enum ErrorResponse
        {
            Yes,
            No
        };

        public DxErrorEventArgs()
        {
            // The list must exist before reset runs, because reset clears it; the other order
            // would throw a NullReferenceException.
            Filenames = new List<string>();
            reset();
        }

        public void reset()
        {
            Filenames.Clear();
        }

        public List<string> Filenames;
        /// <summary>
        /// Reset leaves this field unchanged, so it keeps its last value; a new instance starts at
        /// Yes, the first enum member.
        /// </summary>
        public ErrorResponse Response;
    }
}
