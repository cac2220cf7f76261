// Stand-in for the Revit API (not Autodesk's code): external events, raised from any thread and run on Revit's thread.
using System;
using System.Threading;

namespace Autodesk.Revit.UI
{
    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public partial class ExternalEvent : IDisposable
    {
        private readonly IExternalEventHandler handler;
        private int pending;
        private bool disposed;

        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler)
            => new ExternalEvent(handler ?? throw new Exceptions.ArgumentException("handler is null."));

        /// <summary>
        /// Asks Revit's thread to run the handler once with its UIApplication. Denied when no Revit
        /// thread runs (stand-in: the host starts it with <see cref="UIApplication.StartRevitThread"/>).
        /// </summary>
        public ExternalEventRequest Raise()
        {
            var app = UIApplication.RevitThreadApplication;
            if (disposed || app == null) return ExternalEventRequest.Denied;
            if (Interlocked.Exchange(ref pending, 1) == 1) return ExternalEventRequest.Pending;
            app.PostToRevitThread(() =>
            {
                Volatile.Write(ref pending, 0);
                handler.Execute(app);
            });
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() => disposed = true;
    }
}
