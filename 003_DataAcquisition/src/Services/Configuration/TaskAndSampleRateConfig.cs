/*
 * Extends the saved acquisition rates with the chosen task, the channels expected from it, a
 * decimal count and one function name per live display. Clone hides the base Clone with new, so a
 * call made through a TaskAndSampleRateSettings reference runs the base version instead.
 */
using System.Collections.Generic;
using DataAcquisition.Settings;

namespace DataAcquisition.Services.Configuration
{
    /// <summary>
    /// The acquisition task and its rates (from TaskAndSampleRateSettings), the channels the task
    /// had when it was saved, and the function shown by each of the 24 live displays.
    /// </summary>
    public class TaskAndSampleRateConfig : TaskAndSampleRateSettings
    {
        public string SelectedTask { get; set; } = "";
        /// <summary>
        /// Starts empty rather than null, though a setter can still assign null.
        /// </summary>
        public List<string> ExpectedChannels { get; set; } = new List<string>();
        public int GlobalDecimalPlaces { get; set; } = 2;

        public string Function1 { get; set; }
        public string Function2 { get; set; }
        public string Function3 { get; set; }
        public string Function4 { get; set; }
        public string Function5 { get; set; }
        public string Function6 { get; set; }
        public string Function7 { get; set; }
        public string Function8 { get; set; }
        public string Function9 { get; set; }
        public string Function10 { get; set; }
        public string Function11 { get; set; }
        public string Function12 { get; set; }
        public string Function13 { get; set; }
        public string Function14 { get; set; }
        public string Function15 { get; set; }
        public string Function16 { get; set; }
        public string Function17 { get; set; }
        public string Function18 { get; set; }
        public string Function19 { get; set; }
        public string Function20 { get; set; }
        public string Function21 { get; set; }
        public string Function22 { get; set; }
        public string Function23 { get; set; }
        public string Function24 { get; set; }

        public new TaskAndSampleRateConfig Clone()
        {
            // MemberwiseClone copies every field shallowly; sharing the strings is harmless since
            // they are immutable, but the list would be shared, hence the copy below.
            var clone = (TaskAndSampleRateConfig)MemberwiseClone();
            // A null list becomes an empty one in the clone, and the copy means the config kept by
            // DataAcquisitionService.Configure does not change when the caller later edits its own
            // list.
            clone.ExpectedChannels = new List<string>(ExpectedChannels ?? new List<string>());
            return clone;
        }
    }
}
