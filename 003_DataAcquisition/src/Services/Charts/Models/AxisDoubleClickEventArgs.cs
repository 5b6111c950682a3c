using System;

namespace DataAcquisition.Services.Charts.Models
{
    /// <summary>
    /// Informations de double-clic sur un axe
    /// </summary>
    public class AxisDoubleClickEventArgs : EventArgs
    {
        public double ClickX { get; set; }
        public double ClickY { get; set; }
        public string AxisType { get; set; }
        public double DataValue { get; set; }

        /// <summary>
        /// Valeur DateTime si l'axe X est temporel, null sinon
        /// </summary>
        public DateTime? TimeValue { get; set; }

        /// <summary>
        /// The parameterless constructor leaves every value at its default and TimeValue null.
        /// </summary>
        public AxisDoubleClickEventArgs() { }

        /// <summary>
        /// Valeur sur l'axe
        /// </summary>
        public double AxisValue { get; set; }

        /// <summary>
        /// Constructeur pour axe numérique
        /// </summary>
        public AxisDoubleClickEventArgs(double x, double y, string axisType)
        {
            ClickX = x;
            ClickY = y;
            AxisType = axisType;
        }

        /// <summary>
        /// Constructeur pour axe numérique avec valeur de donnée
        /// </summary>
        public AxisDoubleClickEventArgs(double x, double y, string axisType, double dataValue)
        {
            // AxisValue and TimeValue are not set by either constructor.
            ClickX = x;
            ClickY = y;
            AxisType = axisType;
            DataValue = dataValue;
        }
    }
}
