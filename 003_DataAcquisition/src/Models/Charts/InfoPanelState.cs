using System;
using System.ComponentModel;

namespace DataAcquisition.Models.Charts
{
    /// <summary>
    /// Modèle de données pour l'état du panneau d'informations en mode curseur 2
    /// </summary>
    public class InfoPanelState : INotifyPropertyChanged
    {
        private double _width;
        private double _minWidth;
        private double _maxWidth;
        private bool _isCollapsed;
        private double _previousWidth;

        /// <summary>
        /// Largeur actuelle du panneau
        /// </summary>
        public double Width
        {
            get => _width;
            set
            {
                // The value is clamped to [MinWidth, MaxWidth] before it is stored. Changes of 0.1
                // or less are ignored, which avoids a flood of events while the panel is dragged.
                var clampedValue = Math.Max(_minWidth, Math.Min(_maxWidth, value));
                if (Math.Abs(_width - clampedValue) > 0.1)
                {
                    _width = clampedValue;
                    OnPropertyChanged(nameof(Width));
                    OnPropertyChanged(nameof(ShowContent));
                    // The Width setter never changes _isCollapsed itself; this notification only
                    // asks bindings to read IsCollapsed again.
                    OnPropertyChanged(nameof(IsCollapsed));
                }
            }
        }

        /// <summary>
        /// Largeur minimale du panneau
        /// </summary>
        public double MinWidth
        {
            get => _minWidth;
            set
            {
                // Changing a bound does not re-clamp the current Width; the new bound only applies
                // to later assignments.
                if (Math.Abs(_minWidth - value) > 0.1)
                {
                    _minWidth = value;
                    OnPropertyChanged(nameof(MinWidth));
                }
            }
        }

        /// <summary>
        /// Largeur maximale du panneau
        /// </summary>
        public double MaxWidth
        {
            get => _maxWidth;
            set
            {
                if (Math.Abs(_maxWidth - value) > 0.1)
                {
                    _maxWidth = value;
                    OnPropertyChanged(nameof(MaxWidth));
                }
            }
        }

        /// <summary>
        /// État collapsed/expanded du panneau
        /// </summary>
        public bool IsCollapsed
        {
            get => _isCollapsed;
            // This setter is private and is not called anywhere in this class; the collapsed state
            // changes only through Toggle and Reset.
            private set
            {
                if (_isCollapsed != value)
                {
                    _isCollapsed = value;
                    OnPropertyChanged(nameof(IsCollapsed));
                    OnPropertyChanged(nameof(ToggleIcon));
                    OnPropertyChanged(nameof(ToggleTooltip));
                    OnPropertyChanged(nameof(ShowContent));
                }
            }
        }

        /// <summary>
        /// Icône du bouton toggle (calculée dynamiquement)
        /// </summary>
        public string ToggleIcon => _isCollapsed ? "◀" : "▶";

        /// <summary>
        /// Texte de tooltip du bouton toggle
        /// </summary>
        public string ToggleTooltip => _isCollapsed ? "Afficher le panneau" : "Masquer le panneau";

        /// <summary>
        /// Détermine si le contenu doit être visible
        /// </summary>
        public bool ShowContent => !_isCollapsed && _width > _minWidth + 10;

        // ==================== IMPLEMENTATION INotifyPropertyChanged ====================

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // ==================== CONSTRUCTEURS ====================

        /// <summary>
        /// Constructeur par défaut
        /// </summary>
        public InfoPanelState()
        {
            _minWidth = 28;
            _maxWidth = 250;
            // Defaults: a collapsed width of 28, an expanded width of 150 and a maximum of 250.
            _width = 150;
            _previousWidth = 150;
            _isCollapsed = false;
        }

        /// <summary>
        /// Constructeur avec paramètres personnalisés
        /// </summary>
        public InfoPanelState(double defaultWidth, double minWidth = 28, double maxWidth = 250)
        {
            _minWidth = minWidth;
            _maxWidth = maxWidth;
            // The starting width is clamped like the Width setter. For example, defaultWidth 400
            // with a maximum of 250 gives 250.
            _width = Math.Max(minWidth, Math.Min(maxWidth, defaultWidth));
            _previousWidth = _width;
            _isCollapsed = false;
        }

        // ==================== MÉTHODES PUBLIQUES ====================

        /// <summary>
        /// Bascule entre les états collapsed et expanded
        /// </summary>
        public void Toggle()
        {
            if (_isCollapsed)
            {
                // The flag changes before Width is assigned, so ShowContent is already correct
                // when the Width setter raises its events.
                _isCollapsed = false;
                // A saved width of MinWidth + 20 or less is treated as too narrow to restore, so
                // 150 is used instead.
                Width = _previousWidth > _minWidth + 20 ? _previousWidth : 150;
            }
            else
            {
                // The current width is saved before collapsing so that the next Toggle can restore
                // it.
                _previousWidth = _width;
                _isCollapsed = true;
                Width = _minWidth;
            }

            // Déclencher toutes les propriétés qui dépendent de l'état
            OnPropertyChanged(nameof(IsCollapsed));
            OnPropertyChanged(nameof(ToggleIcon));
            OnPropertyChanged(nameof(ToggleTooltip));
            OnPropertyChanged(nameof(ShowContent));
        }

        /// <summary>
        /// Restaure la largeur par défaut
        /// </summary>
        public void Reset()
        {
            _isCollapsed = false;
            // Width 150 is still clamped, so with a MaxWidth below 150 the panel gets MaxWidth.
            // _previousWidth is left as it was.
            Width = 150;

            OnPropertyChanged(nameof(IsCollapsed));
            OnPropertyChanged(nameof(ToggleIcon));
            OnPropertyChanged(nameof(ToggleTooltip));
            OnPropertyChanged(nameof(ShowContent));
        }
    }
}
