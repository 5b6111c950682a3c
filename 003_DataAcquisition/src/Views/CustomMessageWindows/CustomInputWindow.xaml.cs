using System;
using System.Windows;

namespace DataAcquisition.Views.CustomMessageWindows
{
    /// <summary>
    /// Type d'input pour la validation
    /// </summary>
    public enum InputType
    {
        /// <summary>
        /// Any text is accepted.
        /// </summary>
        Text,      // Texte libre
        /// <summary>
        /// Input must parse as a whole number.
        /// </summary>
        Integer,   // Nombre entier
        /// <summary>
        /// Input must parse as a decimal number.
        /// </summary>
        Double     // Nombre décimal
    }
}
