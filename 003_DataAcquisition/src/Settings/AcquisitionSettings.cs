/*
 * Defines the acquisition settings model: a root object holding device and task names, user
 * preferences, log options, four nested groups (paths, sampling, trigger, shaft vibration) and
 * lists of analog and digital channel descriptions. The root Validate calls each nested group's
 * Validate, which throws ArgumentException with a group prefix, and merges that message with its
 * own name checks into one exception. Clone on the root calls Clone on every nested group and
 * channel, so the copy shares no mutable object with the source. The display, general and
 * recording classes at the end are standalone property bags with defaults and no validation or
 * cloning.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataAcquisition.Settings
{
    public class AcquisitionSettings
    {
        // Identifiants et Configuration de base
        public string DeviceName { get; set; }
        public string TaskName { get; set; }
        
        /// <summary>
        /// The nested groups start non-null so Validate and Clone can call into them; replacing one
        /// with null makes those calls throw NullReferenceException, which Validate does not catch.
        /// </summary>
        public ProjectPathSettings ProjectPathSettings { get; set; } = new ProjectPathSettings();
        public TaskAndSampleRateSettings TaskAndSampleRateSettings { get; set; } = new TaskAndSampleRateSettings();
        public TriggerSettings TriggerSettings { get; set; } = new TriggerSettings();
        public ShaftVibrationSettings ShaftVibrationSettings { get; set; } = new ShaftVibrationSettings();

        // Préférences Utilisateur
        public string Language { get; set; } = "en-US";
        public string Units { get; set; } = "Metric";
        
        // Comportement
        public bool AutoStart { get; set; } = false;
        public bool Notifications { get; set; } = true;

        // Logs
        public string LogLevel { get; set; } = "Info";
        /// <summary>
        /// Log and project paths default to absolute Windows paths, and none of the Validate
        /// methods checks that they exist.
        /// </summary>
        public string LogPath { get; set; } = @"C:\DataAcquisition\Logs";

        // Canaux
        public List<AnalogChannelSettings> AnalogChannels { get; set; } = new List<AnalogChannelSettings>();
        public List<DigitalChannelSettings> DigitalChannels { get; set; } = new List<DigitalChannelSettings>();


        // --- LOGIQUE ---

        public bool Validate()
        {
            var errors = new List<string>();
            // The four group checks share one try, so the first group that throws stops the rest:
            // if both the path and trigger groups are invalid, only the path message is collected.
            try
            {
                ProjectPathSettings.Validate();
                TaskAndSampleRateSettings.Validate();
                TriggerSettings.Validate();
                ShaftVibrationSettings.Validate();
            } 
            catch (ArgumentException ex) 
            {
                // Only ArgumentException is caught; the group messages already carry their prefix,
                // such as "Trigger: ".
                errors.Add(ex.Message);
            }
            

            // The name checks run even when a group failed, so one exception can carry a group
            // message and both name messages.
            if (string.IsNullOrWhiteSpace(DeviceName))
            {
                errors.Add("Le nom du périphérique est requis");
            }

            if (string.IsNullOrWhiteSpace(TaskName))
            {
                errors.Add("Le nom de la tâche est requis");
            }

            if (errors.Count > 0)
            {
                // All collected messages are joined with "; " behind one prefix; for example, a
                // blank DeviceName and TaskName give two entries in a single ArgumentException.
                throw new ArgumentException("Erreurs de validation: " + string.Join("; ", errors));
            }

            // Never returns false: any problem is reported by throwing, so callers must catch
            // ArgumentException rather than test the result.
            return true;
        }

        /// <summary>
        /// Requires every nested group and both channel lists to be non-null, since each is
        /// dereferenced to clone it.
        /// </summary>
        public AcquisitionSettings Clone()
        {
            // ConvertAll builds new lists of cloned channels, so editing the copy's channels
            // leaves the source untouched; string and value properties are copied directly.
            var clone = new AcquisitionSettings
            {
                ProjectPathSettings = ProjectPathSettings.Clone(),   
                TaskAndSampleRateSettings = TaskAndSampleRateSettings.Clone(),
                TriggerSettings = TriggerSettings.Clone(),
                ShaftVibrationSettings = ShaftVibrationSettings.Clone(),
                DeviceName = DeviceName,
                TaskName = TaskName,
                Language = Language,
                Units = Units,
                AutoStart = AutoStart,
                Notifications = Notifications,
                LogLevel = LogLevel,
                LogPath = LogPath,
                AnalogChannels = AnalogChannels.ConvertAll(ch => ch.Clone()),
                DigitalChannels = DigitalChannels.ConvertAll(ch => ch.Clone())
            };

            return clone;
        }
    }

    public class ProjectPathSettings
    {
        public string DefaultRecordingPath { get; set; } = @"C:\DataAcquisition\Backup";
        public string TdmsFilePath { get; set; } = @"C:\DataAcquisition\Backup";
        public string TdmsRecordFilePath { get; set; } = @"C:\DataAcquisition\Recordings";
        public string BkpFileConfig { get; set; } = @"C:\DataAcquisition\Config";
        public string LoadBkpFileConfig { get; set; } = @"C:\DataAcquisition\Config";

        /// <summary>
        /// Checks only the two TDMS paths; DefaultRecordingPath and the two config paths may be
        /// blank.
        /// </summary>
        public void Validate()
        {
            var errors = new List<string>();

            if (string.IsNullOrWhiteSpace(TdmsFilePath))
            {
                errors.Add("Le chemin du fichier de sauvegarde est requis");
            }

            if (string.IsNullOrWhiteSpace(TdmsRecordFilePath))
            {
                errors.Add("Le chemin du fichier d'enregistrement est requis");
            }

            if (errors.Count > 0)
            {
                // Messages are joined with "; " behind the group prefix, which the root Validate
                // passes on unchanged inside its own message.
                throw new ArgumentException("ProjectPath: " + string.Join("; ", errors));
            }
        }

        public ProjectPathSettings Clone()
        {
            return new ProjectPathSettings
            {
                DefaultRecordingPath = DefaultRecordingPath,
                TdmsFilePath = TdmsFilePath,
                TdmsRecordFilePath = TdmsRecordFilePath,
                BkpFileConfig = BkpFileConfig,
                LoadBkpFileConfig = LoadBkpFileConfig
            };
        }
    }

    public class TaskAndSampleRateSettings
    {
        public bool MasterTaskEnabled { get; set; } = true;
        
        /// <summary>
        /// SampleRate, SamplesPerChannel and BufferSize all default to 2000; only SampleRate and
        /// BufferSize are validated.
        /// </summary>
        public int SampleRate { get; set; } = 2000;
        public int SamplesPerChannel { get; set; } = 2000;
        public int BufferSize { get; set; } = 2000;
        
        public bool SaveBackupFile { get; set; }
        public double BackupFrequency { get; set; } = 2000;

        public void Validate()
        {
            var errors = new List<string>();

            if (SampleRate <= 0)
            {
                errors.Add("Le taux d'échantillonnage doit être supérieur à 0");
            }

            if (BufferSize <= 0)
            {
                errors.Add("La taille du buffer doit être supérieure à 0");
            }

            // The backup frequency is checked only when backup saving is on, so a zero frequency
            // passes while SaveBackupFile is false.
            if (SaveBackupFile && BackupFrequency <= 0)
            {
                errors.Add("La fréquence de sauvegarde doit être supérieure à 0");
            }

            if (errors.Count > 0)
            {
                throw new ArgumentException("TaskAndSampleRate: " + string.Join("; ", errors));
            }
        }

        public TaskAndSampleRateSettings Clone()
        {
            return new TaskAndSampleRateSettings
            {
                MasterTaskEnabled = MasterTaskEnabled,
                SampleRate = SampleRate,
                SamplesPerChannel = SamplesPerChannel,
                BufferSize = BufferSize,
                SaveBackupFile = SaveBackupFile,
                BackupFrequency = BackupFrequency
            };
        }
    }

    public class TriggerSettings
    {
        public bool TriggerEnabled { get; set; } = false;
        public int EquidistantMarkers { get; set; } = 1;
        public int PreTriggerSamples { get; set; } = 100;
        public string TriggerMode { get; set; } = "Single Shot";

        public List<TriggerChannelSettings> TriggerChannels { get; set; } = new List<TriggerChannelSettings>();

        /// <summary>
        /// Seeds three inactive trigger channels named AI0, AI1 and AI2, so a fresh instance always
        /// has a list to edit.
        /// </summary>
        public TriggerSettings()
        {
            for (int i = 1; i <= 3; i++)
            {
                TriggerChannels.Add(new TriggerChannelSettings
                {
                    ChannelName = $"AI{i - 1}", // Default AI0, AI1, AI2
                    IsActive = false,
                    TrendTableEnabled = false
                });
            }
        }

        public void Validate()
        {
            var errors = new List<string>();

            // All trigger rules apply only while triggering is enabled; a disabled trigger passes
            // whatever its values.
            if (TriggerEnabled)
            {
                if (EquidistantMarkers <= 0)
                {
                    errors.Add("Le nombre de marqueurs équidistants doit être supérieur à 0");
                }

                if (PreTriggerSamples < 0)
                {
                    errors.Add("Le nombre d'échantillons pré-trigger ne peut pas être négatif");
                }

                // At least one channel must be active. Each active channel then needs a name, and
                // its delay must be non-negative only when its delay is enabled.
                var activeChannels = TriggerChannels.Where(ch => ch.IsActive).ToList();
                if (!activeChannels.Any())
                {
                    errors.Add("Au moins un canal de trigger doit être activé");
                }

                foreach (var channel in activeChannels)
                {
                    if (string.IsNullOrEmpty(channel.ChannelName))
                    {
                        errors.Add("Un canal doit être sélectionné pour les triggers actifs");
                    }

                    if (channel.DelayEnabled && channel.Delay < 0)
                    {
                        errors.Add("Le délai ne peut pas être négatif");
                    }
                }
            }

            if (errors.Count > 0)
            {
                throw new ArgumentException("Trigger: " + string.Join("; ", errors));
            }
        }

        public TriggerSettings Clone()
        {
            // The initializer runs after the constructor, so the three default channels it adds
            // are replaced by the cloned list, and the copy has exactly the source's channels.
            var clone = new TriggerSettings
            {
                TriggerEnabled = TriggerEnabled,
                EquidistantMarkers = EquidistantMarkers,
                PreTriggerSamples = PreTriggerSamples,
                TriggerMode = TriggerMode,
                TriggerChannels = TriggerChannels.ConvertAll(ch => ch.Clone())
            };

            return clone;
        }
    }

    public class ShaftVibrationSettings
    {
        /// <summary>
        /// KeyphaserChannel only has to be non-empty while IsKeyphaserEnabled is true; its value is
        /// not matched against the vibration channel names.
        /// </summary>
        public bool IsKeyphaserEnabled { get; set; } = false;
        public string KeyphaserChannel { get; set; } = "AI0";
        
        public bool IsFilterActive { get; set; } = false;
        public string FilterName { get; set; } = "BandPass";
        public string FilterType { get; set; } = "Butterworth";
        public int LowerFrequency { get; set; } = 100;
        public int UpperFrequency { get; set; } = 1000;

        public List<VibrationChannelSettings> VibrationChannels { get; set; } = new List<VibrationChannelSettings>();

        /// <summary>
        /// Seeds six disabled vibration channels numbered 1 to 6 and named AI1 to AI6, each with
        /// DisplayAngle on.
        /// </summary>
        public ShaftVibrationSettings()
        {
            for (int i = 1; i <= 6; i++)
            {
                VibrationChannels.Add(new VibrationChannelSettings
                {
                    ChannelNumber = i,
                    ChannelName = $"AI{i}",
                    IsEnabled = false,
                    DisplayAngle = true
                });
            }
        }

        public void Validate()
        {
            var errors = new List<string>();

            if (IsKeyphaserEnabled)
            {
                if (string.IsNullOrEmpty(KeyphaserChannel))
                {
                    errors.Add("Le canal keyphaser doit être sélectionné lorsque le keyphaser est activé");
                }
            }

            // Name checks run for enabled channels whether or not the filter is active, and the
            // message uses ChannelNumber to identify the channel.
            var activeVibrationChannels = VibrationChannels.Where(ch => ch.IsEnabled).ToList();
            foreach (var channel in activeVibrationChannels)
            {
                if (string.IsNullOrEmpty(channel.ChannelName))
                {
                    errors.Add($"Le canal {channel.ChannelNumber} doit être sélectionné lorsqu'il est activé");
                }
            }

            // Filter rules apply only while the filter is active: the band must be positive with
            // LowerFrequency strictly below UpperFrequency, so the defaults 100 and 1000 pass and
            // equal values fail.
            if (IsFilterActive)
            {
                if (string.IsNullOrEmpty(FilterName))
                {
                    errors.Add("Le nom du filtre doit être sélectionné lorsque le filtre est activé");
                }

                if (string.IsNullOrEmpty(FilterType))
                {
                    errors.Add("Le type de filtre doit être sélectionné lorsque le filtre est activé");
                }

                if (LowerFrequency <= 0)
                {
                    errors.Add("La fréquence inférieure doit être positive");
                }

                if (UpperFrequency <= 0)
                {
                    errors.Add("La fréquence supérieure doit être positive");
                }

                // LowerFrequency 0 with UpperFrequency 0 produces three messages: both bounds
                // non-positive, plus the ordering.
                if (LowerFrequency >= UpperFrequency)
                {
                    errors.Add("La fréquence inférieure doit être strictement inférieure à la fréquence supérieure");
                }
            }

            if (errors.Count > 0)
            {
                throw new ArgumentException("ShaftVibration: " + string.Join("; ", errors));
            }
        }

        public ShaftVibrationSettings Clone()
        {
            // As in TriggerSettings.Clone, the cloned list replaces the six channels the
            // constructor adds.
            return new ShaftVibrationSettings
            {
                IsKeyphaserEnabled = IsKeyphaserEnabled,
                KeyphaserChannel = KeyphaserChannel,
                IsFilterActive = IsFilterActive,
                FilterName = FilterName,
                FilterType = FilterType,
                LowerFrequency = LowerFrequency,
                UpperFrequency = UpperFrequency,
                VibrationChannels = VibrationChannels.ConvertAll(ch => ch.Clone())
            };
        }
    }

    /// <summary>
    /// The root Validate does not check analog channels; Clone copies all nine properties into a
    /// new instance.
    /// </summary>
    public class AnalogChannelSettings
    {
        public string Name { get; set; } = "AI0";
        public string Description { get; set; } = "Canal Analogique 0";
        public double MinVoltage { get; set; } = -10.0;
        public double MaxVoltage { get; set; } = 10.0;
        public string TerminalConfiguration { get; set; } = "Differential";
        public string Units { get; set; } = "Volts";
        public bool Enabled { get; set; } = true;
        public double ScaleFactor { get; set; } = 1.0;
        public double Offset { get; set; } = 0.0;

        public AnalogChannelSettings Clone()
        {
            return new AnalogChannelSettings
            {
                Name = Name,
                Description = Description,
                MinVoltage = MinVoltage,
                MaxVoltage = MaxVoltage,
                TerminalConfiguration = TerminalConfiguration,
                Units = Units,
                Enabled = Enabled,
                ScaleFactor = ScaleFactor,
                Offset = Offset
            };
        }
    }

    /// <summary>
    /// Describes one digital line by port and line number; like the analog channels, it is cloned
    /// property by property and is not checked by the root Validate.
    /// </summary>
    public class DigitalChannelSettings
    {
        public string Name { get; set; } = "DI0";
        public string Description { get; set; } = "Canal Numérique 0";
        public string Port { get; set; } = "Port0";
        public int Line { get; set; } = 0;
        public bool Enabled { get; set; } = true;
        public string Direction { get; set; } = "Input";

        public DigitalChannelSettings Clone()
        {
            return new DigitalChannelSettings
            {
                Name = Name,
                Description = Description,
                Port = Port,
                Line = Line,
                Enabled = Enabled,
                Direction = Direction
            };
        }
    }

    /// <summary>
    /// Settings for one trigger input. Delay is checked for being non-negative only when the owning
    /// trigger is enabled, this channel is active and DelayEnabled is true.
    /// </summary>
    public class TriggerChannelSettings
    {
        public string ChannelName { get; set; } = "AI0";
        public bool IsActive { get; set; } = false;
        public bool TrendTableEnabled { get; set; } = false;
        public double Threshold { get; set; } = 10.0;
        public bool IsRisingEdge { get; set; } = true;
        public bool DelayEnabled { get; set; } = true;
        public double Delay { get; set; } = 10.0;
        public string RevolutionUnit { get; set; } = "RPM";

        public TriggerChannelSettings Clone()
        {
            return new TriggerChannelSettings
            {
                ChannelName = ChannelName,
                IsActive = IsActive,
                TrendTableEnabled = TrendTableEnabled,
                Threshold = Threshold,
                IsRisingEdge = IsRisingEdge,
                DelayEnabled = DelayEnabled,
                Delay = Delay,
                RevolutionUnit = RevolutionUnit
            };
        }
    }

    public class VibrationChannelSettings
    {
        public int ChannelNumber { get; set; }
        /// <summary>
        /// No default here, so it is null unless set; the ShaftVibrationSettings constructor names
        /// each seeded channel.
        /// </summary>
        public string ChannelName { get; set; }
        public bool IsEnabled { get; set; } = false;
        public bool DisplayAngle { get; set; } = false;

        public VibrationChannelSettings Clone()
        {
            return new VibrationChannelSettings
            {
                ChannelNumber = ChannelNumber,
                ChannelName = ChannelName,
                IsEnabled = IsEnabled,
                DisplayAngle = DisplayAngle
            };
        }
    }

    /// <summary>
    /// Display preferences with defaults only; this class has no Validate or Clone.
    /// </summary>
    public class DisplaySettings
    {
        public int RefreshRate { get; set; } = 30;
        public bool AntiAliasing { get; set; } = true;
        public int DataPointsToShow { get; set; } = 10000;
        public bool ShowGrid { get; set; } = true;
        public string TimeFormat { get; set; } = "HH:mm:ss.fff";
        public bool ShowLegend { get; set; } = true;
        public bool AutoScaleYAxis { get; set; } = true;
        public double ManualYMin { get; set; } = -10.0;
        public double ManualYMax { get; set; } = 10.0;
        public string ColorScheme { get; set; } = "Default";
        public bool ShowStatistics { get; set; } = true;
        public string Language { get; set; } = "English";
    }

    /// <summary>
    /// Window and startup preferences, separate from the Language and AutoStart on
    /// AcquisitionSettings, which have their own defaults.
    /// </summary>
    public class GeneralSettings
    {
        public string Theme { get; set; } = "Light";
        public string Language { get; set; } = "fr-FR";
        public bool AutoStart { get; set; } = false;
        public bool MinimizeToTray { get; set; } = true;
        public int WindowWidth { get; set; } = 1200;
        public int WindowHeight { get; set; } = 800;
    }

    public class RecordingSettings
    {
        public bool AutoSave { get; set; } = false;
        /// <summary>
        /// Evaluated for each new instance: the user's Personal folder combined with
        /// DataAcquisition and Recordings.
        /// </summary>
        public string DefaultPath { get; set; } = 
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "DataAcquisition", "Recordings"
            );
        public string FileFormat { get; set; } = "TDMS";
        public int AutoSaveInterval { get; set; } = 300;
        public double PreTriggerDuration { get; set; } = 1.0;
        public bool SplitLargeFiles { get; set; } = true;
        /// <summary>
        /// 100 * 1024 * 1024 is 104,857,600 bytes, computed in int and widened to long.
        /// </summary>
        public long MaxFileSize { get; set; } = 100 * 1024 * 1024; // 100MB
        public string FileNameTemplate { get; set; } = "{timestamp}_{device}_{channels}";
        public bool CompressData { get; set; } = false;
    }
}
