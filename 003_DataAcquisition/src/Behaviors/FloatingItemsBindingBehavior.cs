/*
 * Mirrors an observable collection of chart view models into the FloatingItems of the Dragablz
 * Layout it is attached to. A full rebuild (SyncCollections) runs when the layout loads, when the
 * behavior attaches with a collection already set, when the bound collection is replaced and when
 * it raises Reset. Single Add and Remove notifications are applied item by item. Two overloads
 * share the name OnSourceCollectionChanged: the static one reacts to the dependency property being
 * replaced and rewires the instance one, which listens to the collection's own CollectionChanged.
 */
using Dragablz.Dockablz;
using Microsoft.Xaml.Behaviors;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using DataAcquisition.ViewModels.Charts.Base;

namespace DataAcquisition.Behaviors
{
    public class FloatingItemsBindingBehavior : Behavior<Layout>
    {
        /// <summary>
        /// Registered with the collection type, so any value stored here is either null or an
        /// ObservableCollection&lt;BaseChartViewModel&gt;; replacing it runs the static
        /// OnSourceCollectionChanged callback.
        /// </summary>
        public static readonly DependencyProperty SourceCollectionProperty =
            DependencyProperty.Register(
                nameof(SourceCollection),
                typeof(ObservableCollection<BaseChartViewModel>),
                typeof(FloatingItemsBindingBehavior),
                new PropertyMetadata(null, OnSourceCollectionChanged));

        public ObservableCollection<BaseChartViewModel> SourceCollection
        {
            get => (ObservableCollection<BaseChartViewModel>)GetValue(SourceCollectionProperty);
            set => SetValue(SourceCollectionProperty, value);
        }

        /// <summary>
        /// Behavior attaché au Layout
        /// </summary>
        protected override void OnAttached()
        {
            base.OnAttached();

            Layout layout = AssociatedObject;

            // Synchroniser dès que le Layout est chargé
            if (layout != null)
            {
                // Loaded can fire more than once for the same layout; because SyncCollections
                // clears before copying, each run leaves exactly the source items, and a null
                // SourceCollection at that moment empties FloatingItems.
                layout.Loaded += (s, e) =>
                {
                    SyncCollections(layout.FloatingItems, SourceCollection);
                };
            }

            // Synchroniser aussi au cas où la collection est déjà disponible
            if (SourceCollection != null && AssociatedObject != null)
            {
                // The property callback does nothing while AssociatedObject is still null, so a
                // binding resolved before attachment is picked up here instead.
                SyncCollections(AssociatedObject.FloatingItems, SourceCollection);
                // Resolves to the instance overload because the event expects a
                // NotifyCollectionChangedEventHandler.
                SourceCollection.CollectionChanged += OnSourceCollectionChanged;
            }
        }

        /// <summary>
        /// Behavior détaché
        /// </summary>
        protected override void OnDetaching()
        {
            if (SourceCollection != null)
            {
                // Stops mirroring changes from the collection currently held by the property.
                SourceCollection.CollectionChanged -= OnSourceCollectionChanged;
            }
            base.OnDetaching();
        }

        /// <summary>
        /// Quand SourceCollection change
        /// </summary>
        private static void OnSourceCollectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Returns without action until the behavior is attached to a Layout.
            if (d is FloatingItemsBindingBehavior behavior && behavior.AssociatedObject is Layout layout)
            {
                var oldCollection = e.OldValue as INotifyCollectionChanged;
                var newCollection = e.NewValue as INotifyCollectionChanged;

                // Unsubscribing from the old collection first keeps a swapped-out collection from
                // still pushing adds and removes into FloatingItems.
                if (oldCollection != null)
                {
                    oldCollection.CollectionChanged -= behavior.OnSourceCollectionChanged;
                }

                // Given the registered property type, a non-null new value takes this branch:
                // FloatingItems is rebuilt from it before its notifications are followed.
                if (newCollection is ObservableCollection<BaseChartViewModel> newObsCollection)
                {
                    SyncCollections(layout.FloatingItems, newObsCollection);
                    newCollection.CollectionChanged += behavior.OnSourceCollectionChanged;
                }
                else if (newCollection == null)
                {
                    // Si null, vider la collection
                    SyncCollections(layout.FloatingItems, null);
                }
            }
        }

        /// <summary>
        /// Quand la collection source contient des changements
        /// </summary>
        private void OnSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (AssociatedObject is Layout layout)
            {
                // Add and Remove touch only the affected items; Reset rebuilds FloatingItems from
                // the sender, so a Clear() on the source leaves FloatingItems empty.
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        foreach (var item in e.NewItems)
                        {
                            if (item is BaseChartViewModel chart)
                            {
                                AddToFloatingItems(layout.FloatingItems, chart);
                            }
                        }
                        break;

                    case NotifyCollectionChangedAction.Remove:
                        foreach (var item in e.OldItems)
                        {
                            if (item is BaseChartViewModel chart)
                            {
                                RemoveFromFloatingItems(layout.FloatingItems, chart);
                            }
                        }
                        break;

                    case NotifyCollectionChangedAction.Reset:
                        SyncCollections(layout.FloatingItems, sender as ObservableCollection<BaseChartViewModel>);
                        break;
                }
            }
        }

        /// <summary>
        /// Ajoute un chart à FloatingItems en utilisant IList
        /// </summary>
        private static void AddToFloatingItems(ICollection target, BaseChartViewModel chart)
        {
            if (target is IList list)
            {
                list.Add(chart);
            }
        }

        /// <summary>
        /// Retire un chart de FloatingItems en utilisant IList
        /// </summary>
        private static void RemoveFromFloatingItems(ICollection target, BaseChartViewModel chart)
        {
            // The Contains check makes removing a chart that is not in FloatingItems a no-op.
            if (target is IList list && list.Contains(chart))
            {
                list.Remove(chart);
            }
        }

        /// <summary>
        /// Synchronise deux collections en utilisant IList (évite l'ambiguïté)
        /// </summary>
        private static void SyncCollections(ICollection target, ObservableCollection<BaseChartViewModel> source)
        {
            // Does nothing when FloatingItems does not implement IList. Example: source [A, B]
            // with FloatingItems [C] leaves FloatingItems as [A, B].
            if (target is IList list)
            {
                list.Clear();

                if (source != null)
                {
                    foreach (var item in source)
                    {
                        list.Add(item);
                    }
                }
            }
        }
    }
}
