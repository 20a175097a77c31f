/*
 * Base for presenters tied to a view: the constructor subscribes to the view's OnLoaded event, and
 * LayoutService is fetched from the service manager only when that event fires. Disposal sets a
 * flag so repeat calls do nothing.
 */
using System;
using System.Reflection;
using TorroRen.GUI.Views;
using TorroRen.Layout;
using TorroRen.ServiceStack;
using Elnero.Playback.Client.Shared.Logging;

namespace TorroRen.GUI.Presenters
{
    public abstract class BasePresenter : IDisposable
    {
        /// <summary>
        /// Static, so every subclass shares one logger named for BasePresenter rather than for the
        /// concrete type.
        /// </summary>
        protected static readonly ILogger Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected IView gd = null;
        protected IView View => gd;
        protected LayoutService LayoutService;

        public abstract string PresenterName { get; }

        protected BasePresenter(IView presenterView)
        {
            gd = presenterView;
            gd.OnLoaded += OnViewLoaded;
        }

        ~BasePresenter()
        {
            Dispose(false);
        }
        /// <summary>
        /// Runs on the view's OnLoaded; until then LayoutService is null, so overrides should call
        /// this base method.
        /// </summary>
        protected virtual void OnViewLoaded(object sender, EventArgs e)
        {
            LayoutService = ServiceManager.Get<LayoutService>();
        }

        #region IDisposable Members

        protected bool Disposed = false;

        public virtual void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public virtual void Dispose(bool disposing)
        {
            if (Disposed)
                return;
            Disposed = true;
        }
        #endregion
    }
}
