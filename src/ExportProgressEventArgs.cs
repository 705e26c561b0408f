/*
 * Holds the file name and event type for an export progress event, with a CancelExport flag that
 * starts false and handlers may set.
 */
using System;

namespace Autodesk.AutoCAD.DataExtraction {
    internal class ExportProgressEventArgs : EventArgs {
        public string FileName;
        public ExportProgressEventType EventType;
        public bool CancelExport;

        #region Constuctor
        public ExportProgressEventArgs(string filename, ExportProgressEventType eventtype) {
            FileName = filename;
            EventType = eventtype;
        }
        #endregion

    }
}
