using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DataAcquisition.Models.Charts
{
    /// <summary>
    /// Informations sur un curseur de chart
    /// Version étendue avec propriétés pour l'interface avancée
    /// </summary>
    public class CursorInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Every setter compares with the stored field before notifying, so assigning the same
        /// value raises no PropertyChanged event.
        /// </summary>
        private int _cursorId;
        private string _name;
        private double _xPosition;
        private bool _isEnabled;
        private bool _isVisible;
        private string _color;
        private Dictionary<string, double> _intersectionValues;

        /// <summary>
        /// Identifiant unique du curseur
        /// </summary>
        public int CursorId
        {
            get => _cursorId;
            set
            {
                if (_cursorId != value)
                {
                    _cursorId = value;
                    // DisplayName is rebuilt from Name, whose fallback text includes the id, so a
                    // changed id also changes the displayed name.
                    OnPropertyChanged(nameof(CursorId));
                    OnPropertyChanged(nameof(DisplayName));
                }
            }
        }

        /// <summary>
        /// Nom du curseur
        /// </summary>
        public string Name
        {
            // When no name has been set, the name comes from the id; for example, id 3 gives "C3".
            // Setting Name back to null restores this fallback.
            get => _name ?? $"C{_cursorId}";
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(nameof(Name));
                    OnPropertyChanged(nameof(DisplayName));
                }
            }
        }

        /// <summary>
        /// Nom d'affichage complet avec position
        /// </summary>
        public string DisplayName => $"{Name}: {_xPosition:F3}s";

        /// <summary>
        /// Position X du curseur en secondes
        /// </summary>
        public double XPosition
        {
            get => _xPosition;
            set
            {
                // This is an exact double comparison, so any change, however small, notifies
                // XPosition, XPositionText and DisplayName.
                if (_xPosition != value)
                {
                    _xPosition = value;
                    OnPropertyChanged(nameof(XPosition));
                    OnPropertyChanged(nameof(XPositionText));
                    OnPropertyChanged(nameof(DisplayName));
                }
            }
        }

        /// <summary>
        /// Position X formatée en texte
        /// </summary>
        public string XPositionText => $"{_xPosition:F3}s";

        /// <summary>
        /// Curseur activé/désactivé
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    OnPropertyChanged(nameof(IsEnabled));
                    // IsVisible depends on IsEnabled, so bindings to IsVisible must be refreshed
                    // when the cursor is enabled or disabled.
                    OnPropertyChanged(nameof(IsVisible));
                }
            }
        }

        /// <summary>
        /// Curseur visible/masqué
        /// </summary>
        public bool IsVisible
        {
            // A disabled cursor always reads as hidden, whatever the stored visibility flag holds.
            // The flag is kept, so re-enabling the cursor restores its earlier visibility.
            get => _isVisible && _isEnabled;
            set
            {
                // This compares the raw flag and not the combined getter, so setting it while the
                // cursor is disabled raises an event even though the value read back is still
                // false.
                if (_isVisible != value)
                {
                    _isVisible = value;
                    OnPropertyChanged(nameof(IsVisible));
                }
            }
        }

        /// <summary>
        /// Couleur du curseur en hexadécimal
        /// </summary>
        public string Color
        {
            get => _color ?? "#FF00FF00"; // Vert par défaut
            set
            {
                if (_color != value)
                {
                    _color = value;
                    OnPropertyChanged(nameof(Color));
                }
            }
        }

        /// <summary>
        /// Valeurs d'intersection pour chaque canal à la position du curseur
        /// Clé: Nom du canal, Valeur: Valeur Y à cette position
        /// </summary>
        public Dictionary<string, double> IntersectionValues
        {
            // The dictionary is created on first read, so this getter never returns null, even
            // after null has been assigned.
            get => _intersectionValues ?? (_intersectionValues = new Dictionary<string, double>());
            set
            {
                _intersectionValues = value;
                OnPropertyChanged(nameof(IntersectionValues));
            }
        }

        /// <summary>
        /// Met à jour la valeur d'intersection pour un canal spécifique
        /// </summary>
        public void SetIntersectionValue(string channelName, double value)
        {
            // Changing an entry in place does not replace the dictionary, so the event is raised
            // by hand to make bindings read the values again.
            IntersectionValues[channelName] = value;
            OnPropertyChanged(nameof(IntersectionValues));
        }

        /// <summary>
        /// Récupère la valeur d'intersection pour un canal
        /// </summary>
        public double GetIntersectionValue(string channelName)
        {
            // A channel with no stored value reads as 0.0, which cannot be told apart from a real
            // zero intersection.
            return IntersectionValues.TryGetValue(channelName, out var value) ? value : 0.0;
        }

        // ==================== IMPLEMENTATION INotifyPropertyChanged ====================

        /// <summary>
        /// Événement déclenché lorsqu'une propriété change
        /// Nécessaire pour que WPF mette à jour l'affichage
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifie WPF qu'une propriété a changé
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Arguments pour événement de déplacement de curseur
    /// </summary>
    public class CursorMovedEventArgs : EventArgs
    {
        public int CursorId { get; set; }
        public double OldPosition { get; set; }
        public double NewPosition { get; set; }
        public Dictionary<string, double> IntersectionValues { get; set; }

        /// <summary>
        /// The dictionary starts empty and not null, so handlers can read it without a null check.
        /// </summary>
        public CursorMovedEventArgs()
        {
            IntersectionValues = new Dictionary<string, double>();
        }
    }
}
