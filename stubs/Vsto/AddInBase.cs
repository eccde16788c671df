// Stands for the VSTO runtime (Microsoft.Office.Tools): the add-in base class, its factory and custom task panes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Tools.Ribbon;

namespace Microsoft.Office.Tools
{
    /// <summary>What the runtime hands an add-in: the factory of its ribbons and task panes.</summary>
    public class Factory
    {
        private readonly RibbonFactory _ribbonFactory = new RibbonFactory();

        internal Factory() { }

        public RibbonFactory GetRibbonFactory() => _ribbonFactory;

        public CustomTaskPaneCollection CreateCustomTaskPaneCollection() => new CustomTaskPaneCollection();
    }

    /// <summary>Base of an application-level add-in. The host calls Initialize, then FinishInitialization, which raises Startup.</summary>
    public abstract class AddInBase
    {
        private readonly IServiceProvider _serviceProvider;

        protected AddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            AddInFactory = factory;
            _serviceProvider = serviceProvider;
        }

        internal Factory AddInFactory { get; }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        /// <summary>The host object (the Office application) the add-in runs in.</summary>
        protected T GetHostItem<T>(Type type, string primaryCookie) => (T)_serviceProvider.GetService(type);

        protected internal virtual void Initialize() { }

        protected internal virtual void FinishInitialization() { }

        protected virtual void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);

        protected internal virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);

        /// <summary>By default every ribbon class of the add-in's assembly.</summary>
        protected internal virtual RibbonBase[] CreateRibbonObjects()
        {
            Type[] types;
            try
            {
                types = GetType().Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Types whose base can't be loaded here (such as WPF windows under Mono) are skipped.
                types = ex.Types.Where(t => t != null).ToArray();
            }
            return types
                .Where(t => t.IsSubclassOf(typeof(RibbonBase)) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                .Select(t => (RibbonBase)Activator.CreateInstance(t))
                .ToArray();
        }
    }

    /// <summary>A task pane showing a WinForms UserControl beside the document.</summary>
    public sealed class CustomTaskPane
    {
        internal CustomTaskPane(UserControl control)
        {
            Control = control;
        }

        public UserControl Control { get; }
        public bool Visible { get; set; }
    }

    public sealed class CustomTaskPaneCollection : IDisposable
    {
        private readonly List<CustomTaskPane> _panes = new List<CustomTaskPane>();

        internal CustomTaskPaneCollection() { }

        public CustomTaskPane Add(UserControl control, string title)
        {
            var pane = new CustomTaskPane(control);
            _panes.Add(pane);
            return pane;
        }

        public void Dispose()
        {
            foreach (var pane in _panes)
            {
                pane.Control.Dispose();
            }
            _panes.Clear();
        }
    }
}
