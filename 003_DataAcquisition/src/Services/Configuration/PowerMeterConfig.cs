namespace DataAcquisition.Services.Configuration
{
    /// <summary>
    /// Mode de câblage du PT (Transformateur de Tension)
    /// </summary>
    public enum PTWiringMode
    {
        /// <summary>
        /// Auto-détection (ne pas appliquer de calcul automatique)
        /// </summary>
        None,

        /// <summary>
        /// Input: V line-to-line (3 phases)
        /// </summary>
        LineToLine_3Phase,

        /// <summary>
        /// Input: V line-to-neutral (3 phases)
        /// </summary>
        LineToNeutral_3Phase,

        /// <summary>
        /// Input: V monophasé (1 phase seulement)
        /// </summary>
        Single_Phase,

        /// <summary>
        /// Input: V line-to-line, canal unique avec facteur √3
        /// </summary>
        LineToLine_SinglePhase_WithReductionFactor
    }

    /// <summary>
    /// Configuration pour PowerMeterDisplayControl
    /// </summary>
    public class PowerMeterConfig
    {
        /// <summary>
        /// None is the default, so no automatic wiring calculation applies until a mode is chosen.
        /// </summary>
        public PTWiringMode PTWiringMode { get; set; } = PTWiringMode.None;
        /// <summary>
        /// The signal names are plain strings with no default; null means the phase is unassigned.
        /// </summary>
        public string VASignal { get; set; }
        public string VBSignal { get; set; }
        public string VCSignal { get; set; }
        public string VNSignal { get; set; }
        public string IASignal { get; set; }
        public string IBSignal { get; set; }
        public string ICSignal { get; set; }

        /// <summary>
        /// All members are an enum or strings, so a member-wise copy fully detaches the clone.
        /// </summary>
        public PowerMeterConfig Clone()
        {
            return new PowerMeterConfig
            {
                PTWiringMode = this.PTWiringMode,
                VASignal = this.VASignal,
                VBSignal = this.VBSignal,
                VCSignal = this.VCSignal,
                VNSignal = this.VNSignal,
                IASignal = this.IASignal,
                IBSignal = this.IBSignal,
                ICSignal = this.ICSignal
            };
        }
    }
}
