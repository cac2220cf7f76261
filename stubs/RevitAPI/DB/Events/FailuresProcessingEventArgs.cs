// Stand-in for the Revit API (not Autodesk's code): the application-wide look at the failures of a transaction being committed.
using System;

namespace Autodesk.Revit.DB.Events
{
    public partial class FailuresProcessingEventArgs : EventArgs
    {
        private readonly FailuresAccessor accessor;
        private FailureProcessingResult result = FailureProcessingResult.Continue;

        internal FailuresProcessingEventArgs(FailuresAccessor accessor) { this.accessor = accessor; }

        public FailuresAccessor GetFailuresAccessor() => accessor;
        public FailureProcessingResult GetProcessingResult() => result;
        public void SetProcessingResult(FailureProcessingResult processingResult) => result = processingResult;
    }
}
