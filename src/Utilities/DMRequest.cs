using Autodesk.Revit.UI;
using System.Linq;
using System.Threading;

namespace ZallaNix.Utilities
{
    /// <summary>
    /// Hav a request object with nothing in it. To be used as a default to prevent null for requests
    /// </summary>
    public class NoneRequest : IDMRequest
    {
        /// <summary>
        /// Ignore
        /// </summary>
        public void Execute() { return; }
    }

    /// <summary>
    /// Requests are how the UI sends commands to the Revit API.
    /// Some commands can only be run in certain contexts.
    /// For instance
    ///     Zoom to a certain element can be done in UI context
    ///     Move an element has to be done in API context
    /// Since requests are just a class, you can add whatever
    /// variables you want to them.
    /// </summary>
    public class DMRequest
    {
        private IDMRequest requestObj = null;

        public DMRequest(IDMRequest request)
        {
            requestObj = request;
        }

        /// <summary>
        /// Atomically swaps in a NoneRequest, so each request runs at most once and a second Take
        /// returns the empty request rather than null.
        /// </summary>
        public IDMRequest Take()
        {
            return Interlocked.Exchange(ref requestObj, new NoneRequest());
        }

        public void Make(IDMRequest requestObj)
        {
            // A later Make before the event runs replaces the pending request, so only the last
            // one is executed.
            Interlocked.Exchange(ref this.requestObj, requestObj);
        }
    }


    public class DMRequestHandler : IExternalEventHandler
    {
        private DMRequest request = new DMRequest(new NoneRequest());
        public DMRequest Request
        {
            get { return this.request; }
        }

        /// <summary>
        /// This is the UIApplication passed to IExternalEventHandler.Execute on the last run of the External Event.
        /// If this is not null, then we are currently in the scope of an external event.  Value is set and nulled out automatically by DMRequestHandler.
        /// Because each external event is run through an instance of DMRequestHandler, we can make this peristent data (instead of taking it as an arguemnt) without worrying about collisions with other external events.
        /// </summary>
        public static UIApplication CurrentUIApplication { get; private set; }

        public string GetName()
        {
            return "ElectroBIM External Event";
        }

        /// <summary>
        /// The host calls this in API context. CurrentUIApplication is set only for the duration of
        /// the request and is reset in finally even if the request throws.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            try
            {
                CurrentUIApplication = uiapp;

                var request = Request.Take();

                request.Execute();
            }
            finally
            {
                CurrentUIApplication = null;
            }
        }
    }

    /// <summary>
    /// A single ExternalEvent and handler are shared by every caller, so requests from different
    /// forms go through one pending slot.
    /// </summary>
    public sealed class DMExternalEventHandlerSingleton
    {
        private DMExternalEventHandlerSingleton()
        {
            Handler = new DMRequestHandler();
            ExEvent = ExternalEvent.Create(Handler);
        }

        #region Singleton members
        private static DMExternalEventHandlerSingleton instance = null;
        private static readonly object padlock = new object();

        /// <summary>
        /// The lock keeps two threads from each creating an ExternalEvent on first use.
        /// </summary>
        public static DMExternalEventHandlerSingleton Instance()
        {
            lock (padlock)
            {
                if (instance == null)
                {
                    instance = new DMExternalEventHandlerSingleton();
                }
                return instance;
            }
        }
        #endregion

        private DMRequestHandler Handler { get; set; }
        private ExternalEvent ExEvent { get; set; }

        public void Make(IDMRequest request)
        {
            Handler.Request.Make(request);
            // Raise only queues the event, so the request runs later when the host is idle, not
            // inside this call.
            ExEvent.Raise();
        }
    }
}
