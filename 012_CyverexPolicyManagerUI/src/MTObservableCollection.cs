using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Threading;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// An observable collection that may be changed from any thread: each handler of CollectionChanged that
    /// belongs to a UI object is called on that object's dispatcher.
    /// </summary>
    public class MTObservableCollection<T> : ObservableCollection<T>
    {
        public MTObservableCollection()
        {
        }

        public MTObservableCollection(IEnumerable<T> collection) : base(collection)
        {
        }

        public override event NotifyCollectionChangedEventHandler CollectionChanged;

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            var handlers = CollectionChanged;
            if (handlers == null)
                return;

            using (BlockReentrancy())
            {
                foreach (NotifyCollectionChangedEventHandler handler in handlers.GetInvocationList())
                {
                    var dispatcherObject = handler.Target as DispatcherObject;
                    if (dispatcherObject != null && !dispatcherObject.CheckAccess())
                        dispatcherObject.Dispatcher.Invoke(DispatcherPriority.DataBind, handler, this, e);
                    else
                        handler(this, e);
                }
            }
        }
    }
}
